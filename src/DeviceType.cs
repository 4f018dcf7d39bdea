/*
 * Once constructed, holds a device type's name and description together with its
 * DeviceCometDefinition. The arguments are not checked, so any of them may be null.
 */
using System;

namespace Quatezo.Emulator
{
    public class DeviceType
    {
        public DeviceType(string name, string description, DeviceCometDefinition comet)
        {
            this.Comet = comet;
            this.Description = description;
            this.Name = name;
        }

        public DeviceCometDefinition Comet { get; private set; }
        public String Name { get; private set; }
        public String Description { get; private set; }
    }
}
