namespace IxmeDex.DbAccess
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;

    /// <summary>
    /// Base of every template entry: a label (a short identifier), a name and its translation.
    /// </summary>
    public abstract class CommonEntity
    {
        private static readonly Regex LabelRule = new Regex("^[A-Za-z_][A-Za-z0-9_]{0,31}$");

        public string Label { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Translated name, set from the dictionary at load time; never stored.
        /// </summary>
        [JsonIgnore]
        public string LocalName { get; set; }

        /// <summary>
        /// A label is a Latin letter or "_" followed by up to 31 letters, digits or "_".
        /// </summary>
        public static bool IsAllowOnRuleLabel(string label) => label != null && LabelRule.IsMatch(label);
    }

    /// <summary>
    /// Block type of the device.
    /// </summary>
    public class TemplTagType : CommonEntity
    {
        /// <summary>
        /// Type number: 111 is the Task block, 103 a macro block.
        /// </summary>
        public ushort Num { get; set; }

        /// <summary>
        /// Folder of the type in the type tree, parts separated by '|'.
        /// </summary>
        public string Directory { get; set; }

        [JsonIgnore]
        public string LocalDirectory { get; set; }

        public List<TemplConstant> TemplConstants { get; set; } = new List<TemplConstant>();

        public List<TemplCharacter> TemplCharacters { get; set; } = new List<TemplCharacter>();

        public List<TemplParam> TemplParams { get; set; } = new List<TemplParam>();

        public List<TemplInput> TemplInputs { get; set; } = new List<TemplInput>();

        public List<TemplOutput> TemplOutputs { get; set; } = new List<TemplOutput>();
    }

    /// <summary>
    /// Block type made by the user from a macro template; UserType numbers the macro types.
    /// </summary>
    public class TemplMacroTagType : TemplTagType
    {
        public byte UserType { get; set; }
    }

    /// <summary>
    /// A property of a block type: constant, character, parameter, input or output.
    /// </summary>
    public abstract class CustomTemplProperty : CommonEntity
    {
        public ushort Num { get; set; }

        public EntityKinds Kind { get; set; }

        public TemplTagType UnitType { get; set; }

        /// <summary>
        /// The value is set by the device and cannot be edited.
        /// </summary>
        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// Storage type of a constant; the subclasses mark constants with a fixed set of values.
    /// </summary>
    public class TemplConstType
    {
        public ConstantTypes ConstantType { get; set; }
    }

    /// <summary>
    /// A yes/no constant.
    /// </summary>
    public class TemplBoolConst : TemplConstType
    {
        public TemplBoolConst()
        {
            ConstantType = ConstantTypes.Bool;
        }
    }

    /// <summary>
    /// A constant that holds the ValueTypes of the parameters depending on it.
    /// </summary>
    public class TemplValueTypeConst : TemplConstType
    {
        public TemplValueTypeConst()
        {
            ConstantType = ConstantTypes.ValueType;
        }
    }

    public class TemplConstant : CustomTemplProperty
    {
        public TemplConstant()
        {
            Kind = EntityKinds.Constant;
        }

        public TemplConstType ConstantType { get; set; } = new TemplConstType();
    }

    public class TemplCharacter : CustomTemplProperty
    {
        public TemplCharacter()
        {
            Kind = EntityKinds.Character;
        }
    }

    /// <summary>
    /// Value rules of a parameter: its access class (or the constant that selects it) and an
    /// optional range (used when Max is above Min).
    /// </summary>
    public class TemplParamType
    {
        public ValueTypes ValueType { get; set; }

        public TemplConstant TypeConst { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }
    }

    public class TemplParam : CustomTemplProperty
    {
        public TemplParam()
        {
            Kind = EntityKinds.Parameter;
        }

        public TemplParamType ParamType { get; set; } = new TemplParamType();
    }

    public class TemplInput : CustomTemplProperty
    {
        public TemplInput()
        {
            Kind = EntityKinds.Input;
        }

        public TagCommunicationType CommType { get; set; }

        public CommunicationPropType PropType { get; set; }

        /// <summary>
        /// Parameter that gives the value while the input is not linked; a link replaces it.
        /// </summary>
        public TemplParam ExcludedParam { get; set; }
    }

    public class TemplOutput : CustomTemplProperty
    {
        public TemplOutput()
        {
            Kind = EntityKinds.Output;
        }

        public TagCommunicationType CommType { get; set; }

        public CommunicationPropType PropType { get; set; }
    }

    /// <summary>
    /// Default value of a property for a new block.
    /// </summary>
    public class DefaultItem
    {
        public CustomTemplProperty OwnerTempl { get; set; }

        public string Value { get; set; }
    }

    public class ListDefaults : List<DefaultItem>
    {
    }

    /// <summary>
    /// One value a property may take, with its description ("Descrition" as the callers spell it).
    /// </summary>
    public class EnumItem
    {
        public CustomTemplProperty OwnerTempl { get; set; }

        public string Value { get; set; }

        public string Descrition { get; set; }

        [JsonIgnore]
        public string LocalDescrition { get; set; }
    }

    /// <summary>
    /// Orders enum items by their numeric value (text values after numbers, alphabetically).
    /// </summary>
    public class EnumItemComparer : IComparer<EnumItem>
    {
        public int Compare(EnumItem x, EnumItem y)
        {
            bool xn = double.TryParse(x?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double xv);
            bool yn = double.TryParse(y?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double yv);
            if (xn && yn)
                return xv.CompareTo(yv);
            if (xn != yn)
                return xn ? -1 : 1;
            return string.CompareOrdinal(x?.Value, y?.Value);
        }
    }

    /// <summary>
    /// Orders enum items for a list: the "none" item (value 0 or empty) first, the rest by
    /// description.
    /// </summary>
    public class EnumItemDescriptionComparer : IComparer<EnumItem>
    {
        private static bool IsNone(EnumItem item) => string.IsNullOrEmpty(item?.Value) || item.Value == "0";

        public int Compare(EnumItem x, EnumItem y)
        {
            if (IsNone(x) != IsNone(y))
                return IsNone(x) ? -1 : 1;
            int result = string.Compare(x?.Descrition, y?.Descrition, StringComparison.CurrentCulture);
            return result != 0 ? result : new EnumItemComparer().Compare(x, y);
        }
    }

    public class TemplTagTypeNameComparer : IComparer<TemplTagType>
    {
        public int Compare(TemplTagType x, TemplTagType y) => string.Compare(x?.Name, y?.Name, StringComparison.CurrentCulture);
    }

    public class TemplMacroTagUserComparer : IComparer<TemplMacroTagType>
    {
        public int Compare(TemplMacroTagType x, TemplMacroTagType y) => (x?.UserType ?? 0).CompareTo(y?.UserType ?? 0);
    }

    /// <summary>
    /// Kinds of view settings of a template entry.
    /// </summary>
    public enum ViewCtrlKinds : byte
    {
        Enum = 0,
        BitMask = 1,
        FileRef = 2,
        HexConst = 3,
        InstanceMax = 4,
    }

    /// <summary>
    /// One view setting; Val is its argument (e.g. the instance limit).
    /// </summary>
    public class ViewCtrlCmdItem
    {
        public ViewCtrlKinds Kind { get; set; }

        public string Val { get; set; }
    }

    /// <summary>
    /// Largest number of blocks of a type in a chain.
    /// </summary>
    public class ViewInstanceMaxCmdItem : ViewCtrlCmdItem
    {
    }

    /// <summary>
    /// How the editor shows a block type or a property: as a list, a bit mask, a file name, in hex;
    /// for a block type, its instance limit.
    /// </summary>
    public class ViewCtrlItem
    {
        public CommonEntity OwnerTempl { get; set; }

        public List<ViewCtrlCmdItem> Items { get; set; } = new List<ViewCtrlCmdItem>();

        private ViewCtrlCmdItem Find(ViewCtrlKinds kind) => Items?.Find(a => a.Kind == kind);

        public ViewCtrlCmdItem HasEnum() => Find(ViewCtrlKinds.Enum);

        public ViewCtrlCmdItem HasBitMask() => Find(ViewCtrlKinds.BitMask);

        public ViewCtrlCmdItem HasFileRefCmdItem() => Find(ViewCtrlKinds.FileRef);

        public ViewCtrlCmdItem HasHexConstCtrlItem() => Find(ViewCtrlKinds.HexConst);

        public ViewInstanceMaxCmdItem HasInstanceMaxAttribute()
        {
            var item = Find(ViewCtrlKinds.InstanceMax);
            return item == null ? null : item as ViewInstanceMaxCmdItem ?? new ViewInstanceMaxCmdItem { Kind = item.Kind, Val = item.Val };
        }
    }

    /// <summary>
    /// Templates of one device firmware: enum values, block types, defaults and view settings.
    /// </summary>
    public class TemplDataRepository
    {
        public List<EnumItem> Enums { get; set; } = new List<EnumItem>();

        public List<TemplTagType> TemplTagTypes { get; set; } = new List<TemplTagType>();

        public List<DefaultItem> Defaults { get; set; } = new List<DefaultItem>();

        public List<ViewCtrlItem> ViewCtrls { get; set; } = new List<ViewCtrlItem>();
    }

    /// <summary>
    /// Holds the templates while they are loaded from the manifest's folder.
    /// </summary>
    public class TemplDatabaseService
    {
        public TemplDataRepository TemplData { get; set; }
    }

    /// <summary>
    /// One entry of the device manifest: device type, packed firmware version (major &lt;&lt; 16 |
    /// minor) and the hash of its templates.
    /// </summary>
    public class DeviceInfoCfg
    {
        public string DeviceType { get; set; }

        public uint Version { get; set; }

        public string Hash { get; set; }
    }

    public class TemplNameTranslate
    {
        public string SourceName { get; set; }

        public string TargetName { get; set; }
    }

    /// <summary>
    /// Dictionary from the template names to another language, with its own hash.
    /// </summary>
    public class TemplDataLanguage
    {
        public string Hash { get; set; }

        public List<TemplNameTranslate> Names { get; set; } = new List<TemplNameTranslate>();
    }

    /// <summary>
    /// Integrity hashes of the template files: SHA-256 as upper-case hex.
    /// </summary>
    public static class TemplStreamOperation
    {
        /// <summary>
        /// Hash of the templates of one manifest entry: the device type, the version and the
        /// templates written as JSON with object references kept (translations are not part of
        /// it).
        /// </summary>
        public static string ComputeHash(TemplDataRepository templData, DeviceInfoCfg cfg)
        {
            if (templData == null)
                throw new ArgumentNullException(nameof(templData));
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));

            var settings = new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.None,
            };
            string text = $"{cfg.DeviceType}\n{cfg.Version}\n{JsonConvert.SerializeObject(templData, settings)}";
            return Sha256(text);
        }

        /// <summary>
        /// Hash of a dictionary: every source and target name in order.
        /// </summary>
        public static string ComputeLanguageHash(TemplDataLanguage language)
        {
            if (language == null)
                throw new ArgumentNullException(nameof(language));

            var text = new StringBuilder();
            foreach (var item in language.Names)
                text.Append(item.SourceName).Append('\0').Append(item.TargetName).Append('\n');
            return Sha256(text.ToString());
        }

        private static string Sha256(string text)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
