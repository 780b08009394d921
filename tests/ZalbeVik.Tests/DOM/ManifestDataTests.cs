/*
 * Checks the device manifest the program ships: each entry of Devices.cfg names a device type
 * whose template and English dictionary must load and match the hashes they carry.
 * ShippedManifestFolder walks up from the test's base directory to find the folder, ReadManifest
 * deserializes the device list, and TemplateAccepted and DictionaryAccepted repeat the acceptance
 * checks. Tests that edit or delete files first copy the whole folder into a per-instance temp
 * directory with CopyShipped, and Dispose removes that directory, so those tests change only the
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxmeDex.DbAccess;
using IxmeDex.Files;
using Newtonsoft.Json;
using Xunit;
using ZalbeVik.Module.Platforms;

namespace ZalbeVik.Tests.DOM
{
    public class ManifestDataTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance; xUnit creates one instance per test, so each test that copies
        /// the manifest gets its own folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "zv-manifest-" + Guid.NewGuid().ToString("N"));

        /// <summary>The manifest folder the program ships (ZalbeVik/Manifest).</summary>
        internal static string ShippedManifestFolder()
        {
            // Tries the base directory and then each parent in turn; the first ancestor holding
            // ZalbeVik/Manifest/Devices.cfg wins, so the search works from any depth of build
            // output below the repository.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "ZalbeVik", "Manifest");
                if (File.Exists(Path.Combine(candidate, "Devices.cfg")))
                    return candidate;
            }
            // Reached only after the loop has checked every ancestor up to the root.
            throw new DirectoryNotFoundException("ZalbeVik/Manifest");
        }

        internal static List<DeviceInfoCfg> ReadManifest(string folder)
        {
            // With PreserveReferencesHandling.Objects the file may use $id and $ref, and objects
            // shared between entries are read back as one instance.
            var serializer = new JsonSerializer { PreserveReferencesHandling = PreserveReferencesHandling.Objects };
            using (var reader = new StreamReader(Path.Combine(folder, "Devices.cfg")))
                return (List<DeviceInfoCfg>)serializer.Deserialize(reader, typeof(List<DeviceInfoCfg>));
        }

        // The check ManifestAction.CreateProject makes before it accepts a template.
        private static bool TemplateAccepted(string folder, DeviceInfoCfg cfg)
        {
            // Loads cfg's template into a fresh database service, hashes the loaded template
            // together with cfg, and compares the result with the hash stored in cfg. An edit to
            // the template file that the hash covers makes this false.
            var db = new TemplDatabaseService();
            JsonStorage.LoadRepository(db, folder, cfg, DiademPlatformInfo.PathDelim);
            return TemplStreamOperation.ComputeHash(db.TemplData, cfg).Equals(cfg.Hash);
        }

        // The check ManifestAction.LocalizationProject makes before it uses a dictionary.
        private static bool DictionaryAccepted(string folder, DeviceInfoCfg cfg)
        {
            // Unlike the template, the dictionary carries its own Hash, so the computed hash is
            // compared with a value read from the same file.
            var lang = JsonStorage.LoadEnglishDictionary(cfg, folder, DiademPlatformInfo.PathDelim);
            return TemplStreamOperation.ComputeLanguageHash(lang).Equals(lang.Hash);
        }

        private string CopyShipped()
        {
            string source = ShippedManifestFolder();
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps the relative layout of the shipped folder, so a file at
                // <device>/1.0/Template.json lands at the same relative path under temp.
                string target = Path.Combine(this.temp, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return this.temp;
        }

        [Fact]
        public void ShippedManifest_EveryTemplateAndDictionaryPassesItsHash()
        {
            string folder = ShippedManifestFolder();
            var devices = ReadManifest(folder);
            // Pins both order and count: ZV-100 appears twice, then ZV-200, so adding or
            // reordering manifest entries means updating this list.
            Assert.Equal(new[] { "ZV-100", "ZV-100", "ZV-200" }, devices.ConvertAll(d => d.DeviceType));
            foreach (var cfg in devices)
            {
                Assert.True(TemplateAccepted(folder, cfg), cfg.DeviceType);
                Assert.True(DictionaryAccepted(folder, cfg), cfg.DeviceType);
                // Each device type folder must also hold an Image.png.
                Assert.True(File.Exists(Path.Combine(folder, cfg.DeviceType, "Image.png")));
            }
        }

        /// <summary>
        /// Each case swaps one exact piece of text; Assert.Contains first proves that text is
        /// present, so a case whose from string no longer exists fails instead of passing with an
        /// unchanged file.
        /// </summary>
        [Theory]
        [InlineData("Template.json", "\"Label\": \"TON\"", "\"Label\": \"TOF\"")]
        [InlineData("Template.json", "\"Max\": 60000.0", "\"Max\": 65000.0")]
        [InlineData("English.json", "\"TargetName\": \"Timer\"", "\"TargetName\": \"Clock\"")]
        public void ChangedTemplateOrDictionary_IsRefused(string file, string from, string to)
        {
            string folder = this.CopyShipped();
            // Entry 0 is the first ZV-100 entry, and the path below hard-codes its 1.0 version
            // folder.
            var cfg = ReadManifest(folder)[0];
            string path = Path.Combine(folder, cfg.DeviceType, "1.0", file);
            string text = File.ReadAllText(path);
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));

            // The file name chooses the check: Template.json goes through the template hash,
            // English.json through the dictionary hash.
            bool accepted = file == "Template.json" ? TemplateAccepted(folder, cfg) : DictionaryAccepted(folder, cfg);

            Assert.False(accepted);
        }

        [Fact]
        public void MissingTemplate_IsReportedAsMissingFile()
        {
            string folder = this.CopyShipped();
            var cfg = ReadManifest(folder)[0];
            File.Delete(Path.Combine(folder, cfg.DeviceType, "1.0", "Template.json"));

            // Loading throws before any hash is computed, so a missing template shows up as
            // StorageFileNotExistsException and not as a false result.
            Assert.Throws<StorageFileNotExistsException>(() => TemplateAccepted(folder, cfg));
        }

        public void Dispose()
        {
            // Guarded because tests that never call CopyShipped leave no folder to delete.
            if (Directory.Exists(this.temp))
                Directory.Delete(this.temp, true);
        }
    }
}
