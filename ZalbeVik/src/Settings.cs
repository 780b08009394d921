/*
 * Keeps the main window's position, size, state and panel sizes, a creation timestamp and a list
 * of module settings objects in a single static instance stored as JSON. Load must run before
 * Instance or Save are used, because it records the file path and fills the instance. It reads the
 * file, passes each stored module object to Module.TrySetSettings, and falls back to defaults
 * sized from the given screen when the file is absent or cannot be parsed. Save writes the
 * instance back to the path Load recorded.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;
using Avalonia.Platform;
using Newtonsoft.Json;
using ZalbeVik.Module;

namespace ZalbeVik
{
    /// <summary>
    /// Настройки окна
    /// </summary>
    [DataContract]
    public class Settings
    {
        #region Public

        public const string CONFIG_NAME = "IxmeDex.cfg";

        /// <summary>
        /// Текущие настройки приложения.
        /// Гарантированно не равен null после выполнения процедуры Settings.Load
        /// </summary>
        public static Settings Instance { get { return settings; } }

        /// <summary>
        /// Возвращает имя файла настроек
        /// </summary>
        public static string ConfigFile
        {
            get
            {
                // A null base directory becomes an empty string, so Path.Combine returns the bare
                // file name, which then resolves against the current directory.
                return Path.Combine((AppDomain.CurrentDomain.BaseDirectory == null) ? string.Empty : AppDomain.CurrentDomain.BaseDirectory, CONFIG_NAME);
            }
        }

        /// <summary>
        /// Координата Y главного окна приложения
        /// </summary>
        [DataMember]
        public int Top { get; set; }

        /// <summary>
        /// Координата X главного окна приложения
        /// </summary>
        [DataMember]
        public int Left { get; set; }

        /// <summary>
        /// Ширина главного окна приложения
        /// </summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>
        /// Высота главного окна приложения
        /// </summary>
        [DataMember]
        public int Height { get; set; }

        /// <summary>
        /// Ширина областей до и после основной области документа
        /// </summary>
        [DataMember]
        public int LeftPanelWidth { get; set; }
        /// <summary>
        /// Высота области перед основной областью документа
        /// </summary>
        [DataMember]
        public int RightPanelWidth { get; set; }
        /// <summary>
        /// Высота области после основной области документа
        /// </summary>
        [DataMember]
        public int BottomPanelHeight { get; set; }

        /// <summary>
        /// Состояние
        /// </summary>
        [DataMember]
        public WindowState State { get; set; }

        /// <summary>
        /// Время создания файла настроек
        /// </summary>
        [DataMember]
        public string Created { get; set; } = string.Empty;

        /// <summary>
        /// Настройки открытых модулей
        /// </summary>
        [DataMember]
        private List<object>? Modules { get; set; }

        /// <summary>
        /// The JSON deserializer uses this constructor, so Modules stays null and the numbers stay
        /// zero unless the file supplies them.
        /// </summary>
        public Settings()
        {
        }

        public Settings(Screen screen, string created)
        {
            Created = created;

            // Настройки модулей
            Modules = new List<object>();

            // Настройки главного окна
            Top = 50;
            Left = 100;
            // The window is placed at (100, 50) and sized to leave equal margins. On a 1920×1080
            // screen it is 1720×980, leaving 100 pixels on the right and 50 at the bottom.
            Width = screen.Bounds.Width - 200;
            Height = screen.Bounds.Height - 100;
            State = WindowState.Normal;
            LeftPanelWidth = 250;
            RightPanelWidth = 200;
            BottomPanelHeight = 100;
        }

        /// <summary>
        /// Загрузка настроек из файла. Метод должен вызываться либо при старте приложения либо при открытии настроек для изменений.
        /// </summary>
        /// <param name="filename">имя файла настроек</param>
        public static void Load(Screen screen, string filename)
        {
            Settings.filename = filename;

            // Проверка файла настроек, если ошибка, то настройки будут взяты по умолчанию.
            if (File.Exists(filename))
            {
                try
                {
                    // TypeNameHandling.Auto reads embedded type names, so the items in Modules
                    // come back as their stored types instead of plain JSON objects. Only
                    // JsonException is caught, so errors reading the file still propagate.
                    settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(filename), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
                }
                catch (JsonException)
                {
                    settings = null;
                }

                // The null check also covers a file that parses to null.
                if (settings?.Modules != null)
                {
                    foreach (var item in settings.Modules)
                    {
                        Module.Module.TrySetSettings(item);
                    }
                }
            }

            // Если ошибка или файл не найден, то настройки будут взяты по умолчанию.
            if (settings == null)
            {
                // The default timestamp is the current local time, formatted with the current
                // culture.
                settings = new Settings(screen, DateTime.Now.ToString());
                // Modules was just set to a new list by the constructor, so this adds one default
                // module settings object.
                settings.Modules?.Add(Module.Module.CreateDefaultSettings());
            }

            // MainScreen has no DataMember, so it is never saved and is set again on every Load.
            settings.MainScreen = screen;
        }

        /// <summary>
        /// Сохранение настроек в файл. Метод вызывается при выходе из приложения или при закрытии окна изменения настроек.
        /// </summary>
        public static void Save()
        {
            // Save uses the same type-name handling as Load so that Load can restore the module
            // objects' types.
            var text = JsonConvert.SerializeObject(settings, Formatting.Indented,
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

            // Writes to the path passed to the last Load, which need not be ConfigFile.
            File.WriteAllText(filename, text);
        }

        /// <summary>
        /// Главный экран
        /// </summary>
        public Screen? MainScreen { get; set; }
        #endregion Public

        #region Private

        private static Settings? settings;
        private static string filename = string.Empty;

        #endregion Private
    }
}
