/*
 * Reports the current UTC time as a JSON object of separate calendar fields, which JsonCommand
 * serializes into the response.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Quatezo.Emulator.ApiCommands {
    public class GetDateTimeCommand : JsonCommand {

        public GetDateTimeCommand(EmulatedSystem system, ArmadaDatabase database)
            : base(system, database) {
        }

        protected override JToken GetResponseJson(HttpServerRequest request) {
            var time = DateTime.UtcNow;
            // wday is shifted by one so that Sunday is 1 and Saturday is 7, because DayOfWeek runs
            // from 0 to 6. isdst is a constant false.
            return new JObject(
                new JProperty("year", time.Year),
                new JProperty("yday", time.DayOfYear),
                new JProperty("sec", time.Second),
                new JProperty("min", time.Minute),
                new JProperty("hour", time.Hour),
                new JProperty("isdst", false),
                new JProperty("month", time.Month),
                new JProperty("day", time.Day),
                new JProperty("wday", (int)time.DayOfWeek + 1)
            );
        }
    }
}
