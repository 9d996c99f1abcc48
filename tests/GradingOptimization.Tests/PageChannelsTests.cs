/*
 * Checks how WebInterop routes a page message. A known channel answers retCode 0 with its value,
 * and an unknown channel answers retCode 1. When a callback returns null, the message goes on to
 * the event handlers with its view name and message. A second callback on the same channel throws
 * ArgumentException. The probe handlers are removed in finally so later tests never meet them.
 */
using System;
using Autodesk.Civil.Brirono.UI;
using Xunit;

namespace GradingOptimization.Tests
{
    public class PageChannelsTests
    {
        [Fact]
        public void WebInteropRoutesChannelsToCallbacksThenEvents()
        {
            string output = HostScript.Run(Pages.Js("getState", "object_browser", "null"), Pages.Js("select", "object_browser", "{\"selectedIds\":[]}"),
                Pages.Js("noSuchChannel", "object_browser", "null"));
            Assert.Contains("{\"retCode\":0,\"retValue\":{\"categories\":[", output);
            Assert.Contains("\n{\"retCode\":0}", output.Replace("\r", ""));
            Assert.Contains("\n{\"retCode\":1}", output.Replace("\r", ""));

            string heard = null;
            WebInterop.JsCallbackHandler declines = (view, message) => null;
            WebInterop.JsEventHandler listens = (view, message) => heard = view + " " + message;
            WebInterop.RegisterCallback("wt6Probe", declines);
            WebInterop.RegisterEvent("wt6Probe", listens);
            try
            {
                // The callback returns null, so the event handler runs and the reply is a bare
                // retCode 0.
                Assert.Equal("{\"retCode\":0}", WebInterop.JsCallback("{\"channel\":\"wt6Probe\",\"viewName\":\"v\",\"message\":7}"));
                Assert.Equal("v 7", heard);
                Assert.Throws<ArgumentException>(() => WebInterop.RegisterCallback("wt6Probe", declines));
            }
            finally
            {
                WebInterop.UnregisterCallback("wt6Probe", declines);
                WebInterop.UnregisterEvent("wt6Probe", listens);
            }
        }
    }
}
