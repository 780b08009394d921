namespace IxmeDex.Files
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using IxmeDex.Core;
    using IxmeDex.DbAccess;
    using IxmeDex.DOM;

    /// <summary>
    /// A document kept as a JSON file. From Open (or CreateNew) to Close the storage holds its file
    /// open with no sharing, so no other program or storage can write it; Save writes through that
    /// handle. A storage that does not hold the lock refuses to save
    /// (StorageFileNotLockedExeption).
    /// </summary>
    public sealed class JsonStorage : IStorage, IDisposable
    {
        /// <summary>Format of the files this storage writes.</summary>
        private const int FormatVersion = 1;

        /// <summary>Template file in a device version's folder.</summary>
        public const string TemplateFileName = "Template.json";

        /// <summary>English dictionary file in a device version's folder.</summary>
        public const string EnglishDictionaryFileName = "English.json";

        private static readonly Encoding FileEncoding = new UTF8Encoding(false);

        // The storages of this process that hold their file, by full path. A second storage on
        // the same file reads it through the holder and gets no lock of its own.
        private static readonly Dictionary<string, JsonStorage> lockedFiles = new Dictionary<string, JsonStorage>(
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        private readonly string fullPath;
        private readonly IStoragePresentation presentation;
        private FileStream stream;

        /// <summary>
        /// What a storage file holds: its kind, the format and the document.
        /// </summary>
        private sealed class StorageContent
        {
            public ProjectFilesType FileType;
            public int Format;
            public Document Document;
        }

        private JsonStorage(string fileName, IStoragePresentation presentation)
        {
            this.FileName = fileName;
            this.fullPath = Path.GetFullPath(fileName);
            this.presentation = presentation;
        }

        public string FileName { get; }

        public string Title => Path.GetFileName(this.FileName);

        /// <summary>True while the storage holds the lock on its file.</summary>
        public bool IsLocked
        {
            get
            {
                lock (lockedFiles)
                {
                    return this.stream != null && lockedFiles.TryGetValue(this.fullPath, out var holder) && holder == this;
                }
            }
        }

        /// <summary>
        /// Creates (or empties) the file and holds it. A storage of this process that held the same
        /// path loses its lock. The dialog service is not used: the storage shows no messages.
        /// A null presentation writes a project file.
        /// </summary>
        public static JsonStorage CreateNew(string fileName, IDialogService dialogService, IStoragePresentation presentation)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            var storage = new JsonStorage(fileName, presentation ?? TypeStoragePresentation.GetStoragePresentation(TypeStoragePresentation.DIADEM_EXTENSION));
            lock (lockedFiles)
            {
                if (lockedFiles.TryGetValue(storage.fullPath, out var holder))
                {
                    holder.ReleaseLock();
                }

                storage.TakeLock(FileMode.Create);
            }

            return storage;
        }

        /// <summary>
        /// A storage for an existing file; the file is taken by Open.
        /// </summary>
        public static JsonStorage CreateExisting(string fileName, IDialogService dialogService, IStoragePresentation presentation)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            if (presentation == null)
            {
                throw new ArgumentNullException(nameof(presentation));
            }

            if (!File.Exists(fileName))
            {
                throw new StorageFileNotExistsException(fileName);
            }

            return new JsonStorage(fileName, presentation);
        }

        /// <summary>
        /// Takes the file (unless another storage of this process holds it: then it is read through
        /// that one and this storage stays unlocked) and reads the document. Returns null, holding
        /// nothing, when the file is not of the kind of the presentation (a macro-template file is
        /// never opened as a project).
        /// </summary>
        public Document Open()
        {
            if (!File.Exists(this.fullPath))
            {
                throw new StorageFileNotExistsException(this.FileName);
            }

            bool tookLock = false;
            try
            {
                StorageContent content;
                lock (lockedFiles)
                {
                    FileStream source = this.stream;
                    if (source == null)
                    {
                        if (lockedFiles.TryGetValue(this.fullPath, out var holder))
                        {
                            source = holder.stream;
                        }
                        else
                        {
                            this.TakeLock(FileMode.Open);
                            tookLock = true;
                            source = this.stream;
                        }
                    }

                    source.Position = 0;
                    using (var reader = new StreamReader(source, FileEncoding, true, 4096, true))
                    {
                        content = StorageSerializer.Deserialize<StorageContent>(reader);
                    }
                }

                if (content == null || content.Document == null || content.FileType != this.presentation.FileType)
                {
                    if (tookLock)
                    {
                        this.ReleaseLock();
                    }

                    return null;
                }

                content.Document.FullName = this.FileName;
                content.Document.RestoreOnLoad();
                return content.Document;
            }
            catch
            {
                if (tookLock)
                {
                    this.ReleaseLock();
                }

                throw;
            }
        }

        /// <summary>
        /// Writes the document to the held file.
        /// </summary>
        public void Save(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            lock (lockedFiles)
            {
                if (!this.IsLocked)
                {
                    throw new StorageFileNotLockedExeption(this.FileName);
                }

                if (!File.Exists(this.fullPath))
                {
                    // The file was removed under the handle: what is written would be lost.
                    this.ReleaseLock();
                    throw new StorageFileNotLockedExeption(this.FileName);
                }

                var buffer = new MemoryStream();
                this.Write(buffer, document, this.presentation.FileType);
                this.stream.Position = 0;
                this.stream.SetLength(0);
                buffer.Position = 0;
                buffer.CopyTo(this.stream);
                this.stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes the document to a file: the held file when the name is this storage's own,
        /// otherwise a file written once and not held. The document itself is not changed.
        /// </summary>
        public void SaveAs(Document document, string fileName)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            string target = Path.GetFullPath(fileName);
            if (lockedFiles.Comparer.Equals(target, this.fullPath) && this.IsLocked)
            {
                this.Save(document);
                return;
            }

            var type = (TypeStoragePresentation.GetStoragePresentation(fileName) ?? this.presentation).FileType;
            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                this.Write(file, document, type);
            }
        }

        /// <summary>
        /// Releases the file. The storage can take it again with Open.
        /// </summary>
        public void Close()
        {
            this.ReleaseLock();
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Loads the templates of a device version into the database service: the file
        /// &lt;directory&gt;/&lt;device type&gt;/&lt;major.minor&gt;/Template.json.
        /// </summary>
        public static void LoadRepository(TemplDatabaseService databaseService, string directory, DeviceInfoCfg deviceInfo, char pathDelim)
        {
            if (databaseService == null)
            {
                throw new ArgumentNullException(nameof(databaseService));
            }

            string file = DeviceFolder(directory, deviceInfo, pathDelim) + pathDelim + TemplateFileName;
            databaseService.TemplData = ReadFile<TemplDataRepository>(file);
        }

        /// <summary>
        /// Loads the English dictionary of a device version: the file
        /// &lt;directory&gt;/&lt;device type&gt;/&lt;major.minor&gt;/English.json.
        /// </summary>
        public static TemplDataLanguage LoadEnglishDictionary(DeviceInfoCfg deviceInfo, string directory, char pathDelim)
        {
            string file = DeviceFolder(directory, deviceInfo, pathDelim) + pathDelim + EnglishDictionaryFileName;
            return ReadFile<TemplDataLanguage>(file);
        }

        /// <summary>
        /// Writes templates or a dictionary in the form LoadRepository and LoadEnglishDictionary read.
        /// </summary>
        internal static void WriteFile(string fileName, object value)
        {
            using (var writer = new StreamWriter(fileName, false, FileEncoding))
            {
                StorageSerializer.Serialize(writer, value);
            }
        }

        /// <summary>
        /// The folder of a device version under the manifest's folder.
        /// </summary>
        private static string DeviceFolder(string directory, DeviceInfoCfg deviceInfo, char pathDelim)
        {
            if (deviceInfo == null)
            {
                throw new ArgumentNullException(nameof(deviceInfo));
            }

            return $"{directory}{pathDelim}{deviceInfo.DeviceType}{pathDelim}{deviceInfo.Version >> 16}.{deviceInfo.Version & 0xFFFF}";
        }

        private static T ReadFile<T>(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new StorageFileNotExistsException(fileName);
            }

            using (var reader = new StreamReader(fileName, FileEncoding, true))
            {
                return StorageSerializer.Deserialize<T>(reader);
            }
        }

        private void Write(Stream target, Document document, ProjectFilesType type)
        {
            var content = new StorageContent { FileType = type, Format = FormatVersion, Document = document };
            using (var writer = new StreamWriter(target, FileEncoding, 4096, true))
            {
                StorageSerializer.Serialize(writer, content);
            }
        }

        // Callers hold lockedFiles.
        private void TakeLock(FileMode mode)
        {
            this.stream = new FileStream(this.fullPath, mode, FileAccess.ReadWrite, FileShare.None);
            lockedFiles[this.fullPath] = this;
        }

        private void ReleaseLock()
        {
            lock (lockedFiles)
            {
                if (this.stream == null)
                {
                    return;
                }

                if (lockedFiles.TryGetValue(this.fullPath, out var holder) && holder == this)
                {
                    lockedFiles.Remove(this.fullPath);
                }

                this.stream.Dispose();
                this.stream = null;
            }
        }
    }
}
