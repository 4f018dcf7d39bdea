/*
 * Builds every emulated device type once, when the class is first used, by parsing each type's
 * embedded definition bytes. Find looks a type up by its exact name, trying the controller before
 * the modules.
 */
using Quatezo.Emulator.Properties;
using System;
using System.IO;
using System.Linq;

namespace Quatezo.Emulator
{
    /// <summary>
    /// The types of device that can be emulated, each with the COMET definition from its resource.
    /// </summary>
    public static class DeviceTypes
    {
        public static readonly DeviceType Cx23r = Load("CX23-R", "Data acquisition system", Resources.cx23r);

        public static readonly DeviceType[] Modules = new[]
        {
            Load("MX1601", "16-channel voltage and current amplifier", Resources.mx1601),
            Load("MX1609", "16-channel thermocouple amplifier", Resources.mx1609),
            Load("MX1615", "16-channel bridge amplifier", Resources.mx1615),
            Load("MX411", "4-channel high-speed universal amplifier", Resources.mx411),
            Load("MX471", "4-port CAN module", Resources.mx471),
            Load("MX840", "8-channel universal amplifier", Resources.mx840),
            Load("MX878", "8-channel analog output module", Resources.mx878),
        };

        public static DeviceType Find(String name)
        {
            if (name == Cx23r.Name)
                return Cx23r;
            // First throws InvalidOperationException when no module has the name, so an unknown
            // type name fails here.
            return Modules.First(type => type.Name == name);
        }

        private static DeviceType Load(String name, String description, byte[] definition)
        {
            // The stream is disposed as soon as Load returns, so the definition must be read in
            // full by then.
            using (var stream = new MemoryStream(definition))
                return new DeviceType(name, description, DeviceCometDefinition.Load(stream));
        }
    }
}
