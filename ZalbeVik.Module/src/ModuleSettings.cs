using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace ZalbeVik.Module
{
    /// <summary>
    /// The module's part of the application settings (IxmeDex.cfg keeps it with its type name).
    /// </summary>
    [DataContract]
    public class ModuleSettings
    {
        /// <summary>The grid steps offered for a new project (as the page properties dialog offers them).</summary>
        public static IEnumerable<int> GridSteps { get; } = new[] { 4, 6, 8, 10, 12, 14, 16, 18, 20 };

        /// <summary>
        /// The device manifest shipped beside the program. (Named here, not through Module's
        /// statics, whose first use builds the module's views.)
        /// </summary>
        public static string DefaultManifestFile => Path.Combine(AppContext.BaseDirectory, "Manifest", "Devices.cfg");

        /// <summary>The user's documents folder, or the home folder where there is none.</summary>
        private static string DefaultFolder()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public ModuleSettings()
        {
        }

        public ModuleSettings(string created)
        {
            Created = created;
        }

        [DataMember]
        public string Created { get; set; } = string.Empty;

        [DataMember]
        public string ManifestFile { get; set; } = DefaultManifestFile;

        [DataMember]
        public List<string> OpenLastFiles { get; set; } = new List<string>();

        [DataMember]
        public string OpenPath { get; set; } = string.Empty;

        [DataMember]
        public string NewPath { get; set; } = DefaultFolder();

        [DataMember]
        public int NewWidth { get; set; } = 1600;

        [DataMember]
        public int NewHeight { get; set; } = 1200;

        [DataMember]
        public int NewGridStepsIndex { get; set; } = 3;

        [DataMember]
        public string SaveAsPath { get; set; } = string.Empty;

        [DataMember]
        public string SavePageImagePath { get; set; } = string.Empty;

        [DataMember]
        public List<string> OpenLastIPAddreses { get; set; } = new List<string>();

        [DataMember]
        public ushort OpenLastTCPPort { get; set; }
    }
}
