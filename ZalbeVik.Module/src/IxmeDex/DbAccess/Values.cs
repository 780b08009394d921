namespace IxmeDex.DbAccess
{
    using System;
    using System.Globalization;
    using Newtonsoft.Json;

    /// <summary>
    /// Access class of a parameter value on the device (its byte code is what a value-type
    /// constant holds): Default as the block defines it, read-only, read-write, or read-write but
    /// hidden from the operator.
    /// </summary>
    public enum ValueTypes : byte
    {
        Default = 0,
        RO = 1,
        RW = 2,
        HiddenRW = 3,
    }

    /// <summary>
    /// Storage type of a constant. Numbers are unsigned; String holds text (file names).
    /// </summary>
    public enum ConstantTypes : byte
    {
        Bool = 0,
        Byte = 1,
        Short = 2,
        Long = 3,
        NoDelayWordInvert = 4,
        ValueType = 5,
        String = 6,
    }

    /// <summary>
    /// Reads numbers as the editor rows write them: decimal, "$" or "0x" hex, true/false.
    /// </summary>
    internal static class NumberText
    {
        public static ulong ToUnsigned(object value)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value));
                case bool b:
                    return b ? 1UL : 0UL;
                case ConstantValue cv:
                    return ToUnsigned(cv.StringValue);
                case DataValue dv:
                    return ToUnsigned(dv.StringValue);
                case string s:
                    s = s.Trim();
                    if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return 1;
                    if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (s.StartsWith("$"))
                        return ulong.Parse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        return ulong.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return ulong.Parse(s, NumberStyles.None, CultureInfo.InvariantCulture);
                case double d when d != Math.Floor(d):
                case float f when f != Math.Floor(f):
                case decimal m when m != Math.Floor(m):
                    throw new FormatException(string.Format(DbMessages.NotInteger, value));
                default:
                    return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }
        }

        public static double ToReal(object value)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value));
                case bool b:
                    return b ? 1 : 0;
                case ConstantValue cv:
                    return ToReal(cv.StringValue);
                case DataValue dv:
                    return ToReal(dv.StringValue);
                case string s:
                    s = s.Trim();
                    if (s.StartsWith("$") || s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        return ToUnsigned(s);
                    double result;
                    // A decimal comma is accepted as well as the point.
                    if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result) && !double.IsNaN(result) && !double.IsInfinity(result))
                        return result;
                    throw new FormatException(string.Format(DbMessages.NotNumber, value));
                default:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// IConvertible of a stored value: conversions go to the value it holds, text is its StringValue.
    /// </summary>
    public abstract class ConvertibleValue : IConvertible
    {
        protected abstract IConvertible Inner { get; }

        public TypeCode GetTypeCode() => TypeCode.Object;
        public bool ToBoolean(IFormatProvider provider) => Inner.ToBoolean(provider);
        public byte ToByte(IFormatProvider provider) => Inner.ToByte(provider);
        public char ToChar(IFormatProvider provider) => Inner.ToChar(provider);
        public DateTime ToDateTime(IFormatProvider provider) => Inner.ToDateTime(provider);
        public decimal ToDecimal(IFormatProvider provider) => Inner.ToDecimal(provider);
        public double ToDouble(IFormatProvider provider) => Inner.ToDouble(provider);
        public short ToInt16(IFormatProvider provider) => Inner.ToInt16(provider);
        public int ToInt32(IFormatProvider provider) => Inner.ToInt32(provider);
        public long ToInt64(IFormatProvider provider) => Inner.ToInt64(provider);
        public sbyte ToSByte(IFormatProvider provider) => Inner.ToSByte(provider);
        public float ToSingle(IFormatProvider provider) => Inner.ToSingle(provider);
        public string ToString(IFormatProvider provider) => ToString();
        public object ToType(Type conversionType, IFormatProvider provider) => Inner.ToType(conversionType, provider);
        public ushort ToUInt16(IFormatProvider provider) => Inner.ToUInt16(provider);
        public uint ToUInt32(IFormatProvider provider) => Inner.ToUInt32(provider);
        public ulong ToUInt64(IFormatProvider provider) => Inner.ToUInt64(provider);
    }

    /// <summary>
    /// Value of a constant, kept as its canonical text so that it stores and compares plainly.
    /// Value gives it in its storage type (byte, ushort, uint or string). Stored as an object
    /// (the JsonObject mark keeps Json.NET from writing an IConvertible as a bare string).
    /// </summary>
    [JsonObject]
    public class ConstantValue : ConvertibleValue
    {
        public ConstantValue()
        {
        }

        /// <summary>
        /// Converts the value to the constant type; throws FormatException or OverflowException when
        /// it does not fit.
        /// </summary>
        public ConstantValue(object value, ConstantTypes type)
        {
            ConstantType = type;
            StringValue = Convert.ToString(ConvertToType(value, type), CultureInfo.InvariantCulture);
        }

        public ConstantTypes ConstantType { get; set; }

        public string StringValue { get; set; }

        [JsonIgnore]
        public object Value => ConvertToType(StringValue, ConstantType);

        /// <summary>
        /// Largest value of a numeric constant type.
        /// </summary>
        public static ulong MaxValue(ConstantTypes type)
        {
            switch (type)
            {
                case ConstantTypes.Bool:
                    return 1;
                case ConstantTypes.Byte:
                    return byte.MaxValue;
                case ConstantTypes.ValueType:
                    return (byte)ValueTypes.HiddenRW;
                case ConstantTypes.Short:
                case ConstantTypes.NoDelayWordInvert:
                    return ushort.MaxValue;
                default:
                    return uint.MaxValue;
            }
        }

        /// <summary>
        /// Number of bits a mask of this type spans (0 for text).
        /// </summary>
        public static int GetBitCount(ConstantTypes type)
        {
            switch (type)
            {
                case ConstantTypes.Bool:
                    return 1;
                case ConstantTypes.Byte:
                case ConstantTypes.ValueType:
                    return 8;
                case ConstantTypes.Short:
                case ConstantTypes.NoDelayWordInvert:
                    return 16;
                case ConstantTypes.Long:
                    return 32;
                default:
                    return 0;
            }
        }

        public static object ConvertToType(object value, ConstantTypes type)
        {
            if (type == ConstantTypes.String)
                return Convert.ToString(value is ConstantValue cv ? cv.StringValue : value, CultureInfo.InvariantCulture) ?? string.Empty;

            ulong number = NumberText.ToUnsigned(value);
            if (number > MaxValue(type))
                throw new OverflowException(string.Format(DbMessages.ValueOutOfRange, value, 0, MaxValue(type)));

            switch (type)
            {
                case ConstantTypes.Short:
                case ConstantTypes.NoDelayWordInvert:
                    return (ushort)number;
                case ConstantTypes.Long:
                    return (uint)number;
                default:
                    return (byte)number;
            }
        }

        public override bool Equals(object obj)
            => obj is ConstantValue cv && cv.ConstantType == ConstantType && string.Equals(cv.StringValue, StringValue);

        public override int GetHashCode() => HashCode.Combine(ConstantType, StringValue);

        public override string ToString() => StringValue;

        protected override IConvertible Inner => (IConvertible)Value;
    }

    /// <summary>
    /// Value of a parameter or of a link: a number with the access class it has on the device.
    /// Kept as canonical invariant text ("5", "2.5"); stored as an object like ConstantValue.
    /// </summary>
    [JsonObject]
    public class DataValue : ConvertibleValue
    {
        public DataValue()
        {
        }

        /// <summary>
        /// Reads the number from text, a number or another value; throws FormatException on text
        /// that is not a number.
        /// </summary>
        public DataValue(object value, ValueTypes dataType)
        {
            DataType = dataType;
            StringValue = NumberText.ToReal(value).ToString("R", CultureInfo.InvariantCulture);
        }

        public ValueTypes DataType { get; set; }

        public string StringValue { get; set; }

        [JsonIgnore]
        public double Value => double.Parse(StringValue, NumberStyles.Float, CultureInfo.InvariantCulture);

        public override bool Equals(object obj)
            => obj is DataValue dv && dv.DataType == DataType && string.Equals(dv.StringValue, StringValue);

        public override int GetHashCode() => HashCode.Combine(DataType, StringValue);

        public override string ToString() => StringValue;

        protected override IConvertible Inner => Value;
    }
}
