/*
 * Parses a plain-text definition into three ordered lists of message lines: one sent when a device
 * is added, one on each live update, and one when it is removed. Load reads the stream line by
 * line, and section markers switch which list the following lines go into.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quatezo.Emulator
{
    /// <summary>
    /// Defines the sequence of COMET data to be sent when a new devicec has been created,
    /// and then at regular intervals as new live data is available.
    /// </summary>
    public class DeviceCometDefinition
    {
        public static DeviceCometDefinition Load(Stream stream)
        {
            // Disposing the reader also closes the stream the caller passed in.
            using (var streamReader = new StreamReader(stream, Encoding.UTF8))
            {
                // Stays null until the first section marker, so any lines before it are dropped.
                List<String> events = null;
                var comet = new DeviceCometDefinition();

                while (true)
                {
                    var line = streamReader.ReadLine();
                    if (line == null)
                        break;

                    // Trimming lets indented markers match and turns whitespace-only lines into
                    // empty ones; stored lines also lose leading and trailing spaces.
                    line = line.Trim();

                    if (line.Length == 0)
                        continue;

                    // Markers must match exactly and are case-sensitive; a repeated marker appends
                    // to the same list rather than starting it over.
                    if (line == "<Add>")
                        events = comet._addEvents;
                    else if (line == "<Live>")
                        events = comet._liveEvents;
                    else if (line == "<Remove>")
                        events = comet._removeEvents;
                    else if (events != null)
                        events.Add(line);
                }

                return comet;
            }
        }

        private List<String> _addEvents = new List<String>();
        private List<String> _liveEvents = new List<String>();
        private List<String> _removeEvents = new List<String>();

        /// <summary>
        /// These return the lists themselves, so callers can change a definition after it is
        /// loaded.
        /// </summary>
        public ICollection<String> AddEvents { get { return _addEvents; } }
        public ICollection<String> LiveEvents { get { return _liveEvents; } }
        public ICollection<String> RemoveEvents { get { return _removeEvents; } }
    }
}
