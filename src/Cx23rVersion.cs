/*
 * Holds the version fields that EmulatedSystem fills with fixed values and exposes through its
 * Version property. Every property is freely settable, and nothing here checks one field against
 * another or derives one from another.
 */
using System;

namespace Quatezo.Emulator
{
    public class Cx23rVersion
    {
        public int Build { get; set; }
        public string BuildDescription { get; set; }
        public string Extra { get; set; }
        public string FpgaVersion { get; set; }
        /// <summary>
        /// FullVersion, ShortVersion and Version are separate properties, each set on its own.
        /// </summary>
        public string FullVersion { get; set; }
        public int Major { get; set; }
        public int Minor { get; set; }
        public string PowerMicroVersion { get; set; }
        public int Revision { get; set; }
        public string SetupVersion { get; set; }
        public string ShortVersion { get; set; }
        public string SourceHash { get; set; }
        public string Version { get; set; }
    }
}
