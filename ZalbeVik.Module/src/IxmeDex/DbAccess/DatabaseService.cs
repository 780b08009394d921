namespace IxmeDex.DbAccess
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using IxmeDex.Core;
    using ZalbeVik.Module.Culture;

    /// <summary>
    /// Texts of the refusals and errors of the data rules.
    /// </summary>
    internal static class DbMessages
    {
        public static string NotInteger => Strings.NotInteger;
        public static string NotNumber => Strings.NotNumber;
        public static string ValueOutOfRange => Strings.ValueOutOfRange;
        public static string TypeNotInTemplate => Strings.TypeNotInTemplate;
        public static string MainChainOnly => Strings.MainChainOnly;
        public static string MacroInItself => Strings.MacroInItself;
        public static string MacroCycle => Strings.MacroCycle;
        public static string InstanceLimit => Strings.InstanceLimit;
        public static string SystemExists => Strings.SystemExists;
        public static string NoFreeId => Strings.NoFreeId;
        public static string NoFreeMacroId => Strings.NoFreeMacroId;
        public static string NotInEnum => Strings.NotInEnum;
        public static string NoSuchTask => Strings.NoSuchTask;
        public static string TaskNumberUsed => Strings.TaskNumberUsed;
        public static string WrongPropertyKind => Strings.WrongPropertyKind;
        public static string LinksDeleted => Strings.LinksDeleted;
        public static string TaskInUse => Strings.TaskInUse;
        public static string AssociationUnknown => Strings.AssociationUnknown;
        public const string MacroLabel = "Macro{0}";
        public const string MacroName = "Macro template {0}";
        public const string MacroTaskConst = "Task";
        public const string MacroTaskConstName = "Task number";
        public const string MacroInput = "IN{0}";
        public const string MacroOutput = "OUT{0}";
    }

    /// <summary>
    /// Rules and services over the data of one project: what a chain may hold, which jacks may be
    /// linked, how values are checked and converted, identifiers and macro templates.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Number of inputs and of outputs a new macro type gets.
        /// </summary>
        public const int MacroPointCount = 8;

        private const string SystemLabel = "SYSTEM";

        public DatabaseService(DataRepository data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// New project data for a device: its templates and an empty main chain.
        /// </summary>
        public DatabaseService(DeviceInfoCfg deviceInfo, TemplDataRepository template)
            : this(new DataRepository { DeviceInfo = deviceInfo, Template = template, MainChain = CreateLogicChain() })
        {
        }

        public DataRepository Data { get; }

        #region chains
        public static LogicChain CreateLogicChain() => new LogicChain();

        public static void ClearLogicChain(LogicChain chain)
        {
            chain.Associations.Clear();
            chain.Parameters.Clear();
            chain.Characters.Clear();
            chain.Constants.Clear();
            chain.Tags.Clear();
        }
        #endregion

        #region tag rules
        private static bool IsTask(TemplTagType type) => type != null && type.Num == (ushort)TagType.TaskTag;

        private static bool IsMacro(TemplTagType type) => type != null && type.Num == (ushort)TagType.MacroTag;

        private static bool IsSystem(TemplTagType type) => type != null && string.Equals(type.Label, SystemLabel, StringComparison.OrdinalIgnoreCase);

        public bool HasTaskTag(LogicChain chain) => chain.Tags.Any(a => IsTask(a.UnitType));

        public bool HasSystemTag(LogicChain chain) => chain.Tags.Any(a => IsSystem(a.UnitType));

        /// <summary>
        /// Chain of the macro template of a macro type, or null.
        /// </summary>
        private LogicChain MacroChain(TemplTagType macroType) => Data.MacroGroups.Find(a => a.MacroTagType != null && a.MacroTagType.Equals(macroType));

        /// <summary>
        /// Whether the template of macroType holds a block of targetType, directly or through
        /// nested macros.
        /// </summary>
        private bool MacroContains(TemplTagType macroType, TemplTagType targetType, HashSet<TemplTagType> seen)
        {
            if (!seen.Add(macroType))
                return false;
            var chain = MacroChain(macroType);
            if (chain == null)
                return false;
            foreach (var tag in chain.Tags.Where(a => IsMacro(a.UnitType)))
            {
                if (tag.UnitType.Equals(targetType) || MacroContains(tag.UnitType, targetType, seen))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The parts of CanCreateTag that do not depend on how many blocks the chain holds.
        /// </summary>
        private bool IsTypeAllowed(LogicChain chain, TemplTagType type, ReasonFailureMessage reasoner)
        {
            if (!Data.Template.TemplTagTypes.Contains(type))
                return reasoner.Fail(string.Format(DbMessages.TypeNotInTemplate, type.Label));

            if (chain.MacroTagType != null)
            {
                // Tasks and the system block run the whole device: only the main document has them.
                if (IsTask(type) || IsSystem(type))
                    return reasoner.Fail(string.Format(DbMessages.MainChainOnly, type.Label));
                if (type.Equals(chain.MacroTagType))
                    return reasoner.Fail(string.Format(DbMessages.MacroInItself, type.Label));
                if (IsMacro(type) && MacroContains(type, chain.MacroTagType, new HashSet<TemplTagType>()))
                    return reasoner.Fail(string.Format(DbMessages.MacroCycle, type.Label));
            }
            return true;
        }

        /// <summary>
        /// Largest number of blocks of a type in one chain (0 = no limit): the type's InstanceMax view
        /// setting, and 1 for the system block.
        /// </summary>
        private int InstanceMax(TemplTagType type)
        {
            var max = Data.Template.ViewCtrls.Find(a => a.OwnerTempl != null && a.OwnerTempl.Equals(type))?.HasInstanceMaxAttribute();
            if (max != null && int.TryParse(max.Val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0)
                return value;
            return IsSystem(type) ? 1 : 0;
        }

        /// <summary>
        /// Whether a block of the type may be added to the chain; the reason of a refusal goes to
        /// reasoner.
        /// </summary>
        public bool CanCreateTag(LogicChain chain, TemplTagType type, ReasonFailureMessage reasoner = null)
        {
            reasoner = reasoner ?? new ReasonFailureMessage();
            if (chain == null || type == null)
                return false;
            if (!IsTypeAllowed(chain, type, reasoner))
                return false;

            if (IsSystem(type) && HasSystemTag(chain))
                return reasoner.Fail(DbMessages.SystemExists);

            int max = InstanceMax(type);
            if (max > 0 && chain.Tags.Count(a => a.UnitType != null && a.UnitType.Equals(type)) >= max)
                return reasoner.Fail(string.Format(DbMessages.InstanceLimit, type.Label, max));

            // A new Task needs a free task number.
            if (IsTask(type) && TaskNumbers(chain).Distinct().Count() >= TaskNumberEnd() - 1)
                return reasoner.Fail(string.Format(DbMessages.InstanceLimit, type.Label, TaskNumberEnd() - 1));

            return true;
        }

        /// <summary>
        /// The block types a user may pick for the chain (blocks over their limit stay listed; the
        /// create check tells why they are refused).
        /// </summary>
        public List<TemplTagType> GetAvaibleTagTypes(LogicChain chain, ILogService log)
            => Data.Template.TemplTagTypes.Where(a => IsTypeAllowed(chain, a, new ReasonFailureMessage())).ToList();

        public List<TemplMacroTagType> GetAvaibleMacroTagTypes()
            => Data.Template.TemplTagTypes.OfType<TemplMacroTagType>().ToList();

        public bool IsMacroTypeUsed(TemplMacroTagType macroTagType, LogicChain chain)
            => chain.Tags.Any(a => a.UnitType != null && a.UnitType.Equals(macroTagType));

        /// <summary>
        /// Task numbers in use: the Num 1 constant of each Task block.
        /// </summary>
        private IEnumerable<byte> TaskNumbers(LogicChain chain, GenericTag except = null)
            => chain.Constants.Where(a => IsTask(a.Tag.UnitType) && a.TemplProperty.Num == 1 && a.Value != null && !a.Tag.Equals(except))
                .Select(a => Convert.ToByte(a.Value));

        /// <summary>
        /// Task numbers run from 1 to below the Task type's instance limit (as the version
        /// converter checks them), or to 255 without a limit.
        /// </summary>
        private int TaskNumberEnd()
        {
            var taskType = Data.Template.TemplTagTypes.Find(IsTask);
            int max = taskType == null ? 0 : InstanceMax(taskType);
            return max > 0 ? Math.Min(max, byte.MaxValue + 1) : byte.MaxValue + 1;
        }

        /// <summary>
        /// Smallest task number not yet used (from 1) nor already handed out (taken).
        /// </summary>
        public object NewTaskNumber(LogicChain chain, IEnumerable<byte> taken = null)
        {
            var used = new HashSet<byte>(TaskNumbers(chain).Concat(taken ?? Enumerable.Empty<byte>()));
            for (int n = 1; n < TaskNumberEnd(); n++)
            {
                if (!used.Contains((byte)n))
                    return (byte)n;
            }
            throw new DatabaseGenerationIDExeption(string.Format(DbMessages.NoFreeId, "task"));
        }

        /// <summary>
        /// A Task block can go unless it is the last one while other blocks still need a task.
        /// </summary>
        public bool CanDeleteTaskTag(LogicChain chain, GenericTag tag)
            => !IsTask(tag.UnitType) || chain.Tags.Count(a => IsTask(a.UnitType)) > 1 || chain.Tags.All(a => IsTask(a.UnitType));

        /// <summary>
        /// Whether the Num 1 constant of the type refers to a Task block: such references are not
        /// carried over when a project moves to other templates, the default applies.
        /// </summary>
        public bool CheckDependUnitType(TemplTagType type)
            => !IsTask(type) && type.TemplConstants.Any(a => a.Num == 1);

        /// <summary>
        /// Deleting a block also deletes its links and leaves blocks of its task without one. False
        /// (with a warning in the log) when that touches more than the selection.
        /// </summary>
        public bool CanDeleteTag(LogicChain chain, GenericTag tag, List<Association> selected, ILogService log)
        {
            bool result = true;
            int links = chain.Associations.Count(a => (tag.Equals(a.Source) || tag.Equals(a.Destination)) && (selected == null || !selected.Contains(a)));
            if (links > 0)
            {
                log?.Warning(this, string.Format(DbMessages.LinksDeleted, tag.UnitType?.Label, tag.ID, links), tag);
                result = false;
            }

            if (IsTask(tag.UnitType))
            {
                var own = chain.Constants.Find(a => a.Tag.Equals(tag) && a.TemplProperty.Num == 1);
                if (own != null)
                {
                    byte number = Convert.ToByte(own.Value);
                    int users = chain.Constants.Count(a => !IsTask(a.Tag.UnitType) && a.TemplProperty.Num == 1 && Convert.ToByte(a.Value) == number);
                    if (users > 0)
                    {
                        log?.Warning(this, string.Format(DbMessages.TaskInUse, users, number), tag);
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A link may be deleted when it belongs to the chain.
        /// </summary>
        public bool CanDeleteAssociation(LogicChain chain, Association association, ILogService log)
        {
            if (chain.Associations.Contains(association))
                return true;
            log?.Error(this, string.Format(DbMessages.AssociationUnknown, association.ID), association);
            return false;
        }
        #endregion

        #region connection rules
        private static TagCommunicationType CommType(CustomTemplProperty templ)
            => templ is TemplInput i ? i.CommType : templ is TemplOutput o ? o.CommType : TagCommunicationType.SignalLink;

        private static CommunicationPropType PropType(CustomTemplProperty templ)
            => templ is TemplInput i ? i.PropType : templ is TemplOutput o ? o.PropType : CommunicationPropType.AnyValue;

        public bool IsGroupConnectionPoint(ConnectionPoint point) => point != null && CommType(point.TemplProperty) == TagCommunicationType.GroupLink;

        public bool IsGroupAssociation(Association association) => association?.SrcOut != null && association.SrcOut.CommType == TagCommunicationType.GroupLink;

        public bool HasConnection(LogicChain chain, ConnectionPoint point)
            => chain.Associations.Any(a => (point.Tag.Equals(a.Source) && point.TemplProperty.Equals(a.SrcOut)) || (point.Tag.Equals(a.Destination) && point.TemplProperty.Equals(a.DstIn)));

        /// <summary>
        /// A link may start from any output, and from an input that has no link yet.
        /// </summary>
        public bool CanBeginJackConnect(LogicChain chain, ConnectionPoint point)
        {
            if (point?.Tag == null || !(point.TemplProperty is TemplInput || point.TemplProperty is TemplOutput))
                return false;
            return point.PointType == ConnectionPointType.Output || !HasConnection(chain, point);
        }

        /// <summary>
        /// An output joins an input (in either order) of another block when both carry the same
        /// kind of link and of value (AnyValue matches all), the input is free and the two blocks
        /// are in the chain.
        /// </summary>
        public bool CanJackConnect(LogicChain chain, ConnectionPoint begin, ConnectionPoint end)
        {
            if (!CanBeginJackConnect(chain, begin) || !CanBeginJackConnect(chain, end))
                return false;
            if (begin.PointType == end.PointType || begin.Tag.Equals(end.Tag))
                return false;
            if (!chain.Tags.Contains(begin.Tag) || !chain.Tags.Contains(end.Tag))
                return false;

            var output = begin.PointType == ConnectionPointType.Output ? begin : end;
            var input = output == begin ? end : begin;
            if (HasConnection(chain, input))
                return false;
            if (CommType(output.TemplProperty) != CommType(input.TemplProperty))
                return false;

            var outValue = PropType(output.TemplProperty);
            var inValue = PropType(input.TemplProperty);
            return outValue == inValue || outValue == CommunicationPropType.AnyValue || inValue == CommunicationPropType.AnyValue;
        }
        #endregion

        #region lists
        private List<PropertyKeyPair> Pairs<TTempl, TItem>(IEnumerable<TTempl> templates, IEnumerable<TItem> items, Func<TItem, CustomTemplProperty> templOf)
            where TTempl : CustomTemplProperty
            => templates.Select(t => new PropertyKeyPair { TemplProperty = t, ConnProperty = items.FirstOrDefault(i => t.Equals(templOf(i))) }).ToList();

        public List<PropertyKeyPair> GetConstants(LogicChain chain, GenericTag tag)
            => Pairs(tag.UnitType.TemplConstants, chain.Constants.Where(a => tag.Equals(a.Tag)), a => a.TemplProperty);

        public List<PropertyKeyPair> GetCharacters(LogicChain chain, GenericTag tag)
            => Pairs(tag.UnitType.TemplCharacters, chain.Characters.Where(a => tag.Equals(a.Tag)), a => a.TemplProperty);

        public List<PropertyKeyPair> GetParameters(LogicChain chain, GenericTag tag)
            => Pairs(tag.UnitType.TemplParams, chain.Parameters.Where(a => tag.Equals(a.Tag)), a => a.TemplProperty);

        public List<ConnectionPoint> GetInputs(LogicChain chain, GenericTag tag)
            => tag.UnitType.TemplInputs.Select(a => new ConnectionPoint(tag, a)).ToList();

        public List<ConnectionPoint> GetOutputs(LogicChain chain, GenericTag tag)
            => tag.UnitType.TemplOutputs.Select(a => new ConnectionPoint(tag, a)).ToList();

        /// <summary>
        /// The values the templates list for a property.
        /// </summary>
        public List<EnumItem> GetEnumForProperty(CustomTemplProperty templ)
            => Data.Template.Enums.Where(a => a.OwnerTempl != null && a.OwnerTempl.Equals(templ)).ToList();

        public ViewCtrlItem GetPropertyViewCtrl(CustomTemplProperty templ)
            => Data.Template.ViewCtrls.Find(a => a.OwnerTempl != null && a.OwnerTempl.Equals(templ));
        #endregion

        #region property rules
        /// <summary>
        /// For an input: the block's parameter that a link into it replaces (or null). For a
        /// parameter: the link that replaces it (or null).
        /// </summary>
        public object GetExcludedProperty(LogicChain chain, GenericTag tag, CustomTemplProperty templ)
        {
            if (templ is TemplInput input)
                return input.ExcludedParam == null ? null : chain.Parameters.Find(a => tag.Equals(a.Tag) && input.ExcludedParam.Equals(a.TemplProperty));
            if (templ is TemplParam param)
                return chain.Associations.Find(a => tag.Equals(a.Destination) && a.DstIn != null && param.Equals(a.DstIn.ExcludedParam));
            return null;
        }

        /// <summary>
        /// Template side of GetExcludedProperty: the parameter an input replaces, or the input that
        /// replaces a parameter.
        /// </summary>
        public object GetExcludedTemplProperty(LogicChain chain, GenericTag tag, CustomTemplProperty templ)
        {
            if (templ is TemplInput input)
                return input.ExcludedParam;
            if (templ is TemplParam param)
                return tag.UnitType.TemplInputs.Find(a => param.Equals(a.ExcludedParam));
            return null;
        }

        public bool CheckReadOnlyProperty(CustomTemplProperty templ) => templ.ReadOnly;

        /// <summary>
        /// In a macro template the task of a block (constant 1) and constant 2 are set where the
        /// macro block is placed, not inside it.
        /// </summary>
        public bool CheckReadOnlyPropertyOnMacroTemplate(CustomTemplProperty templ)
            => templ is TemplConstant && (templ.Num == 1 || templ.Num == 2);

        /// <summary>
        /// In a macro template, a link into a nested macro block passes straight through it, so its
        /// settings are not shown.
        /// </summary>
        public bool CheckVisibleAssociationOnMacroTemplate(Association association)
            => !IsMacro(association.Destination?.UnitType);
        #endregion

        #region values
        private static T Refuse<T>(ILogService log, object sender, string message, Exception inner = null) where T : class
        {
            if (log == null)
                throw inner ?? new FormatException(message);
            log.Error(sender, message);
            return null;
        }

        /// <summary>
        /// Checks a value for a constant of the block and converts it. Invalid: logged and null when
        /// a log is given, thrown otherwise.
        /// </summary>
        public ConstantValue CheckConstantValue(object value, LogicChain chain, GenericTag tag, CustomTemplProperty templ, ILogService log = null)
        {
            if (!(templ is TemplConstant templConstant))
                return Refuse<ConstantValue>(log, this, string.Format(DbMessages.WrongPropertyKind, templ?.Label, EntityKinds.Constant));

            ConstantValue result;
            try
            {
                result = new ConstantValue(value, templConstant.ConstantType.ConstantType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentNullException)
            {
                return Refuse<ConstantValue>(log, this, e.Message, e);
            }

            if (templConstant.ConstantType.ConstantType == ConstantTypes.String)
                return result;

            // Constant 1 of a Task block is its task number: unique among the Tasks.
            if (templ.Num == 1 && IsTask(tag?.UnitType))
            {
                byte number = Convert.ToByte(result);
                if (number == 0 || number >= TaskNumberEnd())
                    return Refuse<ConstantValue>(log, this, string.Format(DbMessages.ValueOutOfRange, number, 1, TaskNumberEnd() - 1), new OverflowException(string.Format(DbMessages.ValueOutOfRange, number, 1, TaskNumberEnd() - 1)));
                if (TaskNumbers(chain, tag).Contains(number))
                    return Refuse<ConstantValue>(log, this, string.Format(DbMessages.TaskNumberUsed, number));
                return result;
            }

            // Constant 1 of another block names the task it runs in (0 = none).
            if (templ.Num == 1 && tag != null && !IsTask(tag.UnitType) && chain.MacroTagType == null)
            {
                byte number = Convert.ToByte(result);
                if (number != 0 && !TaskNumbers(chain).Contains(number))
                    return Refuse<ConstantValue>(log, this, string.Format(DbMessages.NoSuchTask, number));
                return result;
            }

            if (!InEnum(templ, result.StringValue))
                return Refuse<ConstantValue>(log, this, string.Format(DbMessages.NotInEnum, value, templ.Label));
            return result;
        }

        /// <summary>
        /// A value outside the enum of a list property is refused ("0" stays allowed: no value).
        /// </summary>
        private bool InEnum(CustomTemplProperty templ, string value)
        {
            var view = GetPropertyViewCtrl(templ);
            if (view?.HasEnum() == null)
                return true;
            var items = GetEnumForProperty(templ);
            return items.Count == 0 || value == "0" || items.Any(a => NormalEquals(a.Value, value));
        }

        private static bool NormalEquals(string enumValue, string value)
        {
            try
            {
                return NumberText.ToReal(enumValue) == NumberText.ToReal(value);
            }
            catch (FormatException)
            {
                return string.Equals(enumValue, value);
            }
        }

        /// <summary>
        /// Access class a parameter has now: the value of its type constant when the block has one,
        /// otherwise the template's.
        /// </summary>
        private ValueTypes CurrentValueType(LogicChain chain, GenericTag tag, TemplParam templ)
        {
            var typeConst = templ.ParamType.TypeConst;
            if (typeConst != null)
            {
                var constant = chain.Constants.Find(a => a.Tag.Equals(tag) && a.TemplProperty.Equals(typeConst));
                if (constant != null)
                    return (ValueTypes)Convert.ToByte(constant.Value);
                return default(ValueTypes);
            }
            return templ.ParamType.ValueType;
        }

        private DataValue CheckRange(DataValue result, object value, TemplParam templ, ILogService log)
        {
            var type = templ.ParamType;
            if (type.Max > type.Min && (result.Value < type.Min || result.Value > type.Max))
                return Refuse<DataValue>(log, this, string.Format(DbMessages.ValueOutOfRange, value, type.Min, type.Max), new OverflowException(string.Format(DbMessages.ValueOutOfRange, value, type.Min, type.Max)));
            if (!InEnum(templ, result.StringValue))
                return Refuse<DataValue>(log, this, string.Format(DbMessages.NotInEnum, value, templ.Label));
            return result;
        }

        /// <summary>
        /// Checks a value for a parameter of the block and converts it to the parameter's current
        /// access class. Invalid: logged and null when a log is given, thrown otherwise.
        /// </summary>
        public DataValue CheckDataValue(object value, LogicChain chain, GenericTag tag, CustomTemplProperty templ, ILogService log = null)
        {
            if (!(templ is TemplParam templParam))
                return Refuse<DataValue>(log, this, string.Format(DbMessages.WrongPropertyKind, templ?.Label, EntityKinds.Parameter));

            DataValue result;
            try
            {
                result = new DataValue(value, CurrentValueType(chain, tag, templParam));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentNullException)
            {
                return Refuse<DataValue>(log, this, e.Message, e);
            }
            return CheckRange(result, value, templParam, log);
        }

        /// <summary>
        /// The old value of a parameter in another access class; throws when it does not fit.
        /// </summary>
        public DataValue BuildDataValue(DataValue old, ValueTypes type, LogicChain chain, GenericTag tag, CustomTemplProperty templ, ILogService log)
        {
            if (!(templ is TemplParam templParam))
                throw new ArgumentException(string.Format(DbMessages.WrongPropertyKind, templ?.Label, EntityKinds.Parameter));
            var result = new DataValue(old, type);
            if (CheckRange(result, old, templParam, log) == null)
                throw new OverflowException(string.Format(DbMessages.ValueOutOfRange, old, templParam.ParamType.Min, templParam.ParamType.Max));
            return result;
        }

        /// <summary>
        /// Parameters of the block whose access class the constant selects.
        /// </summary>
        public List<object> GetConstantRefType(LogicChain chain, GenericTag tag, TemplConstant templConstant)
            => chain.Parameters.Where(a => a.Tag.Equals(tag) && templConstant.Equals(a.TemplProperty.ParamType?.TypeConst)).Cast<object>().ToList();

        /// <summary>
        /// A constant pasted into a macro template must still fit its template.
        /// </summary>
        public bool ValidMacroTemplateConstantValue(LogicChain chain, ConstantValue value, TemplConstant templ, ILogService log)
        {
            try
            {
                var checkedValue = new ConstantValue(value.StringValue, templ.ConstantType.ConstantType);
                if (InEnum(templ, checkedValue.StringValue))
                    return true;
                log?.Error(this, string.Format(DbMessages.NotInEnum, value, templ.Label));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentNullException)
            {
                log?.Error(this, e.Message);
            }
            return false;
        }

        /// <summary>
        /// Text of a property value for captions: the enum description when the value is listed,
        /// "$" hex for hex constants, else the value itself.
        /// </summary>
        public string PropertyToString(CustomTemplProperty templ, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            var item = GetEnumForProperty(templ).Find(a => a.Value != null && text != null && NormalEquals(a.Value, text));
            if (item != null)
                return string.IsNullOrEmpty(item.LocalDescrition) ? item.Descrition : item.LocalDescrition;

            if (templ is TemplConstant templConstant && GetPropertyViewCtrl(templ)?.HasHexConstCtrlItem() != null && templConstant.ConstantType.ConstantType != ConstantTypes.String)
            {
                int digits = ConstantValue.GetBitCount(templConstant.ConstantType.ConstantType) > 16 ? 8 : 4;
                return "$" + NumberText.ToUnsigned(value).ToString("X" + digits, CultureInfo.InvariantCulture);
            }
            return text;
        }
        #endregion

        #region identifiers
        /// <summary>
        /// Smallest identifier from 1 that no item uses.
        /// </summary>
        private static ushort FreeId(IEnumerable<ushort> used, string what)
        {
            var set = new HashSet<ushort>(used);
            for (int id = 1; id <= ushort.MaxValue; id++)
            {
                if (!set.Contains((ushort)id))
                    return (ushort)id;
            }
            throw new DatabaseGenerationIDExeption(string.Format(DbMessages.NoFreeId, what));
        }

        public ushort GenerateTagID(LogicChain chain) => FreeId(chain.Tags.Select(a => a.ID), "block");

        public ushort GenerateConstantID(LogicChain chain) => FreeId(chain.Constants.Select(a => a.ID), "constant");

        public ushort GenerateCharacterID(LogicChain chain) => FreeId(chain.Characters.Select(a => a.ID), "character");

        public ushort GenerateParameterID(LogicChain chain) => FreeId(chain.Parameters.Select(a => a.ID), "parameter");

        public ushort GenerateAssociationID(LogicChain chain) => FreeId(chain.Associations.Select(a => a.ID), "link");
        #endregion

        #region macro templates
        /// <summary>
        /// A new macro type with the smallest free user number and a label not yet used; its
        /// properties come from the BuildMacroTemplate* methods.
        /// </summary>
        public TemplMacroTagType BuildMacroTemplate()
        {
            var used = new HashSet<byte>(Data.Template.TemplTagTypes.OfType<TemplMacroTagType>().Select(a => a.UserType));
            int user = 1;
            while (user <= byte.MaxValue && used.Contains((byte)user))
                user++;
            if (user > byte.MaxValue)
                throw new DatabaseGenerationUsedMacroIDExeption(DbMessages.NoFreeMacroId);

            int n = user;
            while (Data.Template.TemplTagTypes.Any(a => string.Equals(a.Label, string.Format(DbMessages.MacroLabel, n), StringComparison.OrdinalIgnoreCase)))
                n++;

            return new TemplMacroTagType
            {
                Num = (ushort)TagType.MacroTag,
                UserType = (byte)user,
                Label = string.Format(DbMessages.MacroLabel, n),
                Name = string.Format(DbMessages.MacroName, n),
            };
        }

        /// <summary>
        /// Constants of a macro block: constant 1, the task it runs in.
        /// </summary>
        public List<TemplConstant> BuildMacroTemplateConstants(TemplMacroTagType macroType)
            => new List<TemplConstant>
            {
                new TemplConstant { Num = 1, Label = DbMessages.MacroTaskConst, Name = DbMessages.MacroTaskConstName, UnitType = macroType, ConstantType = new TemplConstType { ConstantType = ConstantTypes.Byte } },
            };

        /// <summary>
        /// Defaults of the macro constants: task 1 for constant 1, zero for the others.
        /// </summary>
        public void BuildMacroTemplateDefaults(ListDefaults defaults, List<CustomTemplProperty> properties)
        {
            foreach (var item in properties)
                defaults.Add(new DefaultItem { OwnerTempl = item, Value = item.Num == 1 ? "1" : "0" });
        }

        public List<TemplInput> BuildMacroTemplateInputs(TemplMacroTagType macroType)
            => Enumerable.Range(1, MacroPointCount).Select(n => new TemplInput { Num = (ushort)n, Label = string.Format(DbMessages.MacroInput, n), Name = string.Format(DbMessages.MacroInput, n), UnitType = macroType }).ToList();

        public List<TemplOutput> BuildMacroTemplateOutputs(TemplMacroTagType macroType)
            => Enumerable.Range(1, MacroPointCount).Select(n => new TemplOutput { Num = (ushort)n, Label = string.Format(DbMessages.MacroOutput, n), Name = string.Format(DbMessages.MacroOutput, n), UnitType = macroType }).ToList();
        #endregion
    }
}
