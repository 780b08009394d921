using IxmeDex.DbAccess;
using System;

namespace IxmeDex.Translator
{
    /// <summary>
    /// A value as the device holds it: its data type and its text. DataValue reads it back with
    /// new DataValue(Value, DataType).
    /// </summary>
    public class ProcessValue
    {
        public ProcessValue(string value, ValueTypes dataType)
        {
            Value = value ?? string.Empty;
            DataType = dataType;
        }

        public string Value { get; }
        public ValueTypes DataType { get; }

        public override string ToString() { return Value; }
    }

    public static class ProcessValueFactory
    {
        /// <summary> The device form of a project value; null for null </summary>
        public static ProcessValue CreateProcessValue(DataValue value)
        {
            if (value == null)
                return null;
            return new ProcessValue(Convert.ToString(value), value.DataType);
        }
    }
}
