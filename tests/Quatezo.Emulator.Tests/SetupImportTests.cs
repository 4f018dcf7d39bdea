/*
 * Checks setup import end to end: each test starts an in-process emulator host, posts a setup file
 * to the import endpoint and reads the stored setup back through the export endpoint as a JSON
 * array. In most exports, element 0 is the setup's summary entry and the signals follow it. Vector
 * DBC text and tab-separated eDAQ text are the inputs, fed through the shared `ImportAndExport`
 * helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    public class SetupImportTests
    {
        /// <summary>
        /// Minimal DBC message: Sig1 is an 8-bit discrete signal with two named values, and Sig2 is
        /// a 32-bit signal declared as 0 to 100.
        /// </summary>
        private const String Dbc =
            "BO_ 100 Msg1: 8 Vector__XXX\r\n" +
            " SG_ Sig1 : 0|8@1+ (1,0) [0|255] \"\" Vector__XXX\r\n" +
            " SG_ Sig2 : 8|32@1+ (1,0) [0|100] \"\" Vector__XXX\r\n" +
            "BA_ \"SigType\" SG_ 100 Sig1 \"DISCRETE\";\r\n" +
            "VAL_ 100 Sig1 0 \"Off\" 1 \"On\" ;\r\n";

        /// <summary>
        /// Column header of the tab-separated eDAQ format; each data row has to supply the twelve
        /// fields in this order.
        /// </summary>
        private const String EdaqHeader = "value\tdataformat\tbitlength\tscale\toffset\tunits\tbitpos\tmin\tmax\tdescription\tid\tmask\r\n";

        /// <summary>
        /// Import must return 200 with a `setup_id`, or the assertion fails before any export is
        /// attempted. The export path ends in the bare file name, so "cars/x-ray.dbc" is exported
        /// as "x-ray.dbc".
        /// </summary>
        private static JArray ImportAndExport(EmulatorHost host, String query, String fileName, String text)
        {
            var imported = host.PostFile("/api/import_setup?origin=database&type=" + query, fileName, text);
            Assert.Equal(HttpStatusCode.OK, imported.Item1);
            var setupId = (String)JObject.Parse(imported.Item2)["setup_id"];
            return JArray.Parse(host.Send("GET", "/api/test/" + setupId + "/export/" + Path.GetFileName(fileName)).Item2);
        }

        private static JObject Signal(JArray setup, String name)
        {
            // `Single` throws if no signal or several signals carry the description, so a
            // duplicated or dropped signal fails the test here.
            return setup.Cast<JObject>().Single(spec => (String)spec["description"] == name);
        }

        [Fact]
        public void AnImportedSetupIsExportedInItsOrderUnderAUniqueName()
        {
            using (var host = new EmulatorHost())
            {
                // Three channels with sort orders null, 7 and 3, plus an id-less summary entry.
                var sxr = "[{\"id\":\"c\",\"name\":\"last\",\"sort_order\":null},{\"id\":\"b\",\"name\":\"second\",\"sort_order\":7},{\"id\":\"a\",\"name\":\"first\",\"sort_order\":3},{\"category\":\"summary\"}]";

                var setup = ImportAndExport(host, "sxr", "rig.sxr", sxr);
                var again = ImportAndExport(host, "sxr", "rig.sxr", sxr);
                host.Send("PUT", "/api/tracked_db/setups/" + setup[0]["setup_id"] + "/added", "{\"name\":\"added\",\"sort_order\":\"\"}");

                // The summary entry comes first, then channels by ascending sort order with the
                // null order last: 3 then 7 then null gives first, second, last.
                Assert.Equal(new[] { null, "first", "second", "last" }, setup.Select(spec => (String)spec["name"]));
                // Stored orders are renumbered 0 to 3 instead of keeping 3 and 7.
                Assert.Equal(new[] { 0, 1, 2, 3 }, setup.Select(spec => (int)spec["sort_order"]));
                // The channel added with an empty sort order is exported after the four imported
                // entries, at index 4.
                Assert.Equal("added", (String)JArray.Parse(host.Send("GET", "/api/test/" + setup[0]["setup_id"] + "/export").Item2)[4]["name"]);
                Assert.Equal("rig", (String)setup[0]["test_name"]);
                // A second import of the same file name receives a suffixed test name instead of
                // reusing "rig".
                Assert.Equal("rig_001", (String)again[0]["test_name"]);
                Assert.Equal(HttpStatusCode.NotFound, host.Send("GET", "/api/test/none/export").Item1);
            }
        }

        [Theory]
        [InlineData("/api/import_setup?origin=database&type=xml")]
        [InlineData("/api/import_setup?origin=setup&type=dbc")]
        public void AnImportOfAnotherKindIsAServerError(String path)
        {
            // Both the unsupported type "xml" and the origin "setup" must be rejected with a 500.
            using (var host = new EmulatorHost())
                Assert.Equal(HttpStatusCode.InternalServerError, host.PostFile(path, "rig.dbc", Dbc).Item1);
        }

        [Theory]
        [InlineData("dbc")]
        [InlineData("dbc&extended_names=1")]
        public void AVectorDatabaseGivesEnumerationsAndFloatSignals(String query)
        {
            using (var host = new EmulatorHost())
            {
                // `SIG_VALTYPE_ ... : 1` marks Sig2 as a float, which must come out as format
                // "FLSB".
                var setup = ImportAndExport(host, query, "bus.dbc", Dbc + "SIG_VALTYPE_ 100 Sig2 : 1;\r\n");

                Assert.Equal("enumeration", (String)Signal(setup, "Sig1")["db_units"]);
                Assert.Equal("{\"0\":\"Off\",\"1\":\"On\"}", Signal(setup, "Sig1")["enum"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("FLSB", (String)Signal(setup, "Sig2")["db_data_format"]);
            }
        }

        [Fact]
        public void AThirtyTwoBitSignalKeepsItsDeclaredMaximumAndIsInvalidAtAllOnes()
        {
            using (var host = new EmulatorHost())
            {
                var vector = Signal(ImportAndExport(host, "dbc", "bus.dbc", Dbc), "Sig2");
                // Index 1 selects the only signal row after the summary entry.
                var edaq = ImportAndExport(host, "txt", "can.txt", EdaqHeader + "0x100\tULSB\t32\t1\t0\tV\t16\t0\t255\tX\t1\t0x7FF\r\n")[1];

                Assert.Equal(100.0, (double)vector["db_max"]);
                // 32 bits all set gives 2^32 − 1 = 4294967295, the invalid marker, even though
                // `db_max` stays at the declared 100.
                Assert.Equal(4294967295.0, (double)vector["invalid_data_output_value"]);
                Assert.Equal(4294967295.0, (double)edaq["invalid_data_output_value"]);
            }
        }

        [Theory]
        [InlineData("x-ray.dbc")]
        [InlineData("cars/x-ray.dbc")]
        public void EachSignalTakesTheRangeOfItsBitsAndTheTestIsNamedAfterTheFile(String fileName)
        {
            using (var host = new EmulatorHost())
            {
                // Wide and Signed declare [0|0], so their range has to come from their 40 bits.
                // Offset declares its own range.
                var dbc = "BO_ 100 Msg1: 8 Vector__XXX\r\n" +
                    " SG_ Wide : 0|40@1+ (1,0) [0|0] \"\" Vector__XXX\r\n" +
                    " SG_ Signed : 0|40@1- (1,0) [0|0] \"\" Vector__XXX\r\n" +
                    " SG_ Offset : 48|8@1- (1,-10) [-130|100] \"\" Vector__XXX\r\n";

                var setup = ImportAndExport(host, "dbc", fileName, dbc);

                Assert.Equal("x-ray", (String)setup[0]["test_title"]);
                // Unsigned 40 bits: 2^40 − 1 = 1099511627775.
                Assert.Equal(1099511627775.0, (double)Signal(setup, "Wide")["db_max"]);
                // Signed 40 bits: 2^39 − 1 = 549755813887.
                Assert.Equal(549755813887.0, (double)Signal(setup, "Signed")["db_max"]);
                Assert.Equal(-130.0, (double)Signal(setup, "Offset")["db_min"]);
            }
        }

        [Fact]
        public void DuplicateEdaqSignalNamesAreNumberedOneToN()
        {
            using (var host = new EmulatorHost())
            {
                var txt = EdaqHeader +
                    "0x100\tULSB\t8\t1\t0\tV\t16\t0\t255\tX\t1\t0x7FF\r\n" +
                    "0x100\tULSB\t8\t1\t0\tV\t24\t0\t255\tX\t2\t0x7FF\r\n" +
                    "0x100\tULSB\t8\t1\t0\tV\t32\t0\t255\tX\t3\t0x7FF\r\n";

                var setup = ImportAndExport(host, "txt", "can.txt", txt);

                // Skip(1) drops the summary entry. The names are sorted because the test only
                // requires the three rows named "X" to become X#1, X#2 and X#3, in any order.
                Assert.Equal(new[] { "X#1", "X#2", "X#3" }, setup.Skip(1).Select(spec => (String)spec["name"]).OrderBy(name => name));
            }
        }
    }
}
