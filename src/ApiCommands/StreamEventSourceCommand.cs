/*
 * Keeps one HTTP response open and streams comet events to the client for as long as the
 * connection lasts. It subscribes to System.CometEvent, then sends the add events of the root
 * device and of every device. After that it forwards each event raised by the system. The handler
 * queues events on the raising thread, and the request thread writes them after waiting on a
 * semaphore. With _isIE the stream is an HTML page of script blocks that call C; otherwise it is
 * text/event-stream with "data:" lines.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Quatezo.Emulator.ApiCommands {
    public class StreamEventSourceCommand : ApiCommand {
        /// <summary>
        /// Fixed at construction, and selects both the content type and the event framing.
        /// </summary>
        private bool _isIE;

        public StreamEventSourceCommand(EmulatedSystem system, ArmadaDatabase database, bool isIE) : base (system, database) {
            _isIE = isIE;
        }

        public override void Dispatch(HttpServerRequest request) {
            using (HttpServerResponse response = request.CreateResponse()) {
                response.StatusCode = HttpStatusCode.OK;
                response.StatusDescription = "OK";
                // No length is declared because the stream has no planned end.
                response.ContentLength = -1;
                response.ContentType = _isIE ? "text/html; charset=utf-8" : "text/event-stream";
                response.Headers["Content-Script-Type"] = "text/javascript";
                response.Headers["Connection"] = "keep-alive";
                response.Headers["Cache-Control"] = "private";
                response.Headers["Pragma"] = "no-cache";
                response.Headers["Server"] = "nginx/1.4.0";
                response.Headers["Date"] = DateTime.UtcNow.ToString("r");
                using (var responseStream = response.OpenResponseStream())
                using (var responseWriter = new StreamWriter(responseStream, Encoding.UTF8))
                using (var semaphore = new SemaphoreSlim(0)) {
                    if (_isIE) {
                        responseWriter.Write(new String(' ', 256));
                        responseWriter.Write("<script>\n");
                        // C removes the script element that called it and clears that element's
                        // properties, then hands the data to window.parent.comet_update, so script
                        // blocks do not pile up in the page.
                        responseWriter.Write("function C(data) {\n");
                        responseWriter.Write("    var scripts = document.getElementsByTagName('script');\n");
                        responseWriter.Write("    var script = scripts[scripts.length - 1];\n");
                        responseWriter.Write("    script.parentNode.removeChild(script);\n");
                        responseWriter.Write("    for (var prop in script) {\n");
                        responseWriter.Write("        delete script[prop];\n");
                        responseWriter.Write("    }\n");
                        responseWriter.Write("    window.parent.comet_update(data);\n");
                        responseWriter.Write("}\n");
                        responseWriter.Write("</script>\n");
                    }

                    // The framing is chosen once. A payload X is written either as
                    // "<script>\nC(X)\n</script>\n" or as "data: X\n\n".
                    var writeEvent = _isIE ? (Action<string>)((str) => {
                        responseWriter.Write("<script>\nC({0})\n</script>\n", str);
                    }) : ((str) => {
                        responseWriter.Write("data: {0}\n\n", str);
                    });

                    // The queue is shared between the handler, which runs on any raising thread,
                    // and the loop below, and the lock guards it. Each Release matches one
                    // Enqueue, so each Wait is followed by exactly one Dequeue.
                    var queue = new Queue<CometEventArgs>();
                    EventHandler<CometEventArgs> cometHandler = (sender, e) => {
                        lock (queue) {
                            queue.Enqueue(e);
                        }
                        semaphore.Release();
                    };

                    try {
                        // Subscribing before the add events are written means events raised
                        // meanwhile are queued and sent afterwards rather than lost.
                        System.CometEvent += cometHandler;
                        // Send 'add' events for the root device and all devices
                        var devices = new List<EmulatedDevice>();
                        System.GetDevicesThreadSafe(devices);
                        foreach (var str in System.RootDevice.GetAddEvents()) {
                            writeEvent(str);
                        }
                        foreach(var device in devices) {
                            foreach(var str in device.GetAddEvents()) {
                                writeEvent(str);
                            }
                        }
                        // Flushes so the client receives the initial device state before the loop
                        // starts waiting.
                        responseWriter.Flush();

                        // The loop has no exit of its own. It ends only when an exception, such as
                        // a failed write, leaves it.
                        while (true) {
                            semaphore.Wait();
                            CometEventArgs e;
                            lock (queue) {
                                e = queue.Dequeue();
                            }
                            writeEvent(e.Str);
                            responseWriter.Flush();
                        }
                    } finally {
                        // Unsubscribing in finally, before the using blocks dispose the semaphore,
                        // stops the handler from queueing events or releasing the semaphore after
                        // the request has ended.
                        System.CometEvent -= cometHandler;
                    }
                }
            }
        }

    }

}
