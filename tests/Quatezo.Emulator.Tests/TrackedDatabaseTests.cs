/*
 * Exercises the tracked database endpoints through an in-process emulator host. One test walks a
 * database through creation, document writes, a rejected write, a delta update, listing and
 * deletion, including bulk deletion announced as comet events. The other checks that a delta whose
 * old state does not match the stored documents is refused as a whole.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    public class TrackedDatabaseTests
    {
        [Fact]
        public void ADatabaseIsCreatedFilledReadChangedAndDeleted()
        {
            using (var host = new EmulatorHost())
            {
                // Putting to a bare database path creates it with the body as its metadata, here
                // the title later seen in `_all_dbs`.
                Assert.Equal("{\"ok\":true}", host.Send("PUT", "/api/tracked_db/setups/rig1", "{\"title\":\"Rig 1\"}").Item2);
                Assert.Equal("{\"ok\":true}", host.Send("PUT", "/api/tracked_db/setups/rig1/ch1", "{\"units\":\"V\"}").Item2);
                var record = new StringWriter();
                var listener = new TextWriterTraceListener(record);
                // The listener captures trace output only while the malformed request runs, so the
                // check below sees the server's log line for that failure.
                Trace.Listeners.Add(listener);
                // The body "units=mV" is not JSON, so the write fails with a 500.
                Assert.Equal(HttpStatusCode.InternalServerError, host.Send("PUT", "/api/tracked_db/setups/rig1/ch1", "units=mV").Item1);
                Trace.Listeners.Remove(listener);
                listener.Flush();
                Assert.Contains("PUT /api/tracked_db/setups/rig1/ch1: Newtonsoft.Json.JsonReaderException", record.ToString());
                // The failed write leaves the earlier document untouched.
                Assert.Equal("{\"units\":\"V\"}", host.Send("GET", "/api/tracked_db/setups/rig1/ch1").Item2);

                // A delta lists each document's expected current state under "old" and its
                // replacement under "new". A null old value means the document must not exist yet,
                // so ch2 is inserted.
                var delta = "{\"old\":{\"ch1\":{\"units\":\"V\"},\"ch2\":null},\"new\":{\"ch1\":{\"units\":\"mV\"},\"ch2\":{\"units\":\"A\"}}}";
                Assert.Equal("{\"ok\":true,\"error\":null}", host.Send("POST", "/api/tracked_db/setups/rig1/_delta", delta).Item2);

                var docs = JArray.Parse(host.Send("GET", "/api/tracked_db/setups/rig1/_all_docs").Item2);
                // `_all_docs` returns the document bodies, here ch1 then ch2.
                Assert.Equal(new[] { "mV", "A" }, new[] { (String)docs[0]["units"], (String)docs[1]["units"] });
                Assert.Equal("Rig 1", (String)JObject.Parse(host.Send("GET", "/api/tracked_db/setups/_all_dbs").Item2)["rig1"]["title"]);

                var deleted = JObject.Parse(host.Send("DELETE", "/api/tracked_db/setups/rig1").Item2);
                // Deleting one database reports its name as the single deleted entry, after which
                // its documents are gone.
                Assert.Equal("rig1", (String)Assert.Single(deleted["deleted"]));
                Assert.Equal("No such document", (String)JObject.Parse(host.Send("GET", "/api/tracked_db/setups/rig1/ch1").Item2)["error"]);

                host.Send("PUT", "/api/tracked_db/setups/rig2", "{}");
                host.Send("PUT", "/api/tracked_db/setups/rig3", "{}");
                var announced = new List<String>();
                // The list is locked in the handler and in the assertion because it is shared with
                // code the host runs when raising events.
                host.System.CometEvent += (sender, e) => { lock (announced) announced.Add(e.Str); };
                // A DELETE on the collection path with a JSON array of names deletes several
                // databases at once.
                host.Send("DELETE", "/api/tracked_db/setups/", "[\"rig2\",\"rig3\"]");
                lock (announced)
                    Assert.Equal(new[] { "rig2", "rig3" }, announced.Where(e => e.StartsWith("[[\"#tracked_db_delete\"")).Select(e => (String)JArray.Parse(e)[0][1]["db"]));
            }
        }

        [Fact]
        public void ADeltaThatDoesNotFitTheDocumentsIsAConflict()
        {
            using (var host = new EmulatorHost())
            {
                host.Send("PUT", "/api/tracked_db/setups/rig1/ch1", "{\"units\":\"V\"}");

                // ch1 already exists, so claiming its old state is null is an insert on an
                // existing document.
                var insert = JObject.Parse(host.Send("POST", "/api/tracked_db/setups/rig1/_delta", "{\"old\":{\"ch1\":null},\"new\":{\"ch1\":{}}}").Item2);
                // ch9 does not exist, so deleting it fails. ch2 must stay absent, which shows the
                // whole delta is rejected, not just the conflicting part.
                var delete = JObject.Parse(host.Send("POST", "/api/tracked_db/setups/rig1/_delta", "{\"old\":{\"ch2\":null,\"ch9\":{}},\"new\":{\"ch2\":{},\"ch9\":null}}").Item2);

                Assert.Equal("Conflict at ch1, insert on existing", (String)insert["error"]);
                Assert.Equal("Conflict at ch9, delete on nonexisting", (String)delete["error"]);
                Assert.Equal("{\"units\":\"V\"}", host.Send("GET", "/api/tracked_db/setups/rig1/ch1").Item2);
                Assert.Equal("No such document", (String)JObject.Parse(host.Send("GET", "/api/tracked_db/setups/rig1/ch2").Item2)["error"]);
            }
        }
    }
}
