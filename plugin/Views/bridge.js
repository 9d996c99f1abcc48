// The host's page bridge: .NET calls gradingOpt.emitEvent(json) with {channel, message}; a page keeps its
// handlers by channel and calls the host's gradingOptCallback(json) with {channel, viewName: VIEW, message},
// answered {retCode, retValue}.
const handlers = {};
window.gradingOpt = {
  emitEvent(args) {
    const e = typeof args === "string" ? JSON.parse(args) : args;
    if (handlers[e.channel]) handlers[e.channel](e.message);
  }
};
async function send(channel, message) {
  if (typeof window.gradingOptCallback !== "function") return undefined;
  const reply = JSON.parse(await window.gradingOptCallback(JSON.stringify({ channel, viewName: VIEW, message })));
  return reply.retValue;
}
