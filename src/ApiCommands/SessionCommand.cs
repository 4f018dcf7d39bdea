/*
 * Answers every session request with the same administrator session. The user id, session key,
 * authorization key and the full role grant are constants, and only the hostname and the timestamp
 * vary. Nothing is read from the request.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Quatezo.Emulator.ApiCommands {

    public class SessionCommand : JsonCommand {

        /// <summary>
        /// The Unix epoch in UTC. Subtracting it from UtcNow gives the number of seconds since the
        /// epoch.
        /// </summary>
        private DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public SessionCommand(EmulatedSystem system, ArmadaDatabase database)
            : base(system, database) {
        }

        protected override JToken GetResponseJson(HttpServerRequest request) {
            // TotalSeconds is a double, so the timestamp keeps fractions of a second. For example,
            // 1.5 seconds after the epoch is sent as 1.5.
            var now = (DateTime.UtcNow.Subtract(_epoch)).TotalSeconds;

            // Because the keys are constant strings, every caller receives the same session_key
            // and authorization_key on every request. The role grants edit, run, all and purge
            // levels and sets each system_configuration flag to true.
            return new JObject(
                new JProperty("user_id", "admin"),
                new JProperty("session_key", "9d0ba25c-ad57-4e93-a893-057ec8812771"),
                new JProperty("state", new JObject(
                    new JProperty("user", new JObject(
                        new JProperty("name", "Administrator"),
                        new JProperty("role", new JObject(
                            new JProperty("test_configuration", "edit"),
                            new JProperty("id", "admin"),
                            new JProperty("hardware_control", true),
                            new JProperty("test_control", "all"),
                            new JProperty("description", "Administrator"),
                            new JProperty("calibration", "run"),
                            new JProperty("sie_data_files", "all"),
                            new JProperty("logs_control", "purge"),
                            new JProperty("system_configuration", new JObject(
                                new JProperty("databases", true),
                                new JProperty("support", true),
                                new JProperty("profiles", true),
                                new JProperty("networks", true),
                                new JProperty("timezone", true),
                                new JProperty("preferences", true),
                                new JProperty("firmware", true)
                            ))
                        )),
                        new JProperty("id", "admin")
                    )),
                    new JProperty("hostname", this.System.Hostname)
                )),
                new JProperty("authorization_key", "95e67010-43ee-4c71-be1e-67f23a9b5e9d"),
                new JProperty("timestamp", now)
            );
        }

    }

}
