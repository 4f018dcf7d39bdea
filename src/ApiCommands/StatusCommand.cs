/*
 * Reports a status snapshot in which the timing, logging, sync, error, LED, PTP and master fields
 * are constants. Only the version, which comes from VersionCommand.GetVersion, and the two storage
 * figures come from the emulated system. Nothing is read from the request.
 */
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands {

    public class StatusCommand : JsonCommand {

        public StatusCommand(EmulatedSystem system, ArmadaDatabase database)
            : base(system, database) {
        }

        protected override JToken GetResponseJson(HttpServerRequest request) {
            // The fixed values report no errors, a timing source of "none" with offset -1, and
            // only the blue LED blinking at half_hz. They also report eth2 in PTP Master state and
            // eth1 Off.
            return new JObject(
                new JProperty("timing", new JObject(
                    new JProperty("source", "none"),
                    new JProperty("offset", -1)
                )),
                new JProperty("logd", new JObject(
                    new JProperty("error", false)
                )),
                new JProperty("sync_status", new JObject(
                    new JProperty("system", true)
                )),
                new JProperty("system_status", new JObject(
                    new JProperty("error", new JObject(
                        new JProperty("error", false),
                        new JProperty("reset", true)
                    ))
                )),
                new JProperty("leds", new JObject(
                    new JProperty("red", "off"),
                    new JProperty("green", "off"),
                    new JProperty("yellow", "off"),
                    new JProperty("blue", "half_hz")
                )),
                new JProperty("version", VersionCommand.GetVersion(this.System)),
                new JProperty("ptp", new JObject(
                    new JProperty("eth2", new JObject(
                        new JProperty("state", "Master")
                    )),
                    new JProperty("eth1", new JObject(
                        new JProperty("state", "Off")
                    ))
                )),
                new JProperty("storage", new JObject(
                    new JProperty("available", this.System.StorageAvailable),
                    new JProperty("capacity", this.System.StorageCapacity)
                )),
                new JProperty("master", new JObject(
                    new JProperty("critical_process_died", false)
                ))
            );
        }

    }

}
