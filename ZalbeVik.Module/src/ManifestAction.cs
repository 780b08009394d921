/*
 * Reads a JSON manifest of device types and firmware versions, and uses it to list devices and
 * versions, build a new project's database from the matching template repository, localize
 * template names and locate device images. The constructor parses the manifest once into
 * lst_devices; the queries and CreateProject search that list, and file lookups resolve relative
 * to the manifest's directory. Firmware versions are held as a uint with the major number in the
 * high 16 bits and the minor number in the low 16, converted to and from text by ParseVersion and
 * ConvertVersion. Template and dictionary data are checked against stored hashes before use, and a
 * mismatch throws.
 */
namespace ZalbeVik.Module
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using IxmeDex.DbAccess;
    using IxmeDex.Files;
    using ZalbeVik.Module.Culture;
    using ZalbeVik.Module.Platforms;
    using Newtonsoft.Json;

    /// <summary>
    /// 管理包动作
    /// </summary>
    public class ManifestAction
    {
        /// <summary>
        /// Each device's image has this name inside a folder named after its device type.
        /// </summary>
        private const string DevicePicFileName = "Image.png";

        /// <summary>
        /// 管理包着整理
        /// </summary>
        private readonly string filename;

        /// <summary>
        /// 设备列表
        /// </summary>
        private readonly List<DeviceInfoCfg> lst_devices;

        /// <summary>
        /// 构造管理包动作
        /// </summary>
        /// <param name="filename">管理包信息文件名称</param>
        public ManifestAction(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }

            // A missing manifest is reported with a localized message before any parsing is tried.
            if (!File.Exists(filename))
            {
                throw new Exception(Strings.ManifestErrorNotFind);
            }

            this.filename = filename;
            // The manifest is read only here, so later changes to the file are not seen by this
            // instance.
            this.lst_devices = this.LoadManifest();
        }

        /// <summary>
        /// 查询设备
        /// </summary>
        /// <returns>返回设备列表</returns>
        public List<string> QueryDevices()
        {
            // A device type listed with several firmware versions appears once, and the result is
            // sorted as strings.
            var lst = (from dev_item in this.lst_devices
                       select dev_item.DeviceType).Distinct().ToList();
            lst.Sort();
            return lst;
        }

        /// <summary>
        /// 查找指定设备的固件版本
        /// </summary>
        /// <param name="strDevice">指定设备</param>
        /// <returns>返回固件版本列表</returns>
        public List<string> QueryDeviceVersions(string strDevice)
        {
            // Device type matching is exact, so an unknown device gives an empty list; versions
            // are sorted as numbers, so 1.10 (0x0001000A) comes after 1.9 (0x00010009), where a
            // string sort would put it first.
            var lst = (from dev_item in this.lst_devices
                       where dev_item.DeviceType.Equals(strDevice)
                       select dev_item.Version).ToList();

            // 升序排列
            lst.Sort((uint a, uint b) => a.CompareTo(b));

            // 返回字符串
            return (from item in lst
                    select ConvertVersion(item)).ToList();
        }

        /// <summary>
        /// 解析固件版本
        /// </summary>
        /// <param name="StringVersion">字符串表示固件版本</param>
        /// <returns>32字节的固件版本表示</returns>
        public static uint ParseVersion(string StringVersion)
        {
            string[] array = StringVersion.Split('.');

            // Exactly one dot is required, so "1.2.3" or "12" throws, and each part must fit in a
            // UInt16 or Convert throws.
            if (array.Length != 2)
            {
                throw new Exception(Strings.MessageNotCorrectVersionFormat);
            }

            // Example: "1.2" gives (1 << 16) | 2 = 65538, that is 0x00010002.
            return (uint)(Convert.ToUInt16(array[0]) << 16) | Convert.ToUInt16(array[1]);
        }

        /// <summary>
        /// 转换固件版本为可读取字符串
        /// </summary>
        /// <param name="Version">32位无符号整型版本号</param>
        /// <returns>字符串格式表示</returns>
        public static string ConvertVersion(uint Version)
        {
            // Inverse of ParseVersion: 65538 yields the parts 1 and 2, which the localized format
            // string lays out.
            return string.Format(Strings.FirmwareVersionNumber, (Version & 0xFFFF0000) >> 16, Version & 0xFFFF);
        }

        /// <summary>
        /// 加载管理文件
        /// </summary>
        /// <returns>返回设备</returns>
        private List<DeviceInfoCfg> LoadManifest()
        {
            JsonSerializer serializer = new JsonSerializer();
            using (StreamReader sr = new StreamReader(this.filename))
            {
                using (JsonReader reader = new JsonTextReader(sr))
                {
                    // With Objects mode, $id and $ref metadata in the manifest map repeated
                    // references to one shared instance.
                    serializer.PreserveReferencesHandling = PreserveReferencesHandling.Objects;
                    return (List<DeviceInfoCfg>)serializer.Deserialize(sr, typeof(List<DeviceInfoCfg>));
                }
            }
        }

        /// <summary>
        /// 加载模板仓库
        /// </summary>
        /// <param name="databaseService">模板仓库</param>
        /// <param name="DevCfg">设备配置</param>
        private void LoadRepository(TemplDatabaseService databaseService, DeviceInfoCfg DevCfg)
        {
            // Template files are looked up next to the manifest, using the platform path delimiter
            // passed in.
            string directory = Path.GetDirectoryName(this.filename);
            JsonStorage.LoadRepository(databaseService, directory, DevCfg, DiademPlatformInfo.PathDelim);
        }

        /// <summary>
        /// 加载英文字典
        /// </summary>
        /// <param name="DevCfg">设备配置</param>
        /// <returns>英文字典</returns>
        private TemplDataLanguage LoadEnglishDictionary(DeviceInfoCfg DevCfg)
        {
            string directory = Path.GetDirectoryName(this.filename);
            return JsonStorage.LoadEnglishDictionary(DevCfg, directory, DiademPlatformInfo.PathDelim);
        }

        /// <summary>
        /// 翻译语言名称
        /// </summary>
        /// <param name="Name">名称</param>
        /// <param name="dataLanguage">本地化翻译字典</param>
        /// <returns>翻译名称</returns>
        private string TranslateLangName(string Name, TemplDataLanguage dataLanguage)
        {
            // The first exact, case-sensitive match on SourceName wins.
            TemplNameTranslate local = dataLanguage.Names.Find(a => a.SourceName.Equals(Name));
            if (local != null)
            {
                return local.TargetName;
            }

            // An untranslated name yields an empty string, which overwrites whatever local name
            // the item had.
            return string.Empty;
        }

        /// <summary>
        /// 翻译模板名称
        /// </summary>
        /// <param name="dataRepository">模板仓库</param>
        /// <param name="dataLanguage">本地化翻译字典</param>
        private void TranslateLangNames(TemplDataRepository dataRepository, TemplDataLanguage dataLanguage)
        {
            /* 翻译枚举名称 */
            foreach (var item in dataRepository.Enums)
            {
                item.LocalDescrition = this.TranslateLangName(item.Descrition, dataLanguage);
            }

            /* 翻译模板一级名称 */
            foreach (var item in dataRepository.TemplTagTypes)
            {
                // Each tag type's name and directory are translated first, then the names of its
                // characters, constants, inputs, outputs and parameters.
                item.LocalName = this.TranslateLangName(item.Name, dataLanguage);
                item.LocalDirectory = this.TranslateLangName(item.Directory, dataLanguage);

                /* 翻译模板二级名称 */
                foreach (var item1 in item.TemplCharacters)
                {
                    item1.LocalName = this.TranslateLangName(item1.Name, dataLanguage);
                }

                foreach (var item1 in item.TemplConstants)
                {
                    item1.LocalName = this.TranslateLangName(item1.Name, dataLanguage);
                }

                foreach (var item1 in item.TemplInputs)
                {
                    item1.LocalName = this.TranslateLangName(item1.Name, dataLanguage);
                }

                foreach (var item1 in item.TemplOutputs)
                {
                    item1.LocalName = this.TranslateLangName(item1.Name, dataLanguage);
                }

                foreach (var item1 in item.TemplParams)
                {
                    item1.LocalName = this.TranslateLangName(item1.Name, dataLanguage);
                }
            }
        }

        /// <summary>
        /// 重新本地化工程文件
        /// </summary>
        /// <param name="dataRepository">数据仓库</param>
        public void LocalizationProject(DataRepository dataRepository)
        {
            /* 如果不是英文环境不进行翻译替换 */
            if (!Thread.CurrentThread.CurrentUICulture.Name.Equals("en-US"))
            {
                // Any UI culture other than exactly en-US, including other English cultures,
                // leaves the project untranslated.
                return;
            }

            /* 加载英文字典 */
            var dataLanguage = this.LoadEnglishDictionary(dataRepository.DeviceInfo);
            // A dictionary whose computed hash differs from its stored Hash is rejected before any
            // name is changed.
            if (!TemplStreamOperation.ComputeLanguageHash(dataLanguage).Equals(dataLanguage.Hash))
            {
                throw new Exception(Strings.FileLangHashCorrupt);
            }

            /* 翻译名称 */
            this.TranslateLangNames(dataRepository.Template, dataLanguage);
        }

        /// <summary>
        /// 创建新工程
        /// </summary>
        /// <param name="strDevice">设备型号名称</param>
        /// <param name="uiVersion">固件版本</param>
        /// <returns>返回数据库服务</returns>
        public DatabaseService CreateProject(string strDevice, uint uiVersion)
        {
            // 查找设备
            DeviceInfoCfg DevCfg = this.lst_devices.Find(a => (a.DeviceType == strDevice) && (a.Version == uiVersion));
            // Device type and numeric version must both match; the error message shows the version
            // as text through ConvertVersion.
            if (DevCfg == null)
            {
                throw new Exception(string.Format(Strings.MessageErrorDeviceVersionNotFind, strDevice, ConvertVersion(uiVersion)));
            }

            // 模板仓库载入
            TemplDatabaseService databaseService = new TemplDatabaseService();
            this.LoadRepository(databaseService, DevCfg);
            // The loaded templates are hashed together with the device configuration and compared
            // with the manifest's Hash; only a matching repository is passed to the new
            // DatabaseService.
            if (!TemplStreamOperation.ComputeHash(databaseService.TemplData, DevCfg).Equals(DevCfg.Hash))
            {
                throw new Exception(Strings.FileHashCorrupt);
            }

            return new DatabaseService(DevCfg, databaseService.TemplData);
        }

        /// <summary>
        /// 获取设备图片问文件名称
        /// </summary>
        /// <param name="deviceType">设备型号</param>
        /// <returns>图片文件名称</returns>
        public string GetDeviceImageFileName(string deviceType)
        {
            string directory = Path.GetDirectoryName(this.filename);
            // Example: with the manifest in folder D and device type X, the result joins D, X and
            // Image.png with the platform delimiter; whether the file exists is not checked.
            return $"{directory}{DiademPlatformInfo.PathDelim}{deviceType}{DiademPlatformInfo.PathDelim}{DevicePicFileName}";
        }
    }
}
