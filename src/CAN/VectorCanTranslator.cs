/*
 * Converts DBC-style CAN database text into a JSON array of parameter definitions, headed by a
 * summary entry named after the file. Translate first checks for the BO_ and SG_ markers and
 * prescans message lines, then reads line by line. Each BO_ line sets the current message that the
 * following SG_ lines attach to, while value-type, signal-type and value-table lines are gathered
 * into dictionaries keyed by signal name. After the scan it renames duplicates, applies float
 * types and drops rejected signals, clamps limits, marks enumerations and attaches value tables,
 * in that order. Skipping a signal, renaming one or clamping its limits sets a flag that turns the
 * final notification from info into a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.CAN
{
    public static class VectorCanTranslator
    {
        /// <summary>
        /// The greedy groups take the text after the last slash and before the last dot, so
        /// "cfg/bus.v2.dbc" gives "bus.v2".
        /// </summary>
        private static Regex _pathFileNameRE = new Regex(@"^.*/(.+)\..+", RegexOptions.Compiled);
        /// <summary>
        /// The lazy prefix matches nothing, so the group runs up to the last dot: "bus.dbc" gives
        /// "bus". A name without a dot does not match and is used whole.
        /// </summary>
        private static Regex _fileNameRE = new Regex(@"^.*?(.+)\..+", RegexOptions.Compiled);

        /// <summary>
        /// Only checks that a message line starts with a numeric id; the prescan throws when this
        /// fails.
        /// </summary>
        private static Regex _messageIdRE = new Regex(@"^\s*BO_ (\d+) ", RegexOptions.Compiled);
        /// <summary>
        /// Groups are id, message name, byte length and the rest of the line. For example, "BO_ 256
        /// Engine: 8 ECU" gives 256, Engine and 8.
        /// </summary>
        private static Regex _messageRE = new Regex(@"^\s*BO_ (\d+) (.+): (\d+) (.+)$", RegexOptions.Compiled);
        private static Regex _signalCommentRE = new Regex(@"^\s*CM_ SG_ \d+ (.+) ""(.+)"";$", RegexOptions.Compiled);
        private static Regex _signalValueTypeRE = new Regex(@"^\s*SIG_VALTYPE_ \d+ (.*?)\s*:\s*(\d+);$", RegexOptions.Compiled);
        private static Regex _signalTypeRE = new Regex(@"^\s*BA_ ""SigType"" SG_ (\d+) (.+?) ""(.+)""", RegexOptions.Compiled);
        /// <summary>
        /// Captures the numeric id and the signal name up to the next space; the entries after the
        /// name are taken by the following regex.
        /// </summary>
        private static Regex _valueTableRE = new Regex(@"^\s*VAL_ (\d+) (.*?) ", RegexOptions.Compiled);
        private static Regex _valueTableEntriesRE = new Regex(@"^\s*VAL_ \d+ .*? (.+)$", RegexOptions.Compiled);
        /// <summary>
        /// _valueEntryRE reads the first number-and-quoted-text pair of the remainder, and
        /// _nextValueEntriesRE yields whatever follows that pair, so the loop below consumes one
        /// pair per pass.
        /// </summary>
        private static Regex _valueEntryRE = new Regex(@"(\d+) ""(.*?)"" *", RegexOptions.Compiled);
        private static Regex _nextValueEntriesRE = new Regex(@"\d+ "".*?"" *(.+)$", RegexOptions.Compiled);
        private static Regex _signalLineRE = new Regex(@"^\s*SG_ ", RegexOptions.Compiled);
        /// <summary>
        /// Groups 1 to 11 are name, start bit, bit length, byte-order digit, sign, scale, offset,
        /// min, max, quoted units and the rest of the line. For example, SG_ Speed : 8|16@1+
        /// (0.01,0) [0|655.35] "km/h" ECU.
        /// </summary>
        private static Regex _signalRE = new Regex(@"^\s*SG_ (.+) : (\d+)\|(\d+)@(\d+)([\-+]) \((.+),(.+)\) \[(.+)\|(.+)\] ""(.*)"" (.+)$", RegexOptions.Compiled);

        /// <summary>
        /// extended picks the renaming scheme applied after the scan. False makes names unique
        /// across the whole file; true makes them unique within each message and appends the
        /// message name to every signal.
        /// </summary>
        public static string Translate(EmulatedSystem system, string filename, byte[] data, bool extended)
        {
            // Decoded with Encoding.Default, whose code page depends on the runtime and platform.
            string str = Encoding.Default.GetString(data);

            // The test name is the file name without its directory and last extension. It names
            // the summary entry and appears in both notifications.
            string test_name;
            if (filename.Contains('/'))
            {
                var ma = _pathFileNameRE.Match(filename);
                if (ma.Success)
                    test_name = ma.Groups[1].Value;
                else
                    test_name = filename;
            }
            else
            {
                var ma = _fileNameRE.Match(filename);
                if (ma.Success)
                    test_name = ma.Groups[1].Value;
                else
                    test_name = filename;
            }

            JArray parameters = new JArray();

            // Verify file head contains recognizable key phrases.
            string[] keys = new[] { "BO_", "SG_" };
            // Both markers only need to appear somewhere in the text; otherwise the import stops
            // with InvalidDataException before anything is parsed.
            for (int i = 0; i < keys.Length; ++i)
                if (!str.Contains(keys[i]))
                    throw new System.IO.InvalidDataException("File does not appear to be a DHC file");

            // Message ids accepted so far, searched linearly, so a later message repeating an id
            // is skipped.
            List<uint> seenIds = new List<uint>();
            // Set whenever a signal is skipped, renamed or clamped; it only selects the final
            // notification.
            bool noTranslation = false;

            // scan the entire file for invalid declarations.
            uint flags = 0;
            // In the prescan, every line holding "BO_ ", a colon and no "CM_ " must start with BO_
            // followed by digits, or the whole import throws. An id too large for uint makes
            // uint.Parse throw OverflowException.
            using (var sr = new System.IO.StringReader(str))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    uint msgId = 0;
                    Match ma;
                    if (line.Contains(@"BO_ "))
                    {
                        if (line.Contains(@":"))
                        {
                            if (!line.Contains(@"CM_ "))
                            {
                                // extract the message id from the line
                                ma = _messageIdRE.Match(line);
                                if (!ma.Success)
                                    throw new System.IO.InvalidDataException("Unable to parse line: '" + line + "'");

                                msgId = uint.Parse(ma.Groups[1].Value);
                                flags |= msgId;
                            }
                        }
                    }
                }
            }

            // State of the current message. msg_id 0 means there is no usable message, so signals
            // that follow are skipped with a warning.
            uint msg_id = 0;
            string msg_name = null;
            uint msg_length = 0;

            var signalComments = new JObject();

            // Attribute lines are keyed by bare signal name, not by message. Later passes
            // therefore apply them to every parameter whose description carries that name.
            Dictionary<String, UInt32> signalValType = new Dictionary<string, uint>();
            Dictionary<String, string> signalValSigType = new Dictionary<string, string>();
            Dictionary<String, Dictionary<uint, string>> valTable = new Dictionary<string, Dictionary<uint, string>>();

            // Counts of emitted signals, by name across the file and by name within each message
            // name; the renaming pass after the scan reads them.
            Dictionary<String, int> signalNameCount = new Dictionary<string, int>();
            Dictionary<String, Dictionary<String, int>> messageSignalCount = new Dictionary<string, Dictionary<string, int>>();

            // The summary is always entry 0. The renaming loops start at 1, and the clamp pass
            // keeps the summary unchanged.
            parameters.Add(new JObject(
                new JProperty("category", "summary"),
                new JProperty("database", "can"),
                new JProperty("id", "summary"),
                new JProperty("test_name", test_name),
                new JProperty("test_title", test_name)
            ));

            using (var sr = new System.IO.StringReader(str))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    Match ma;
                    // Each BO_ line first clears the current message, so signals never attach to
                    // an earlier message when this one is rejected.
                    if (line.Trim().StartsWith("BO_ "))
                    {
                        msg_id = 0;
                        msg_name = null;
                        msg_length = 0;

                        if ((ma = _messageRE.Match(line)).Success)
                        {
                            msg_id = uint.Parse(ma.Groups[1].Value);
                            msg_name = ma.Groups[2].Value;
                            msg_length = uint.Parse(ma.Groups[3].Value);

                            // The per-message count table is created before the checks below, even
                            // for messages that end up rejected.
                            messageSignalCount[msg_name] = new Dictionary<string, int>();

                            // check to make sure that the message id is unique
                            bool rejected = false;
                            // Only the first message with a given id is used; a later one is
                            // dropped with a warning, and its signals are then skipped because
                            // msg_id is 0.
                            foreach (var seenId in seenIds)
                            {
                                if (seenId == msg_id)
                                {
                                    msg_id = 0;
                                    msg_name = null;
                                    msg_length = 0;
                                    noTranslation = true;
                                    rejected = true;
                                    break;
                                }
                            }
                            if (!rejected)
                            {
                                // The id is recorded before the length and range checks, so a
                                // later message reusing a rejected id still counts as a duplicate.
                                // A length above 8 bytes, such as 12, drops the message with a
                                // warning.
                                seenIds.Add(msg_id);

                                // don't allow impossibly long messages
                                if (msg_length > 8)
                                {
                                    msg_id = 0;
                                    msg_name = null;
                                    msg_length = 0;
                                    noTranslation = true;
                                }
                                // a message length of 0 is allowed
                                // Vector XL says length&0xFF
                                else if (msg_length == 0)
                                {
                                    // A zero-length message clears the current message without
                                    // setting the warning flag. Its signals are then skipped, and
                                    // flagged, by the msg_id check.
                                    msg_id = 0;
                                    msg_name = null;
                                    msg_length = 0;
                                }

                                // Reaching here with msg_id 0, whether the file declared id 0 or a
                                // check above cleared it, leaves no current message, so the
                                // following signals are skipped.
                                if (msg_id != 0)
                                {
                                    // don't allow impossibly large message ids
                                    bool e = (msg_id & 0x80000000) != 0;
                                    // Bit 31 marks an extended id, whose remaining bits must fit
                                    // in 29. For example, 0x80000123 passes with the flag kept in
                                    // the id, while 0xA0000000 is dropped.
                                    if (e)
                                    {
                                        if ((msg_id & ~0x80000000) > 0x1FFFFFFF)
                                        {
                                            msg_id = 0;
                                            msg_name = null;
                                            msg_length = 0;
                                            noTranslation = true;
                                        }
                                    }
                                    else
                                    {
                                        // Standard ids must fit in 11 bits: 2047 passes, and 2048
                                        // is dropped with a warning.
                                        if (msg_id > 0x7FF)
                                        {
                                            msg_id = 0;
                                            msg_name = null;
                                            msg_length = 0;
                                            noTranslation = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A BO_ line that does not fit the full message pattern also drops the
                            // message, with a warning.
                            msg_id = 0;
                            msg_name = null;
                            msg_length = 0;
                            noTranslation = true;
                        }
                    }
                    else if ((ma = _signalCommentRE.Match(line)).Success)
                    {
                        string signal_name = ma.Groups[1].Value;
                        string description = ma.Groups[2].Value;
                        signalComments[signal_name] = description;
                    }
                    else if ((ma = _signalValueTypeRE.Match(line)).Success)
                    {
                        // For example, SIG_VALTYPE_ 256 Temp : 1; stores 1 for Temp. The float
                        // pass after the scan acts only on values 1 and 2.
                        string signal_name = ma.Groups[1].Value;
                        uint valtype = uint.Parse(ma.Groups[2].Value);
                        signalValType[signal_name] = valtype;
                    }
                    else if ((ma = _signalTypeRE.Match(line)).Success)
                    {
                        uint msg_id_ = uint.Parse(ma.Groups[1].Value);
                        string signal_name = ma.Groups[2].Value;
                        string sigtype = ma.Groups[3].Value;
                        // Only the signal name and the quoted type are kept. A CONTROL or DISCRETE
                        // value later turns the matching parameters into enumerations.
                        signalValSigType[signal_name] = sigtype;
                    }
                    else if ((ma = _valueTableRE.Match(line)).Success)
                    {
                        // parse a enum value table
                        uint msg_id_ = uint.Parse(ma.Groups[1].Value);
                        string signal_name = ma.Groups[2].Value;
                        string lineRemainder = null;
                        if ((ma = _valueTableEntriesRE.Match(line)).Success)
                            lineRemainder = ma.Groups[1].Value;
                        var enumValues = new Dictionary<uint, String>();
                        // Each pass stores the first pair and keeps the rest. From the entries 0
                        // "Park" 1 "Drive" ; it stores 0 as Park and leaves 1 "Drive" ;. It then
                        // stores 1 as Drive and leaves the semicolon, where no pair matches and
                        // the loop stops.
                        while (lineRemainder != null)
                        {
                            // VAL_ 4 48_byte_long_signal "enum1" 1 "enum2" 2 ;
                            if (!(ma = _valueEntryRE.Match(lineRemainder)).Success)
                                break;
                            uint val = uint.Parse(ma.Groups[1].Value);
                            string str1 = ma.Groups[2].Value;
                            // A repeated value keeps the last text.
                            enumValues[val] = str1;
                            if ((ma = _nextValueEntriesRE.Match(lineRemainder)).Success)
                                lineRemainder = ma.Groups[1].Value;
                            else
                                lineRemainder = null;
                        }
                        // A later VAL_ line for the same signal name replaces the whole table.
                        valTable[signal_name] = enumValues;
                    }
                    else if ((ma = _signalLineRE.Match(line)).Success)
                    {
                        // An SG_ line that fails the full pattern is skipped with a warning.
                        if (!(ma = _signalRE.Match(line)).Success)
                        {
                            noTranslation = true;
                            continue;
                        }

                        string sig_name = ma.Groups[1].Value;
                        uint bit_start = uint.Parse(ma.Groups[2].Value);
                        uint bit_length = uint.Parse(ma.Groups[3].Value);
                        uint data_format = uint.Parse(ma.Groups[4].Value);
                        string sign = ma.Groups[5].Value;
                        string sig_units = ma.Groups[10].Value;
                        string sig_comment = ma.Groups[11].Value;

                        double sig_scale = double.NaN, sig_offset = double.NaN, sig_min = double.NaN, sig_max = double.NaN;

                        // double.TryParse leaves 0 when a field does not parse. A scale of x
                        // therefore becomes 0 and is rejected by the scale check, and an
                        // unparsable min or max becomes 0.
                        double.TryParse(ma.Groups[6].Value, out sig_scale);
                        double.TryParse(ma.Groups[7].Value, out sig_offset);
                        double.TryParse(ma.Groups[8].Value, out sig_min);
                        double.TryParse(ma.Groups[9].Value, out sig_max);

                        // The checks run in order: a current message, length 1 to 64, start bit
                        // below 64, start plus length within 64 for byte-order digit 1, length
                        // within the message bits (8 bytes allow 64), and a nonzero scale. The
                        // first failure skips the signal with a warning.
                        if (msg_id == 0)
                            noTranslation = true;
                        else if (bit_length > 64 || bit_length < 1)
                            noTranslation = true;
                        else if (bit_start >= 64)
                            noTranslation = true;
                        else if (data_format == 1 && bit_start + bit_length > 64)
                            noTranslation = true;
                        else if (bit_length > msg_length * 8)
                            noTranslation = true;
                        else if (sig_scale == 0)
                            noTranslation = true;
                        else
                        {
                            if (sig_max != double.NaN && sig_min != double.NaN)
                            {
                                // A min above the max skips the signal with a warning, and
                                // continue also bypasses the counting below.
                                if (sig_max < sig_min)
                                {
                                    noTranslation = true;
                                    continue;
                                }
                                else if (sig_max == 0 && sig_min == 0)
                                {
                                    // With both limits 0, the max becomes the largest raw value,
                                    // scaled and offset. Shifting ulong.MaxValue right by 64 minus
                                    // n gives the n-bit mask, and signed values lose one more bit.
                                    // For example, 12 unsigned bits, scale 0.1 and offset 0 give
                                    // 4095 times 0.1, which is 409.5.
                                    if (sign == "+")
                                        sig_max = ((ulong.MaxValue >> (64 - (int)bit_length)) * sig_scale) + sig_offset;
                                    else
                                        sig_max = (((ulong.MaxValue >> (64 - (int)bit_length)) >> 1) * sig_scale) + sig_offset;
                                }
                            }

                            // Counts are raised only for signals that become parameters, so they
                            // match the entries the renaming pass visits.
                            if (!signalNameCount.ContainsKey(sig_name))
                                signalNameCount[sig_name] = 1;
                            else
                                ++signalNameCount[sig_name];

                            if (!messageSignalCount[msg_name].ContainsKey(sig_name))
                                messageSignalCount[msg_name][sig_name] = 1;
                            else
                                ++messageSignalCount[msg_name][sig_name];

                            // db_msg_id is eight hex digits with any extended bit kept, so 256
                            // gives 0x00000100. One-bit signals get boolean units unless the
                            // SigType pass changes them. The invalid value is the all-ones raw
                            // value (one bit less when signed), scaled and offset: 8 unsigned
                            // bits, scale 1 and offset 0 give 255. description keeps the unrenamed
                            // name that later passes match on.
                            var signal = new JObject(
                                new JProperty("db_msg_id", string.Format(@"0x{0:X8}", msg_id)),
                                new JProperty("db_units", (bit_length == 1) ? "boolean" : sig_units),
                                new JProperty("db_bit_length", bit_length),
                                new JProperty("db_bit_start", bit_start),
                                new JProperty("db_scale", (sig_scale == double.NaN) ? null : (object)sig_scale),
                                new JProperty("db_offset", (sig_offset == double.NaN) ? null : (object)sig_offset),
                                new JProperty("db_min", (sig_min == double.NaN) ? null : (object)sig_min),
                                new JProperty("db_max", (sig_max == double.NaN) ? null : (object)sig_max),
                                new JProperty("name", sig_name),
                                new JProperty("message_name", msg_name),
                                new JProperty("data_type", "message_float64"),
                                // NOTE: Description is always a slope and intercept of 1 and 0
                                new JProperty("calibration", new JArray(new JObject(
                                    new JProperty("purpose", "sensor_scaling"),
                                    new JProperty("mode", "defined_slope_intercept"),
                                    new JProperty("slope", 1.0),
                                    new JProperty("intercept", 0.0),
                                    new JProperty("applied", true)
                                ))),
                                new JProperty("invalid_data_output_value", ((ulong.MaxValue >> (64 - (int)bit_length)) >> (sign == "+" ? 0 : 1)) * sig_scale + sig_offset),
                                new JProperty("category", "source/hbm_cx23r/can"),
                                new JProperty("description", sig_name)
                            );

                            parameters.Add(signal);

                            // Byte-order digit 1 gives an LSB format and any other digit gives
                            // MSB. The leading U or S from the sign is what the float and clamp
                            // passes read.
                            if (data_format == 1)
                            {
                                // LSB
                                if (sign == "+")
                                    signal["db_data_format"] = "ULSB";
                                else
                                    signal["db_data_format"] = "SLSB";
                            }
                            else
                            {
                                // MSB
                                if (sign == "+")
                                    signal["db_data_format"] = "UMSB";
                                else
                                    signal["db_data_format"] = "SMSB";
                            }
                        }
                    }
                }
            }

            // Parameter name and message name must be unique.  If they are duplicated, then
            // append "#X" to the name so that the name and message name together are unique.
            if (!extended)
            {
                // Walking backwards, each duplicate takes its current count as a suffix and
                // decrements it. Once the count reaches 1 it becomes -1, so the first occurrence
                // still gets #1. For example, three Speed signals become Speed#1, Speed#2 and
                // Speed#3 in file order, while a name with count 1 stays as it is. Each rename
                // sets the warning flag.
                for (int i = parameters.Count - 1; i >= 1; --i)
                {
                    var p = (JObject)parameters[i];
                    // Entry 0 is the summary, which has no count entry, so the loop stops at 1.
                    int n = signalNameCount[p["name"].ToString()];

                    if (n > 1 || n < 0)  // if count is -1, current name uniqueness has been established
                    {
                        signalNameCount[p["name"].ToString()] -= 1;
                        if (signalNameCount[p["name"].ToString()] == 1)
                            signalNameCount[p["name"].ToString()] = -1;  // mark remaining name that ends up unique

                        p["name"] = p["name"] + "#" + ((n > 0) ? n : 1).ToString();
                        noTranslation = true;
                    }
                }
            }
            else
            {
                // Extended mode counts duplicates only within one message and appends the message
                // name to every signal, for example Speed in Engine becomes Speed::Engine. When
                // Engine holds two Speed signals they become Speed::Engine#1 and Speed::Engine#2,
                // and only those numbered renames set the warning flag.
                for (int i = parameters.Count - 1; i >= 1; --i)
                {
                    var p = (JObject)parameters[i];
                    int n = messageSignalCount[p["message_name"].ToString()][p["name"].ToString()];

                    if (n > 1 || n < 0)  // if count is -1, current name uniqueness has been established
                    {
                        messageSignalCount[p["message_name"].ToString()][p["name"].ToString()] -= 1;
                        if (messageSignalCount[p["message_name"].ToString()][p["name"].ToString()] == 1)
                            messageSignalCount[p["message_name"].ToString()][p["name"].ToString()] = -1;  // mark remaining name that ends up unique

                        p["name"] = p["name"] + "::" + p["message_name"].ToString() + "#" + ((n > 0) ? n : 1).ToString();
                        noTranslation = true;
                    }
                    else
                    {
                        // Path-aware scripts introduce the ability to use wildcard references to parameters
                        // (i.e., "\\\\*/ParameterName").  To disambiguate multiple signals with the same name
                        // in two different messages on the bus, make each signal name unique from the beginning
                        // to account for the possibility of a wildcard reference.
                        p["name"] = p["name"] + "::" + p["message_name"].ToString();
                    }
                }
            }

            // Apply floating point value types; the bit length must match the type
            var keptParameters = new JArray();
            // For each value-type entry, every parameter with that description is checked. Type 1
            // needs 32 bits and type 2 needs 64; a mismatch marks the parameter for removal with a
            // warning, 0 is ignored, and other values only warn.
            foreach (var kv in signalValType)
            {
                string name = kv.Key;
                uint valType = kv.Value;

                for (int i = 0; i < parameters.Count; ++i)
                {
                    var p = (JObject)parameters[i];
                    if ((string)p["description"] == name && valType != 0)
                    {
                        if (valType == 1 || valType == 2)
                        {
                            if (valType == 1 && p["db_bit_length"].Value<uint>() != 32)
                            {
                                p["reject"] = true;
                                noTranslation = true;
                            }
                            else if (valType == 2 && p["db_bit_length"].Value<uint>() != 64)
                            {
                                p["reject"] = true;
                                noTranslation = true;
                            }
                            // The format letter becomes F even on a mismatch, so ULSB becomes
                            // FLSB, and the invalid value is set to db_max. The clamp pass later
                            // leaves F formats alone.
                            p["db_data_format"] = "F" + p["db_data_format"].ToString().Substring(1);
                            p["invalid_data_output_value"] = p["db_max"];
                        }
                        else
                        {
                            noTranslation = true;
                        }
                    }
                }
            }

            // Remove rejected signals
            for (int i = 0; i < parameters.Count; ++i)
            {
                var p = (JObject)parameters[i];
                JToken v = p["reject"];
                if (v == null || !(v.Value<bool>()))
                    keptParameters.Add(p);
            }
            parameters = keptParameters;

            // Clamp the limits to the range the bit length can hold
            keptParameters = new JArray();
            // Summary, float and 64-bit parameters pass unchanged. For the rest, the limits are
            // compared with what the raw bits can reach.
            for (int i = 0; i < parameters.Count; ++i)
            {
                var p = (JObject)parameters[i];

                double maxTestValue = double.NaN;
                double minTestValue = double.NaN;

                JToken v = p["category"];
                if (v != null && v.ToString() == @"summary")
                    keptParameters.Add(p);
                else if (p["db_data_format"].ToString().StartsWith("F"))
                    keptParameters.Add(p);
                else if (p["db_bit_length"].Value<uint>() >= 64)
                    keptParameters.Add(p);
                else
                {
                    if (p["db_data_format"].ToString().StartsWith("U"))
                    {
                        // For unsigned signals the max is (2^n-1) times scale plus offset, and the
                        // min equals the offset. For example, 8 bits, scale 0.5 and offset -10
                        // give 117.5 and -10.
                        maxTestValue = ((1L << (int)p["db_bit_length"].Value<uint>()) - 1) * p["db_scale"].Value<double>() + p["db_offset"].Value<double>();
                        minTestValue = ((1 << (0)) - 1) * p["db_scale"].Value<double>() + p["db_offset"].Value<double>();
                    }
                    else if (p["db_data_format"].ToString().StartsWith("S"))
                    {
                        // For signed signals the max is (2^(n-1)-1) times scale plus offset, and
                        // the min is -2^(n-1) times scale plus offset. For example, 8 bits, scale
                        // 1 and offset 0 give 127 and -128.
                        maxTestValue = ((1L << ((int)p["db_bit_length"].Value<uint>() - 1)) - 1) * p["db_scale"].Value<double>() + p["db_offset"].Value<double>();
                        minTestValue = -(1L << ((int)p["db_bit_length"].Value<uint>() - 1)) * p["db_scale"].Value<double>() + p["db_offset"].Value<double>();
                    }

                    // A db_max above the reachable max is lowered to it, and a db_min below the
                    // reachable min is raised, each with a warning. For example, an 8-bit unsigned
                    // signal with scale 1 and a declared max of 300 ends at 255.
                    if (maxTestValue < p["db_max"].Value<double>())
                    {
                        p["db_max"] = maxTestValue;
                        noTranslation = true;
                    }
                    if (minTestValue > p["db_min"].Value<double>())
                    {
                        noTranslation = true;
                        p["db_min"] = minTestValue;
                    }
                    keptParameters.Add(p);
                }
            }

            // SigType CONTROL or DISCRETE sets enumeration units on every parameter with that
            // description. This must run before the value-table pass, which attaches tables only
            // to enumeration parameters.
            foreach (var kv in signalValSigType)
            {
                string name = kv.Key;
                string sigType = kv.Value;

                if (sigType == "CONTROL" || sigType == "DISCRETE")
                {
                    for (int i = 0; i < parameters.Count; ++i)
                    {
                        var p = (JObject)parameters[i];
                        if ((string)p["description"] == name)
                            p["db_units"] = "enumeration";
                    }
                }
            }

            // Each value table goes only to the first enumeration parameter with that description,
            // because of the break. Its keys are the numeric values as strings, such as 0 mapped
            // to Park.
            foreach (var kv in valTable)
            {
                string sigName = kv.Key;
                var val = kv.Value;

                for (int i = 0; i < parameters.Count; ++i)
                {
                    var p = (JObject)parameters[i];
                    if ((string)p["description"] == sigName && p["db_units"] != null && p["db_units"].ToString() == "enumeration")
                    {
                        // Must happen after all signals have been initially read
                        var enumDict = new JObject();
                        p["enum"] = enumDict;

                        foreach (var enumPair in valTable[sigName])
                            enumDict[enumPair.Key.ToString()] = enumPair.Value;

                        break;
                    }
                }
            }

            // Report the import status and return the parameters
            if (!noTranslation)
                system.SysNotify_Info("DBC Import Successful", "DBC file \"" + test_name + "\" imported with no warnings");
            else
                system.SysNotify_Warning("DBC Import Successful", "DBC file \"" + test_name + "\" imported with warnings.  Refer to the system log for details.");

            // Returns compact JSON of the kept parameters, with the summary first.
            return parameters.ToString(Newtonsoft.Json.Formatting.None); 
        }
    }
}
