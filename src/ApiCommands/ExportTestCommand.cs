/*
 * Serves a stored test setup as a downloadable JSON file for paths of the form
 * /api/test/<id>/export, optionally followed by /<filename>. Dispatch takes the id and file name
 * from the path, and _get_sxr loads the setup rows for that id and parses each one.
 * setup_spec_user_order then sorts them with the summary first and the rest by sort_order, and
 * renumbers sort_order from 0. A missing setup gets a 404 with no body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands
{
    public class ExportTestCommand : ApiCommand
    {
        /// <summary>
        /// Group 1 is the id and group 2 the optional file name. For example,
        /// /api/test/run-7/export gives run-7 and no name, so the download is named run-7.sxr.
        /// </summary>
        Regex _re = new Regex(@"^/api/test/([-a-zA-Z0-9_]+)/export(?:/([^/]+))?$", RegexOptions.Compiled);

        private static SetupSpecComparer _comparer = new SetupSpecComparer();

        public ExportTestCommand(EmulatedSystem system, ArmadaDatabase database) : base(system, database)
        {
        }

        public override void Dispatch(HttpServerRequest request)
        {
            var ma = _re.Match(request.Path);
            string sie_id = ma.Groups[1].Value;
            string filename = ma.Groups[2].Value;
            if (filename.Length == 0)
                filename = null;

            string defaultFilename = sie_id + ".sxr";

            string finalfilename = ((filename != null) ? filename : defaultFilename);
            JArray setup = _get_sxr(sie_id);

            using (HttpServerResponse response = request.CreateResponse())
            {
                if (setup == null)
                {
                    response.StatusCode = global::System.Net.HttpStatusCode.NotFound;
                    response.StatusDescription = "Not Found";
                    return;
                }
                // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                // text is sized correctly; JToken.ToString writes indented JSON.
                byte[] data = Encoding.UTF8.GetBytes(setup.ToString());
                response.StatusCode = global::System.Net.HttpStatusCode.OK;
                response.StatusDescription = "OK";
                response.ContentLength = data.Length;
                response.ContentType = "application/json";
                response.Headers["Content-Disposition"] = "attachment; filename=\"" + finalfilename + "\"";
                using (var outputStream = response.OpenResponseStream())
                    outputStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Per the query, only rows whose db_name equals the id, whose id is non-empty and whose
        /// deleted is empty count. Each content must parse as a JSON object, and no rows gives
        /// null.
        /// </summary>
        private JArray _get_sxr(string sie_id)
        {
            // The sxr_setups table may not have been overridden by the TSD, so presume entire content is SXR content
            JArray rows = Database.SqlExec(@"tsd_setups", @"SELECT content FROM ""%s"" WHERE db_name = @a AND id != '' AND deleted = ''", new[] { sie_id });
            if (rows != null && rows.Count > 0)
            {
                var setup = new JArray();
                foreach (var row in rows)
                    setup.Add(JObject.Parse(row["content"].ToString()));
                return setup_spec_user_order(setup);
            }
            return null;
        }

        /// <summary>
        /// Sorts, then writes each entry's new index into sort_order on the same objects. For
        /// example, summary, order 5, order 2 and a missing order become 0, 2, 1 and 3.
        /// </summary>
        private static JArray setup_spec_user_order(JArray setup)
        {
            var specs = new List<JObject>();
            for (int i = 0; i < setup.Count; ++i)
                specs.Add((JObject)setup[i]);
            // List.Sort is not stable, so entries with equal or missing order values may come out
            // in either relative order.
            specs.Sort(_comparer);

            setup = new JArray();
            for (int i = 0; i < specs.Count; ++i)
            {
                var spec = specs[i];
                spec["sort_order"] = new JValue(i);
                setup.Add(spec);
            }
            return setup;
        }

        // The summary entry comes first, the rest follow their sort order
        private class SetupSpecComparer : IComparer<JObject>
        {
            public int Compare(JObject a, JObject b)
            {
                bool aIsSummary = a.Property("category") != null && a["category"].ToString() == "summary";
                bool bIsSummary = b.Property("category") != null && b["category"].ToString() == "summary";
                if (aIsSummary)
                    return bIsSummary ? 0 : -1;
                if (bIsSummary)
                    return 1;

                // A missing or non-integer sort_order counts as int.MaxValue and sorts last. The
                // reset after TryParse is needed because a failed parse leaves 0.
                int aOrder = int.MaxValue;
                int bOrder = int.MaxValue;
                if (a.Property("sort_order") != null && !int.TryParse(a["sort_order"].ToString(), out aOrder))
                    aOrder = int.MaxValue;
                if (b.Property("sort_order") != null && !int.TryParse(b["sort_order"].ToString(), out bOrder))
                    bOrder = int.MaxValue;
                return aOrder.CompareTo(bOrder);
            }
        }
    }
}
