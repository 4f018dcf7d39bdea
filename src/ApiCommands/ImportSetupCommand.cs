/*
 * Imports an uploaded setup file into the tsd_setups table as a new setup. The body is read in
 * full and split as multipart data, and the first part is taken as the file. txt and dbc files are
 * first translated to setup JSON by the CAN translators. Every spec then gets a fresh GUID, chart
 * references in the summary are remapped to the new ids, and the summary gets a unique test_name.
 * Each spec is inserted as a row, a #tracked_db_delta comet event announces the rows, and the new
 * setup_id is returned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatezo.Emulator.CAN;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quatezo.Emulator.ApiCommands {
    public class ImportSetupCommand : JsonCommand {

        /// <summary>
        /// Captures everything after "boundary=" up to the end of the Content-Type header value.
        /// </summary>
        private Regex _boundaryRE = new Regex("boundary=(.+)$", RegexOptions.Compiled);
        private Regex _filenameRE = new Regex("filename=\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Stateless, so one static instance serves every sort.
        /// </summary>
        private static SetupSpecComparer _comparer = new SetupSpecComparer();

        public ImportSetupCommand(EmulatedSystem system, ArmadaDatabase database)
            : base(system, database) {
        }

        protected override JToken GetResponseJson(HttpServerRequest request) {
            var fileType = request.QueryString["type"];      // "sxr", "txt", "dbc"
            var origin = request.QueryString["origin"];      // "database", "setup"
            bool extended = request.QueryString["extended_names"] != null;
            // Returning null makes JsonCommand answer with a 500 and no body.
            if (fileType != "sxr" && fileType != "txt" && fileType != "dbc") return null;
            if (origin != "database" && origin != "setup") return null;
            if (origin == "setup" && fileType != "sxr") return null;  // setups must be sxr format
            // Reads exactly ContentLength bytes. A stream that ends early throws
            // EndOfStreamException, which JsonCommand logs and turns into a 500.
            int numBytes = request.ContentLength;
            byte[] input = new byte[numBytes];
            int numRead = 0;
            using (var stream = request.GetRequestStream()) {
                while (numRead < numBytes) {
                    int got = stream.Read(input, numRead, numBytes - numRead);
                    if (got <= 0)
                        throw new EndOfStreamException();
                    numRead += got;
                }
            }
            var contentType = request.Headers["Content-Type"];
            var boundary = _boundaryRE.Match(contentType).Groups[1].Value;
            // Only the first decoded part is used: Item1 holds its headers, which give the
            // filename, and Item2 holds its bytes.
            var parts = MultipartDecoder.Decode(input, boundary);
            var contentDisp = parts[0].Item1["Content-Disposition"];
            var filename = _filenameRE.Match(contentDisp).Groups[1].Value;
            var fileData = parts[0].Item2;
            if (fileType == "txt") {
                // The translators return setup JSON text. It is re-encoded as UTF-8 so that all
                // three file types go through the same parse below.
                string result = Quatezo.Emulator.CAN.EdaqCanTranslator.Translate(this.System, filename, fileData, extended);
                fileData = Encoding.UTF8.GetBytes(result);
            }
            else if (fileType == "dbc") {
                string result = Quatezo.Emulator.CAN.VectorCanTranslator.Translate(this.System, filename, fileData, extended);
                fileData = Encoding.UTF8.GetBytes(result);
            }
            var setupId = Guid.NewGuid().ToString();
            // The top level of the file must be a JSON array of specs.
            var setup = JArray.Parse(Encoding.UTF8.GetString(fileData));
            if (fileType == "sxr")
                setup = setup_spec_user_order(setup);
            // Lets chart signals and view keys that name old spec ids be pointed at the GUIDs
            // assigned below.
            var spec_map = new Dictionary<string, string>();  // Map old ids to new ids
            JObject summary = null;
            for (int i = 0; i < setup.Count; i++) {
                var spec = setup[i] as JObject;
                if (spec != null) {
                    // A spec counts as the summary if either its id or its category is "summary".
                    // Both fields are then normalized, and it keeps the id "summary" rather than a
                    // GUID. If several specs match, the last one becomes the summary.
                    if ((spec.Property("id") != null && spec["id"].ToString() == "summary") ||
                        (spec.Property("category") != null && spec["category"].ToString() == "summary")) {
                        spec["id"] = new JValue("summary");
                        spec["category"] = new JValue("summary");
                        spec["setup_id"] = new JValue(setupId);
                        summary = spec;
                        continue;
                    }
                    // Every other object spec gets a new GUID. If two specs share an old id, the
                    // later one's mapping overwrites the earlier one. Entries that are not objects
                    // are left untouched.
                    var specId = Guid.NewGuid().ToString();
                    if (spec.Property("id") != null)
                        spec_map[spec["id"].ToString()] = specId;
                    spec["id"] = new JValue(specId);
                }
            }
            // Without a summary, a default one is created and inserted at index 0.
            if (summary == null) {
                summary = new JObject(
                    new JProperty("setup_id", setupId),
                    new JProperty("id", "summary"),
                    new JProperty("category", "summary"),
                    new JProperty("test_author", "Default Author"),
                    new JProperty("test_title", "Default Title"),
                    new JProperty("test_synopsis", "Default Synopsis"));
                setup.Insert(0, summary);
            }
            if (summary.Property("charts") != null) {
                var charts = (JObject)summary["charts"];
                charts["setup_id"] = setupId;
                if (charts.Property("configurations") != null && ((JArray)charts["configurations"]).Count > 0) {
                    foreach (JObject config in (JArray)charts["configurations"]) {
                        if (config.Property("chart_state") != null && config["chart_state"] is JArray && ((JArray)config["chart_state"]).Count > 0) {
                            foreach (JObject chart in (JArray)config["chart_state"]) {
                                if (chart.Property("signals") != null && ((JArray)chart["signals"]).Count > 0) {
                                    foreach (JObject signal in (JArray)chart["signals"]) {
                                        string specId = null;
                                        if (signal.Property("id") != null)
                                            spec_map.TryGetValue(signal["id"].ToString(), out specId);
                                        // A signal with no id, or with an id not found in
                                        // spec_map, gets a null id.
                                        signal["id"] = new JValue(specId);
                                    }
                                }
                                if (chart.Property("view") != null) {
                                    var view = (JObject)chart["view"];
                                    // The key names are copied into an array first because the
                                    // view is modified inside the loop.
                                    foreach (string key in view.Properties().Select<JProperty, string>(p=> p.Name).ToArray()) {
                                        if (spec_map.ContainsKey(key)) {
                                            // For example, with old1 mapped to G, a view of
                                            // {"old1": {...}} becomes {"G": {...}}. Keys not found
                                            // in spec_map stay as they are.
                                            view[spec_map[key]] = view[key];
                                            view.Remove(key);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            string initialName = Path.GetFileNameWithoutExtension(filename);
            // The name is based on the uploaded filename without its extension, made unique among
            // existing summaries by get_unique_name.
            summary["test_name"] = new JValue(get_unique_name(initialName));

            // The "s" format is the sortable ISO 8601 form without a time zone offset.
            var timeStr = DateTime.UtcNow.ToString("s");
            var oldArray = new JObject();
            var newArray = new JObject();
            // Writes one row per spec, the summary included, all under the same setupId and
            // timestamp.
            foreach (JToken spec in setup) {
                Database.SqlExec("tsd_setups",
                    "INSERT INTO \"%s\" (db_name, id, content, added) VALUES (@a, @b, @c, @d)",
                    setupId, spec["id"].ToString(), spec.ToString(Formatting.None), timeStr);
                // Maps each id to null in old and to the spec in new, which describes the change
                // as rows appearing from nothing.
                oldArray[spec["id"].ToString()] = JValue.CreateNull();
                newArray[spec["id"].ToString()] = spec;
            }
            var eventName = "#tracked_db_delta";
            var eventJson =
                new JObject(
                    new JProperty("schema", "setups"),
                    new JProperty("db", setupId),
                    new JProperty("source_session_key", request.QueryString["session_key"]),
                    new JProperty("description", "Import " + filename),
                    new JProperty("old", oldArray),
                    new JProperty("new", newArray));
            // The event text is a JSON array holding one [name, payload] pair, built by string
            // concatenation.
            this.System.RaiseCometEvent("[[\"" + eventName + "\", " + eventJson.ToString(Formatting.None) + "]]");

            return new JObject(
                new JProperty("setup_id", setupId),
                new JProperty("migration_result", "No migration required"));
        }

        private class SetupSpecComparer : IComparer<JObject> {
            public int Compare(JObject a, JObject b) {
                // The summary sorts before every other spec, and two summaries compare equal.
                var isSummaryA = a.Property("category") != null && a["category"].ToString() == "summary";
                var isSummaryB = b.Property("category") != null && b["category"].ToString() == "summary";
                if (isSummaryA) {
                    return isSummaryB ? 0 : -1;
                }
                else if (isSummaryB) {
                    return 1;
                }
                // A missing or non-integer sort_order sorts last as int.MaxValue. For example, a
                // spec with "3" comes before one with no sort_order.
                var orderA = int.MaxValue;
                var orderB = int.MaxValue;
                // TryParse sets the out value to 0 on failure, so the value is reset to
                // int.MaxValue here.
                if (a.Property("sort_order") != null && !int.TryParse(a["sort_order"].ToString(), out orderA)) {
                    orderA = int.MaxValue;
                }
                if (b.Property("sort_order") != null && !int.TryParse(b["sort_order"].ToString(), out orderB)) {
                    orderB = int.MaxValue;
                }
                return orderA.CompareTo(orderB);
            }
        }

        // Summary first, then by sort_order; sort_order is renumbered afterwards
        private static JArray setup_spec_user_order(JArray setup) {
            var specs = new List<JObject>();
            for (int i = 0; i < setup.Count; i++) {
                // The cast requires every entry to be an object. Any other entry throws
                // InvalidCastException, which JsonCommand turns into a 500.
                specs.Add((JObject)setup[i]);
            }
            // List.Sort is not stable, so specs with equal sort_order may change their relative
            // order.
            specs.Sort(_comparer);
            setup = new JArray();
            for (int i = 0; i < specs.Count; i++) {
                var spec = specs[i];
                // For example, a summary plus specs with sort_order 5, 2 and none end up numbered
                // 0, 2→1, 5→2 and none→3.
                spec["sort_order"] = new JValue(i);
                setup.Add(spec);
            }
            return setup;
        }

        private string get_unique_name(string name) {
            var names = new Dictionary<string, bool>();
            // Collects the test_name of every undeleted summary row across all setups, where
            // deleted is stored as an empty string.
            var result = Database.SqlExec("tsd_setups", "SELECT content FROM \"%s\" WHERE id = @a AND deleted = ''", "summary");
            foreach (JToken row in result) {
                var summaryContent = JObject.Parse(row["content"].ToString());
                if (summaryContent.Property("test_name") != null) {
                    var testName = summaryContent["test_name"].ToString();
                    names[testName] = true;
                }
            }
            // Tries the plain name first, then numbered suffixes. If "run" and "run_001" are
            // taken, "run_002" is returned. The loop ends only when a free name is found.
            for (int i = 0; ; i++) {
                var testName = name;
                if (i > 0)
                    testName += String.Format("_{0:000}", i);
                if (!names.ContainsKey(testName))
                    return testName;
            }
        }

    }

}
