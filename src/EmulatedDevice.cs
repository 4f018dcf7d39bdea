/*
 * Emulates one device of a known type. Each Get...Events call takes the type's shared event lines
 * and returns a fresh copy with this device's name, serial number and the current UTC time filled
 * in.
 */
using System;
using System.Collections.Generic;

namespace Quatezo.Emulator
{
    public class EmulatedDevice
    {
        public EmulatedDevice(String typeName, String name, UInt32 serialNumber)
        {
            // Throws when the type name is unknown, since Find accepts only listed names.
            this.DeviceType = DeviceTypes.Find(typeName);
            this.Name = name;
            this.SerialNumber = serialNumber;
        }

        public IEnumerable<String> GetAddEvents()
        {
            return Fill(DeviceType.Comet.AddEvents);
        }

        public IEnumerable<String> GetLiveEvents()
        {
            return Fill(DeviceType.Comet.LiveEvents);
        }

        public IEnumerable<String> GetRemoveEvents()
        {
            return Fill(DeviceType.Comet.RemoveEvents);
        }

        // Puts this device's own name, serial number and the current time into the lines of its type.
        private List<String> Fill(IEnumerable<String> lines)
        {
            // Taken once per call, so every line of one batch carries the same timestamp, in
            // round-trip ISO 8601 form.
            var time = DateTime.UtcNow.ToString("o");
            var result = new List<String>();
            foreach (var line in lines)
                result.Add(line.Replace("%NAME%", Name).Replace("%SERIAL%", SerialNumber.ToString()).Replace("%TIME%", time));
            return result;
        }

        public DeviceType DeviceType { get; private set; }
        public String Name { get; private set; }
        public UInt32 SerialNumber { get; private set; }
    }
}
