/*
 * Builds an in-memory template repository of five tag types (Task, SYSTEM, AND, AI and a macro
 * type) with their constants, parameters, inputs, outputs, view controls and enum items, then
 * wraps it in a DatabaseService. The constructor also keeps the service's main chain and registers
 * a second chain as a macro group. AddTag, AddConstant and AddTask then add items to a chain,
 * taking IDs from the service. ListLog is an ILogService that keeps warning and error texts in
 * lists and drops info and success messages.
 */
using System.Collections.Generic;
using IxmeDex.Core;
using IxmeDex.DbAccess;

namespace ZalbeVik.Tests.DbAccess
{
    /// <summary>
    /// Small templates: Task (111, numbers below 3), SYSTEM, AND (discrete jacks, enum and value-type
    /// constants, ranged parameter), AI (analog and group outputs) and a macro type.
    /// </summary>
    internal class DbFixture
    {
        /// <summary>
        /// All fields are readonly and set once in the constructor, so the tests read them and do
        /// not replace them.
        /// </summary>
        public readonly TemplTagType Task, System, And, Ai;
        public readonly TemplMacroTagType Macro;
        public readonly TemplConstant TaskNum, AndTask, AndMode, AndPType;
        public readonly TemplParam P1, P2;
        public readonly TemplInput In1, In2;
        public readonly TemplOutput Out, AOut, Grp;
        public readonly TemplInput GrpIn;
        public readonly DatabaseService Db;
        public readonly LogicChain Main;
        public readonly LogicChain MacroChain;

        public DbFixture()
        {
            // Task carries one Byte constant, TaskNum, whose value AddTask sets for each task tag
            // it creates.
            Task = new TemplTagType { Label = "Task", Name = "Task", Num = 111 };
            TaskNum = new TemplConstant { Label = "NumTask", Num = 1, UnitType = Task, ConstantType = new TemplConstType { ConstantType = ConstantTypes.Byte } };
            Task.TemplConstants.Add(TaskNum);

            System = new TemplTagType { Label = "SYSTEM", Name = "System", Num = 100 };

            And = new TemplTagType { Label = "AND", Name = "And", Num = 10 };
            AndTask = new TemplConstant { Label = "Task", Num = 1, UnitType = And, ConstantType = new TemplConstType { ConstantType = ConstantTypes.Byte } };
            AndMode = new TemplConstant { Label = "Mode", Num = 3, UnitType = And, ConstantType = new TemplConstType { ConstantType = ConstantTypes.Byte } };
            // AndPType's ConstantType is a TemplValueTypeConst rather than a TemplConstType. P1's
            // parameter type points to it through TypeConst and bounds it to 0..100.
            AndPType = new TemplConstant { Label = "PType", Num = 4, UnitType = And, ConstantType = new TemplValueTypeConst() };
            P1 = new TemplParam { Label = "P1", Num = 1, UnitType = And, ParamType = new TemplParamType { TypeConst = AndPType, Min = 0, Max = 100 } };
            // P2 has no TypeConst, only a ValueType of RW. In2 names P2 as its ExcludedParam.
            P2 = new TemplParam { Label = "P2", Num = 2, UnitType = And, ParamType = new TemplParamType { ValueType = ValueTypes.RW } };
            In1 = new TemplInput { Label = "IN1", Num = 1, UnitType = And, PropType = CommunicationPropType.DiscreteValue };
            In2 = new TemplInput { Label = "IN2", Num = 2, UnitType = And, PropType = CommunicationPropType.DiscreteValue, ExcludedParam = P2 };
            // GrpIn and Grp set CommType to GroupLink instead of a PropType, unlike the discrete
            // and analog jacks.
            GrpIn = new TemplInput { Label = "GIN", Num = 3, UnitType = And, CommType = TagCommunicationType.GroupLink };
            Out = new TemplOutput { Label = "OUT", Num = 1, UnitType = And, PropType = CommunicationPropType.DiscreteValue };
            // Each member already points back to And through UnitType; these calls add the other
            // direction, from the type to its members.
            And.TemplConstants.AddRange(new[] { AndTask, AndMode, AndPType });
            And.TemplParams.AddRange(new[] { P1, P2 });
            And.TemplInputs.AddRange(new[] { In1, In2, GrpIn });
            And.TemplOutputs.Add(Out);

            Ai = new TemplTagType { Label = "AI", Name = "Analog input", Num = 11 };
            AOut = new TemplOutput { Label = "AOUT", Num = 1, UnitType = Ai, PropType = CommunicationPropType.AnalogValue };
            Grp = new TemplOutput { Label = "GRP", Num = 2, UnitType = Ai, CommType = TagCommunicationType.GroupLink };
            Ai.TemplOutputs.AddRange(new[] { AOut, Grp });

            // The macro type goes into the repository's TemplTagTypes together with the plain
            // types.
            Macro = new TemplMacroTagType { Label = "Macro1", Name = "Macro 1", Num = 103, UserType = 1 };

            var templ = new TemplDataRepository();
            templ.TemplTagTypes.AddRange(new[] { Task, System, And, Ai, Macro });
            // View controls and enum items are keyed by OwnerTempl, which can be a tag type (Task)
            // or a constant (AndMode).
            templ.ViewCtrls.Add(new ViewCtrlItem { OwnerTempl = Task, Items = { new ViewCtrlCmdItem { Kind = ViewCtrlKinds.InstanceMax, Val = "3" } } });
            templ.ViewCtrls.Add(new ViewCtrlItem { OwnerTempl = AndMode, Items = { new ViewCtrlCmdItem { Kind = ViewCtrlKinds.Enum } } });
            templ.Enums.Add(new EnumItem { OwnerTempl = AndMode, Value = "1", Descrition = "Fast" });
            templ.Enums.Add(new EnumItem { OwnerTempl = AndMode, Value = "2", Descrition = "Slow" });
            // AndTask gets an enum item even though only AndMode has an Enum view control.
            templ.Enums.Add(new EnumItem { OwnerTempl = AndTask, Value = "9", Descrition = "Other" });

            // Main is read from Db.Data after the service is constructed, so it is the chain the
            // service created.
            Db = new DatabaseService(new DeviceInfoCfg { DeviceType = "D1", Version = 0x00010000 }, templ);
            Main = Db.Data.MainChain;
            // MacroChain is made by the static factory, tied to Macro through MacroTagType, and
            // then added to MacroGroups.
            MacroChain = DatabaseService.CreateLogicChain();
            MacroChain.MacroTagType = Macro;
            Db.Data.MacroGroups.Add(MacroChain);
        }

        public GenericTag AddTag(LogicChain chain, TemplTagType type)
        {
            // Order is taken before the Add, so the first tag in an empty chain gets Order 1 and
            // the second gets 2. The count is cast to ushort.
            var tag = new GenericTag { UnitType = type, ID = Db.GenerateTagID(chain), Order = (ushort)(chain.Tags.Count + 1) };
            chain.Tags.Add(tag);
            return tag;
        }

        public Constant AddConstant(LogicChain chain, GenericTag tag, TemplConstant templ, object value)
        {
            // The value is wrapped in a ConstantValue using templ.ConstantType.ConstantType, so
            // templ.ConstantType must not be null. The constant refers to the tag but is stored in
            // the chain's Constants, not on the tag.
            var constant = new Constant { Tag = tag, TemplProperty = templ, Value = new ConstantValue(value, templ.ConstantType.ConstantType), ID = Db.GenerateConstantID(chain) };
            chain.Constants.Add(constant);
            return constant;
        }

        public GenericTag AddTask(byte number)
        {
            // For example, AddTask(2) adds a Task tag to Main and a TaskNum constant holding the
            // byte 2.
            var tag = AddTag(Main, Task);
            AddConstant(Main, tag, TaskNum, number);
            return tag;
        }
    }

    /// <summary>
    /// Records what the rules log.
    /// </summary>
    internal class ListLog : ILogService
    {
        /// <summary>
        /// Only the text is kept; the sender and source are discarded.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Declared to satisfy ILogService; this class never raises it.
        /// </summary>
        public event System.EventHandler<object> OnSelectMessage;

        public void Info(object sender, string text, object source = null) { }
        public void Success(object sender, string text, object source = null) { }
        public void Warning(object sender, string text, object source = null) => Warnings.Add(text);
        public void Error(object sender, string text, object source = null) => Errors.Add(text);
    }
}
