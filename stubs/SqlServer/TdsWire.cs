// Part of the SQL Server stand-in (see TdsServer.cs): reading the client's TDS requests and writing
// the token stream of the replies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal class TdsReader
    {
        private readonly byte[] _data;
        public int Pos;

        public TdsReader(byte[] data, int pos)
        {
            _data = data;
            Pos = pos;
        }

        public bool AtEnd { get { return Pos >= _data.Length; } }
        public byte Byte() { return _data[Pos++]; }
        public int UShort() { Pos += 2; return _data[Pos - 2] | _data[Pos - 1] << 8; }
        public int Int() { Pos += 4; return BitConverter.ToInt32(_data, Pos - 4); }
        public long Long() { Pos += 8; return BitConverter.ToInt64(_data, Pos - 8); }

        public byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Array.Copy(_data, Pos, result, 0, count);
            Pos += count;
            return result;
        }

        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }
        public string BVarChar() { return Unicode(Byte()); }

        /// <summary>Reads a partially length-prefixed value: chunks until a zero length; null for PLP NULL.</summary>
        public byte[] Plp()
        {
            if (Long() == -1) return null;
            MemoryStream result = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int())
                result.Write(Bytes(chunk), 0, chunk);
            return result.ToArray();
        }

        /// <summary>
        /// Reads one TYPE_INFO and the value after it (RPC parameters). clrType is the .NET type that
        /// a value sent back for this parameter must have.
        /// </summary>
        public object TypedValue(out Type clrType)
        {
            byte type = Byte();
            int len;
            switch (type)
            {
                case 0x26: Byte(); clrType = typeof(int); len = Byte(); // INTN
                    if (len == 1) { clrType = typeof(byte); return Byte(); }
                    if (len == 2) { clrType = typeof(short); return (short)UShort(); }
                    if (len == 8) { clrType = typeof(long); return Long(); }
                    return len == 0 ? null : (object)Int();
                case 0x68: Byte(); clrType = typeof(bool); len = Byte(); return len == 0 ? null : (object)(Byte() != 0); // BITN
                case 0x6D: Byte(); clrType = typeof(double); len = Byte(); // FLTN
                    if (len == 4) { Pos += 4; return (double)BitConverter.ToSingle(_data, Pos - 4); }
                    return len == 0 ? null : (object)BitConverter.Int64BitsToDouble(Long());
                case 0x6A: case 0x6C: // DECIMALN, NUMERICN
                {
                    Byte(); Byte(); byte scale = Byte(); clrType = typeof(decimal); len = Byte();
                    if (len == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] magnitude = new byte[16];
                    Array.Copy(Bytes(len - 1), magnitude, len - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                        BitConverter.ToInt32(magnitude, 8), !positive, scale);
                }
                case 0x6E: Byte(); clrType = typeof(decimal); len = Byte(); // MONEYN
                    if (len == 0) return null;
                    if (len == 4) return Int() / 10000m;
                    long high = (uint)Int();
                    return ((high << 32) | (uint)Int()) / 10000m;
                case 0x6F: Byte(); clrType = typeof(DateTime); len = Byte(); // DATETIMN
                    if (len == 0) return null;
                    if (len == 4) { int days = UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(UShort()); }
                    { int days = Int(); return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((uint)Int() * 10 / 3.0); }
                case 0x28: clrType = typeof(DateTime); len = Byte(); // DATEN
                    return len == 0 ? null : (object)new DateTime(Int24() * TimeSpan.TicksPerDay);
                case 0x29: case 0x2A: case 0x2B: // TIMEN, DATETIME2N, DATETIMEOFFSETN
                {
                    byte scale = Byte(); len = Byte();
                    clrType = type == 0x29 ? typeof(TimeSpan) : type == 0x2A ? typeof(DateTime) : typeof(DateTimeOffset);
                    if (len == 0) return null;
                    int timeLength = len - (type == 0x29 ? 0 : type == 0x2A ? 3 : 5);
                    long time = 0;
                    for (int i = 0; i < timeLength; i++) time |= (long)Byte() << (8 * i);
                    for (int i = scale; i < 7; i++) time *= 10;
                    if (type == 0x29) return new TimeSpan(time);
                    DateTime value = new DateTime(Int24() * TimeSpan.TicksPerDay + time);
                    if (type == 0x2A) return value;
                    TimeSpan offset = TimeSpan.FromMinutes((short)UShort());
                    return new DateTimeOffset(value.Add(offset), offset);
                }
                case 0x24: Byte(); clrType = typeof(Guid); len = Byte(); return len == 0 ? null : (object)new Guid(Bytes(16)); // GUID
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD: // (N)VARCHAR, (N)CHAR, (VAR)BINARY
                {
                    int maxLength = UShort();
                    bool binary = type == 0xA5 || type == 0xAD;
                    if (!binary) Pos += 5;
                    byte[] raw;
                    if (maxLength == 0xFFFF) raw = Plp();
                    else { len = UShort(); raw = len == 0xFFFF ? null : Bytes(len); }
                    clrType = binary ? typeof(byte[]) : typeof(string);
                    if (raw == null || binary) return raw;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(raw);
                }
                case 0x23: case 0x63: case 0x22: // TEXT, NTEXT, IMAGE
                {
                    Int();
                    if (type != 0x22) Pos += 5;
                    len = Int();
                    clrType = type == 0x22 ? typeof(byte[]) : typeof(string);
                    if (len == -1) return null;
                    byte[] raw = Bytes(len);
                    if (type == 0x22) return raw;
                    return (type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(raw);
                }
                case 0xF1: // XML
                {
                    clrType = typeof(string);
                    if (Byte() != 0) { BVarChar(); BVarChar(); Unicode(UShort()); }
                    byte[] raw = Plp();
                    return raw == null ? null : Encoding.Unicode.GetString(raw);
                }
                default:
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            }
        }

        private long Int24()
        {
            return Byte() | Byte() << 8 | Byte() << 16;
        }
    }

    internal class TdsWriter
    {
        public readonly MemoryStream Buffer = new MemoryStream();
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public TdsWriter Byte(int value) { Buffer.WriteByte((byte)value); return this; }
        public TdsWriter UShort(int value) { return Byte(value).Byte(value >> 8); }
        public TdsWriter Int(int value) { return Raw(BitConverter.GetBytes(value)); }
        public TdsWriter Long(long value) { return Raw(BitConverter.GetBytes(value)); }
        public TdsWriter Raw(byte[] data) { Buffer.Write(data, 0, data.Length); return this; }
        public TdsWriter Unicode(string text) { return Raw(Encoding.Unicode.GetBytes(text)); }
        public TdsWriter BVarChar(string text) { return Byte(text.Length).Unicode(text); }
        public TdsWriter UsVarChar(string text) { return UShort(text.Length).Unicode(text); }

        public TdsWriter EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            return Byte(0xE3).UShort(3 + newValue.Length + oldValue.Length).Byte(type)
                .Byte(newValue.Length).Raw(newValue).Byte(oldValue.Length).Raw(oldValue);
        }

        public TdsWriter EnvChange(int type, string newValue, string oldValue)
        {
            return Byte(0xE3).UShort(3 + 2 * (newValue.Length + oldValue.Length)).Byte(type)
                .BVarChar(newValue).BVarChar(oldValue);
        }

        public TdsWriter LoginAck()
        {
            const string program = "SQL Server stand-in";
            return Byte(0xAD).UShort(10 + 2 * program.Length).Byte(1).Raw(new byte[] { 0x74, 0, 0, 4 })
                .BVarChar(program).Raw(new byte[] { 15, 0, 7, 0xD0 })
                .EnvChange(7, Collation, new byte[0]);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 1 more, 2 error, 0x10 count, 0x20 attention.</summary>
        public TdsWriter Done(int token, int status, int command, long count)
        {
            return Byte(token).UShort(status).UShort(command).Long(count);
        }

        public TdsWriter Error(int number, int severity, string message)
        {
            int length = 4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4;
            return Byte(0xAA).UShort(length).Int(number).Byte(1).Byte(severity).UsVarChar(message)
                .BVarChar("").BVarChar("").Int(1);
        }

        /// <summary>Column metadata; each column's type is chosen from the .NET type of its values.</summary>
        public TdsWriter ColMetaData(IList<string> names, IList<Type> types, IList<int> scales)
        {
            Byte(0x81).UShort(names.Count);
            for (int i = 0; i < names.Count; i++)
                Int(0).UShort(1).TypeInfo(types[i], scales[i]).BVarChar(names[i].ToUpperInvariant());
            return this;
        }

        public TdsWriter TypeInfo(Type type, int scale)
        {
            if (type == typeof(byte)) return Byte(0x26).Byte(1);
            if (type == typeof(short)) return Byte(0x26).Byte(2);
            if (type == typeof(int)) return Byte(0x26).Byte(4);
            if (type == typeof(long)) return Byte(0x26).Byte(8);
            if (type == typeof(bool)) return Byte(0x68).Byte(1);
            if (type == typeof(float)) return Byte(0x6D).Byte(4);
            if (type == typeof(double)) return Byte(0x6D).Byte(8);
            if (type == typeof(decimal)) return Byte(0x6A).Byte(17).Byte(38).Byte(scale);
            if (type == typeof(DateTime)) return Byte(0x2A).Byte(7);
            if (type == typeof(Guid)) return Byte(0x24).Byte(16);
            if (type == typeof(byte[])) return Byte(0xA5).UShort(0xFFFF);
            return Byte(0xE7).UShort(0xFFFF).Raw(Collation);
        }

        /// <summary>Writes one value in the form that TypeInfo announced for type.</summary>
        public TdsWriter Value(Type type, int scale, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (type == typeof(byte[]) || TypeInfoIsText(type))
            {
                if (isNull) return Long(-1);
                byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                Long(data.Length);
                if (data.Length > 0) Int(data.Length).Raw(data);
                return Int(0);
            }
            if (isNull) return Byte(0);
            if (type == typeof(byte)) return Byte(1).Byte((byte)value);
            if (type == typeof(short)) return Byte(2).UShort((short)value);
            if (type == typeof(int)) return Byte(4).Int((int)value);
            if (type == typeof(long)) return Byte(8).Long((long)value);
            if (type == typeof(bool)) return Byte(1).Byte((bool)value ? 1 : 0);
            if (type == typeof(float)) return Byte(4).Raw(BitConverter.GetBytes((float)value));
            if (type == typeof(double)) return Byte(8).Raw(BitConverter.GetBytes((double)value));
            if (type == typeof(Guid)) return Byte(16).Raw(((Guid)value).ToByteArray());
            if (type == typeof(DateTime))
            {
                DateTime date = (DateTime)value;
                long time = date.TimeOfDay.Ticks;
                long days = date.Date.Ticks / TimeSpan.TicksPerDay;
                Byte(8);
                for (int i = 0; i < 5; i++) Byte((int)(time >> (8 * i)));
                return Byte((int)days).Byte((int)(days >> 8)).Byte((int)(days >> 16));
            }
            // decimal: rounded to the column's scale; adding a zero of that scale fixes the scale
            decimal number = decimal.Round((decimal)value, scale) + new decimal(0, 0, 0, false, (byte)scale);
            int[] bits = decimal.GetBits(number);
            return Byte(17).Byte(number < 0 ? 0 : 1).Int(bits[0]).Int(bits[1]).Int(bits[2]).Int(0);
        }

        private static bool TypeInfoIsText(Type type)
        {
            return !(type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
                type == typeof(bool) || type == typeof(float) || type == typeof(double) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]));
        }
    }
}
