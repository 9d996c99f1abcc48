/*
 * Routes messages between the plugin's web dialog pages and .NET handlers. Two static tables map
 * channel names to handlers: callbacks, one per channel, whose non-null result is returned to the
 * page, and events, where several handlers on a channel are combined into one multicast delegate.
 * The page calls JsCallback with a JSON envelope naming the channel, view and message.
 * EmitJavaScriptEvent pushes messages the other way, and ObjectToJson serializes both the replies
 * and the emitted events.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.Brirono.UI
{
    public static class WebInterop
    {
        private static readonly Dictionary<string, JsCallbackHandler> m_handlers = new Dictionary<string, JsCallbackHandler>();
        private static readonly Dictionary<string, JsEventHandler> m_eventHandlers = new Dictionary<string, JsEventHandler>();

        public delegate object JsCallbackHandler(string viewName, JToken message);

        public static void RegisterCallback(string channel, JsCallbackHandler handler)
        {
            // Throws ArgumentException if the channel already has a callback.
            m_handlers.Add(channel, handler);
        }

        public static void UnregisterCallback(string channel, JsCallbackHandler handler)
        {
            if (m_handlers.TryGetValue(channel, out JsCallbackHandler exitedHandler))
            {
                // Removes the entry only when the given delegate equals the stored one, so a
                // handler with a different target or method cannot unregister another dialog's
                // callback on the same channel.
                if(exitedHandler == handler)
                    m_handlers.Remove(channel);
            }
        }

        public delegate void JsEventHandler(string viewName, JToken message);

        public static void RegisterEvent(string channel, JsEventHandler handler)
        {
            //add the event handler
            JsEventHandler del = handler;

            // If there's an existing entry, then append our new handler
            if (m_eventHandlers.TryGetValue(channel, out JsEventHandler oldEventHandler))
            {
                // The combined delegate invokes the new handler first and the earlier ones after
                // it.
                del += oldEventHandler;
            }

            m_eventHandlers[channel] = del;
        }

        public static void UnregisterEvent(string channel, JsEventHandler handler)
        {
            if (m_eventHandlers.TryGetValue(channel, out var exitedHandler))
            {
                // Delegate.Remove drops the last matching occurrence from the invocation list and
                // returns null once the list is empty.
                JsEventHandler del = (JsEventHandler)Delegate.Remove(exitedHandler, handler);

                // Remove event handler and entry for this handler
                if (del != null)
                {
                    // There are still event handlers left, store them back into the dictionary
                    m_eventHandlers[channel] = del;
                }
                else
                {
                    // This was the last one, remove the entry from the dictionary
                    m_eventHandlers.Remove(channel);
                }
            }
        }

        [JavaScriptCallback("gradingOptCallback")]
        public static string JsCallback(string payload)
        {
            // Parse the data back from JS to .Net
            // Expected Format: { "channel":"the channel", "message": "string or object to send" }
            var json = JObject.Parse(payload);
            // The channel and viewName keys must be present, since ToString on a missing key's
            // null token throws; message may be absent and then arrives as null.
            string channel = json["channel"].ToString();
            string viewName = json["viewName"].ToString();
            JToken message = json["message"];

            if (m_handlers.TryGetValue(channel, out JsCallbackHandler handler))
            {
                object jsResp = handler?.Invoke(viewName, message);
                // A null result from the callback falls through to any event handlers on the same
                // channel, or to retCode 1 if there are none.
                if (jsResp != null)
                {
                    return ObjectToJson(new Dictionary<string, object>()
                    {
                        {"retCode",0},
                        {"retValue",jsResp}
                    });
                }
            }

            if (m_eventHandlers.TryGetValue(channel, out JsEventHandler eventHandler))
            {
                if (eventHandler != null)
                {
                    eventHandler(viewName, message);
                }
                // An event channel reports retCode 0 whenever it has an entry, regardless of what
                // the handlers did.
                return ("{\"retCode\":0}");
            }

            // retCode 1 means no callback returned a value and no event handler was registered for
            // the channel.
            return "{\"retCode\":1}";
        }

        /// <summary>
        /// For Javascript to consume
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool EmitJavaScriptEvent(string channel, object message)
        {
            var eventMessage = new Dictionary<string, object>()
            {
                {"channel", channel },
                {"message", message }
            };

            // Returns true only when the host invocation returns 0.
            return (AcadAPI.acjsInvokeAsync("gradingOpt.emitEvent", ObjectToJson(eventMessage)) == 0);
        }

        public static string ObjectToJson(object obj)
        {
            // DefaultValue writes NaN and infinite doubles as 0.0, so the page always receives
            // valid JSON numbers.
            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                FloatFormatHandling = Newtonsoft.Json.FloatFormatHandling.DefaultValue,
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, settings);
        }
    }
}
