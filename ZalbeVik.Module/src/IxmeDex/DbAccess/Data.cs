namespace IxmeDex.DbAccess
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Kind of a template property.
    /// </summary>
    public enum EntityKinds : byte
    {
        Constant = 0,
        Character = 1,
        Parameter = 2,
        Input = 3,
        Output = 4,
    }

    /// <summary>
    /// Direction of a connection point.
    /// </summary>
    public enum ConnectionPointType : byte
    {
        Input = 0,
        Output = 1,
    }

    /// <summary>
    /// Unit type numbers with a fixed meaning.
    /// </summary>
    public enum TagType : ushort
    {
        MacroTag = 103,
        TaskTag = 111,
    }

    /// <summary>
    /// How a jack carries its link: a single signal (connection) or a group (relationship).
    /// </summary>
    public enum TagCommunicationType : byte
    {
        SignalLink = 0,
        GroupLink = 1,
    }

    /// <summary>
    /// Kind of value a jack passes; an output joins an input of the same kind, AnyValue joins all.
    /// </summary>
    public enum CommunicationPropType : byte
    {
        AnyValue = 0,
        DiscreteValue = 1,
        AnalogValue = 2,
    }

    /// <summary>
    /// Project data: the device, its templates, the main logic chain and one chain per macro
    /// template.
    /// </summary>
    public class DataRepository
    {
        public DeviceInfoCfg DeviceInfo { get; set; }

        public TemplDataRepository Template { get; set; }

        public LogicChain MainChain { get; set; }

        public List<LogicChain> MacroGroups { get; set; } = new List<LogicChain>();
    }

    /// <summary>
    /// The blocks of one document and everything bound to them. MacroTagType is null for the main
    /// document and holds the macro type of a macro template otherwise.
    /// </summary>
    public class LogicChain
    {
        public TemplTagType MacroTagType { get; set; }

        public List<GenericTag> Tags { get; set; } = new List<GenericTag>();

        public List<Constant> Constants { get; set; } = new List<Constant>();

        public List<Character> Characters { get; set; } = new List<Character>();

        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        public List<Association> Associations { get; set; } = new List<Association>();
    }

    /// <summary>
    /// A block of a logic chain; Order is its place in the execution sequence (from 1).
    /// </summary>
    public class GenericTag
    {
        public ushort ID { get; set; }

        public TemplTagType UnitType { get; set; }

        public ushort Order { get; set; }
    }

    /// <summary>
    /// A value a block holds for one property template of its type.
    /// </summary>
    public abstract class TagProperty<TTempl, TValue>
    {
        public ushort ID { get; set; }

        public GenericTag Tag { get; set; }

        public TTempl TemplProperty { get; set; }

        public TValue Value { get; set; }
    }

    public class Constant : TagProperty<TemplConstant, ConstantValue>
    {
    }

    public class Character : TagProperty<TemplCharacter, string>
    {
    }

    public class Parameter : TagProperty<TemplParam, DataValue>
    {
    }

    /// <summary>
    /// A link from an output of one block to an input of another. Bit 0 of PrepFlags inverts the
    /// value; QualityMask selects the quality bits the input ignores.
    /// </summary>
    public class Association
    {
        public ushort ID { get; set; }

        public GenericTag Source { get; set; }

        public TemplOutput SrcOut { get; set; }

        public GenericTag Destination { get; set; }

        public TemplInput DstIn { get; set; }

        public byte PrepFlags { get; set; }

        public ushort QualityMask { get; set; }

        /// <summary>
        /// Latest trace record of the link while debugging; never stored.
        /// </summary>
        [JsonIgnore]
        public object TraceBuffer { get; set; }
    }

    /// <summary>
    /// Data of a connector into a jump source: the output the jump carries.
    /// </summary>
    public class JmpAssociation
    {
        public ConnectionPoint ConnectionPoint { get; set; }
    }

    /// <summary>
    /// One input or output of one block. Two points are equal when block and template are.
    /// </summary>
    public class ConnectionPoint
    {
        public ConnectionPoint()
        {
        }

        public ConnectionPoint(GenericTag tag, CustomTemplProperty templProperty)
        {
            Tag = tag ?? throw new ArgumentNullException(nameof(tag));
            TemplProperty = templProperty ?? throw new ArgumentNullException(nameof(templProperty));
        }

        public GenericTag Tag { get; set; }

        public CustomTemplProperty TemplProperty { get; set; }

        [JsonIgnore]
        public ConnectionPointType PointType => TemplProperty is TemplInput ? ConnectionPointType.Input : ConnectionPointType.Output;

        public override bool Equals(object obj)
            => obj is ConnectionPoint cp && Equals(cp.Tag, Tag) && Equals(cp.TemplProperty, TemplProperty);

        public override int GetHashCode() => HashCode.Combine(Tag, TemplProperty);
    }

    /// <summary>
    /// A template property of a block and what the chain holds for it (null when nothing).
    /// </summary>
    public class PropertyKeyPair
    {
        public CustomTemplProperty TemplProperty { get; set; }

        public object ConnProperty { get; set; }
    }

    public enum ReasonMessageSeverity
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>
    /// Why a rule refused; filled by the DatabaseService checks.
    /// </summary>
    public class ReasonFailureMessage
    {
        public string Message { get; set; }

        public ReasonMessageSeverity Severity { get; set; }

        internal bool Fail(string message, ReasonMessageSeverity severity = ReasonMessageSeverity.Error)
        {
            Message = message;
            Severity = severity;
            return false;
        }
    }

    /// <summary>
    /// No free identifier is left in a chain.
    /// </summary>
    public class DatabaseGenerationIDExeption : Exception
    {
        public DatabaseGenerationIDExeption(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// No free user number is left for a new macro type.
    /// </summary>
    public class DatabaseGenerationUsedMacroIDExeption : Exception
    {
        public DatabaseGenerationUsedMacroIDExeption(string message) : base(message)
        {
        }
    }
}
