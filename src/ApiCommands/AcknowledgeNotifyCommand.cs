/*
 * Answers a notification acknowledgement with a fixed JSON success object, result "success" and
 * msg "OK", whatever the method. A POST body is first read to its end in 1 KB chunks and
 * discarded, and its content is never used.
 */
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class AcknowledgeNotifyCommand : JsonCommand
    {
        public AcknowledgeNotifyCommand(EmulatedSystem system, ArmadaDatabase database) : base(system, database)
        {
        }

        protected override JToken GetResponseJson(HttpServerRequest request)
        {
            if (request.Method == "POST")
            {
                var buffer = new byte[1024];
                using (var stream = request.GetRequestStream())
                {
                    while (stream.Read(buffer, 0, buffer.Length) != 0)
                    {
                        ;
                    }
                }
            }

            return new JObject(
    new JProperty("result", "success"),
    new JProperty("msg", "OK")
);
        }
    }
}
