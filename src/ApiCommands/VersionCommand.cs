/*
 * Builds the version report sent to clients. Most fields come from system.Version, while dirty,
 * dirty_files, build_product, device and both is_expected flags are fixed values. The report
 * therefore always describes a clean build whose power micro and FPGA versions are the expected
 * ones.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatezo.Emulator.ApiCommands {
  public class VersionCommand : JsonCommand {
    public VersionCommand(EmulatedSystem system, ArmadaDatabase database) : base(system, database) {
    }

    /// <summary>
    /// Static and taking the system as a parameter, so the report can be built without a command
    /// instance. power_micro_version repeats one value as both running and expected, and Extra is
    /// emitted as its string form.
    /// </summary>
    public static JObject GetVersion(EmulatedSystem system) {
      return new JObject(
                         new JProperty("major", system.Version.Major),
                         new JProperty("build_desription", system.Version.BuildDescription),
                         new JProperty("full_version", system.Version.FullVersion),
                         new JProperty("dirty_files", new JObject()),
                         new JProperty("dirty", false),
                         new JProperty("minor", system.Version.Minor),
                         new JProperty("build_product", "edaq-web"),
                         new JProperty("power_micro_version",
                                       new JObject(
                                                   new JProperty("running", system.Version.PowerMicroVersion),
                                                   new JProperty("expected", system.Version.PowerMicroVersion),
                                                   new JProperty("is_expected", true)
                                                   )),
                         new JProperty("build", system.Version.Build),
                         new JProperty("short_version", system.Version.ShortVersion),
                         new JProperty("extra", system.Version.Extra.ToString()),
                         new JProperty("device", "cx23r"),
                         new JProperty("fpga_version",
                                       new JObject(
                                                   new JProperty("running", system.Version.FpgaVersion),
                                                   new JProperty("is_expected", true)
                                                   )),
                         new JProperty("rev", system.Version.Revision),
                         new JProperty("source_hash", system.Version.SourceHash),
                         new JProperty("version", system.Version.Version),
                         new JProperty("setup_version", system.Version.SetupVersion)
                         );
    }

    /// <summary>
    /// The request is not inspected, and each call builds a fresh report from this command's
    /// System.
    /// </summary>
    protected override JToken GetResponseJson(HttpServerRequest request) {
      return GetVersion(System);
    }
  }
}
