/*
 * Converts a tab-separated eDAQ CAN signal table into a compact JSON array string, with a summary
 * object first and then one channel object per accepted row. Translate reads the header row and
 * turns each later row into a keyed object with make_data. It parses the fields with the small
 * number helpers, validates them and builds the channel, then renames channels that share a name.
 * Incomplete or invalid rows are left out and only set a warning flag, which decides whether the
 * system gets an info or a warning notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.CAN
{
    public static class EdaqCanTranslator
    {
        /// <summary>
        /// Header column names every row must supply; a row lacking any of them is skipped.
        /// </summary>
        private static string[] REQUIRED_FIELDS = new string[] { "value", "dataformat", "bitlength", "scale", "offset", "units", "bitpos", "min", "max", "description", "id", "mask" };

        public static string Translate(EmulatedSystem system, string filename, byte[] content, bool extended)
        {
            var test_dir = Path.GetFileNameWithoutExtension(filename);

            JArray msgs_summary = new JArray();
            // The summary stays at index 0, which is why the renaming loop below starts at 1.
            msgs_summary.Add(new JObject(
                new JProperty("category", "summary"),
                new JProperty("database", "can (eDAQ)"),
                new JProperty("id", "summary"),
                new JProperty("test_name", test_dir),
                new JProperty("test_title", test_dir)));

            using (var stream = new MemoryStream(content))
            using (var csv = new StreamReader(stream, Encoding.Default))
            {
                string[] header = csv.ReadLine().Split('\t');
                bool hasError = false;
                var valueMap = new Dictionary<string, int>();
                string line;
                while ((line = csv.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    var data = make_data(line.Split('\t'), header);

                    foreach (var key in REQUIRED_FIELDS)
                    {
                        // make_data leaves a key out when the row has fewer columns than the
                        // header, so the indexer returns null here.
                        if (data[key] == null)
                        {
                            hasError = true;
                            // Jumps to the label at the end of the loop body, skipping all parsing
                            // for this row.
                            goto next_line;
                        }
                    }

                    // An overflowing value or mask becomes ulong.MaxValue rather than throwing,
                    // but malformed text in the numeric fields still throws out of Translate.
                    var cvalue = tolongnumber(data["value"]);
                    var cmask = tolongnumber(data["mask"]);
                    var cbitlength = tonumber(data["bitlength"]);
                    var cbitpos = tonumber(data["bitpos"]);
                    var cscale = todouble(data["scale"]);
                    var cmax = todouble_opt(data["max"]);
                    var cmin = todouble_opt(data["min"]);
                    var coffset = todouble(data["offset"]);
                    var name = data["description"].ToString();
                    var dataformat = data["dataformat"].ToString();

                    // The standard-format ID is the value reduced to the mask's bits; the extended
                    // branch replaces it with the raw value.
                    long cvalue0 = (long)(cvalue & cmask), cmask0 = (long)cmask;

                    // Determine if message is standard or extended format
                    long bitshift = 0;
                    string msgid, msgmask;
                    // Masks at or above this threshold take the extended layout: the ID is printed
                    // as six hex digits followed by "00", so 0x1234 becomes "0x00123400", and bit
                    // positions count from 32 instead of 16.
                    if (cmask >= 8650751)
                    {
                        cvalue0 = (long)cvalue;  //do not reduce the ID by the mask
                        msgid = string.Format("0x{0:X6}00", cvalue0);
                        msgmask = string.Format("0x{0:X6}00", cmask0);
                        bitshift = 32;
                    }
                    else
                    {
                        // Eight hex digits with no suffix, for example 0x123 gives "0x00000123".
                        msgid = string.Format("0x{0:X8}", cvalue0);
                        msgmask = string.Format("0x{0:X8}", cmask0);
                        bitshift = 16;
                    }

                    // Check for errors
                    if ((cvalue & cmask) != cvalue)
                    {
                        hasError = true; /* "Value/Mask Error" */
                    }
                    else if (cbitlength >= 64 || cbitlength < 1)
                    {
                        hasError = true; /* "Bitlength Error" */
                    }
                    else if (cbitpos >= 64 + bitshift || cbitpos < bitshift)
                    {
                        hasError = true; /* "Bitpos Error" */
                    }
                    else if ((dataformat.Contains("LSB") && ((long)cbitpos - bitshift + (long)cbitlength) > 64))
                    {
                        hasError = true;  /* "Bitpos+Bitlength Error" */
                    }
                    else if (cscale == 0)
                    {
                        hasError = true; /* "Scale==0 Error" */
                    }
                    else if (cmax < cmin)
                    {
                        hasError = true; /* "Min/Max Error" */
                    }
                    else
                    {
                        // Counts only accepted rows, so a name that also appears on a rejected row
                        // is not treated as a duplicate.
                        if (!valueMap.ContainsKey(name))
                            valueMap[name] = 1;
                        else
                            valueMap[name]++;

                        // Insert a calibration block documenting the
                        // default calibration
                        var calibration = new JArray(
                            new JObject(
                                new JProperty("purpose", "sensor_scaling"),
                                new JProperty("mode", "defined_slope_intercept"),
                                new JProperty("slope", 1.0),
                                new JProperty("intercept", 0.0),
                                new JProperty("applied", true))
                            );

                        // Determine signed or unsigned from dataformat field
                        var is_signed = true;
                        // Any U in the format, in either case, marks the signal unsigned; every
                        // other format is signed.
                        if (dataformat.ToUpperInvariant().Contains("U"))
                        {
                            is_signed = false;
                        }
                        var num_bits = cbitlength;
                        if (is_signed)
                        {
                            num_bits--;
                        }
                        // The largest raw value the magnitude bits can hold, scaled: a signed
                        // 16-bit signal with scale 0.1 and offset 0 uses 15 bits, giving 32767 *
                        // 0.1 = 3276.7, while an unsigned 8-bit one gives 255 * scale + offset.
                        var zero_fill_value = ((1L << (int)num_bits) - 1) * cscale + coffset;

                        var jchannel = new JObject(
                            new JProperty("db_msg_id", msgid),
                            new JProperty("db_msg_mask", msgmask),
                            new JProperty("db_units", data["units"]),
                            new JProperty("db_bit_length", cbitlength),
                            new JProperty("db_bit_start", (int)cbitpos - bitshift),
                            new JProperty("db_scale", cscale),
                            new JProperty("db_offset", coffset),
                            new JProperty("name", name),
                            new JProperty("data_type", "message_float64"),
                            new JProperty("calibration", calibration),
                            new JProperty("invalid_data_output_value", zero_fill_value),
                            new JProperty("category", "source/hbm_cx23r/can"),
                            new JProperty("description", name),
                            new JProperty("db_data_format", dataformat));

                        if (cmin != null)
                        {
                            jchannel["db_min"] = (double)cmin;
                        }
                        if (cmax != null)
                        {
                            jchannel["db_max"] = (double)cmax;
                        }

                        msgs_summary.Add(jchannel);
                    }

                next_line:
                    ; // This semicolon is a NOOP to prevent compiler errors
                }

                #region monitor duplicate signal names and make unique
                // Each name seen n > 1 times gets a suffix counting down from n in output order:
                // the count drops per occurrence and is set to -1 on reaching 1, so the last copy
                // takes "#1". Three "Speed" channels become "Speed#3", "Speed#2" and "Speed#1",
                // and each renaming counts as a warning.
                for (int i = 1; i < msgs_summary.Count; i++)
                {
                    var chname = msgs_summary[i]["name"].ToString();
                    var count = valueMap[chname];
                    if (count > 1 || count < 0)
                    {
                        valueMap[chname]--;
                        if (valueMap[chname] == 1)
                            valueMap[chname] = -1;
                        msgs_summary[i]["name"] = msgs_summary[i]["name"] + "#" + ((count > 0) ? count : 1).ToString();
                        hasError = true;
                    }
                }
                #endregion

                // A warning covers both rejected rows and renamed duplicates; the title reports
                // success either way.
                if (!hasError)
                {
                    system.SysNotify_Info("eDAQ CAN Import Successful", "eDAQ CAN file \"" + test_dir + "\" imported with no warnings");
                }
                else
                {
                    system.SysNotify_Warning("eDAQ CAN Import Successful", "eDAQ CAN file \"" + test_dir + "\" imported with warnings.  Refer to the system log for details.");
                }

            }

            return msgs_summary.ToString(Formatting.None);
        }

        /// <summary>
        /// Pairs values with header names by position up to the shorter array, so extra values are
        /// dropped and missing columns leave keys absent; every value is stored as a string token.
        /// </summary>
        private static JObject make_data(string[] values, string[] keys)
        {
            JObject result = new JObject();
            for (int i = 0; i < values.Length && i < keys.Length; i++)
            {
                result[keys[i]] = values[i];
            }
            return result;
        }

        /// <summary>
        /// Reads a lowercase "0x" prefix as hex and anything else as decimal; bad text or values
        /// above the uint range throw.
        /// </summary>
        private static uint tonumber(JToken token)
        {
            string str = token.ToString();
            if (str.StartsWith("0x"))
            {
                return Convert.ToUInt32(str.Substring(2), 16);
            }
            else
            {
                return Convert.ToUInt32(str);
            }
        }

        /// <summary>
        /// Same parsing at 64 bits, except that overflow yields ulong.MaxValue, and an overflowing
        /// value then fails the value/mask check unless the mask is also all ones.
        /// </summary>
        private static ulong tolongnumber(JToken token)
        {
            try
            {
                string str = token.ToString();
                if (str.StartsWith("0x"))
                {
                    return Convert.ToUInt64(str.Substring(2), 16);
                }
                else
                {
                    return Convert.ToUInt64(str);
                }
            }
            catch (OverflowException)
            {
                return ulong.MaxValue;
            }
        }

        /// <summary>
        /// Non-numeric text throws here, so scale and offset must hold numbers.
        /// </summary>
        private static double todouble(JToken token)
        {
            return token.Value<double>();
        }

        private static double? todouble_opt(JToken token)
        {
            if (token.Type == JTokenType.Null ||
                (token.Type == JTokenType.String && token.ToString() == ""))
            {
                return null;
            }
            else
            {
                return token.Value<double>();
            }
        }
    }
}
