// Stand-in for SQL Server: reading and writing the TDS data types that the library's commands
// send and receive (MS-TDS TYPE_INFO and values: int family, bit, decimal, float, strings, binary,
// datetime, datetime2, uniqueidentifier, PLP (max) values and NULL).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F,
            DateTime2N = 0x2A, Guid = 0x24, NVarChar = 0xE7, NChar = 0xEF, VarChar = 0xA7, Char = 0xAF,
            VarBinary = 0xA5, Binary = 0xAD, Table = 0xF3;
        public const int Max = 0xFFFF;

        public byte Type;
        public int Length;
        public byte Precision, Scale;
        public byte[] Raw;
        // A table-valued parameter's type name and columns.
        public string TypeName;
        public List<TdsType> Columns;

        public bool IsString { get { return Type == NVarChar || Type == NChar || Type == VarChar || Type == Char; } }
        public bool IsBinary { get { return Type == VarBinary || Type == Binary; } }
        public bool IsUnicode { get { return Type == NVarChar || Type == NChar; } }

        // A type for a result column, made from the .NET type that MariaDB's value comes in.
        public static TdsType For(Type clrType, int scale)
        {
            var w = new TdsWriter();
            if (clrType == typeof(bool)) w.Bytes(BitN, 1);
            else if (clrType == typeof(byte)) w.Bytes(IntN, 1);
            else if (clrType == typeof(sbyte) || clrType == typeof(short)) w.Bytes(IntN, 2);
            else if (clrType == typeof(ushort) || clrType == typeof(int)) w.Bytes(IntN, 4);
            else if (clrType == typeof(uint) || clrType == typeof(long) || clrType == typeof(ulong)) w.Bytes(IntN, 8);
            else if (clrType == typeof(float)) w.Bytes(FloatN, 4);
            else if (clrType == typeof(double)) w.Bytes(FloatN, 8);
            else if (clrType == typeof(decimal)) w.Bytes(DecimalN, 17, 38, (byte)Math.Min(Math.Max(scale, 0), 38));
            else if (clrType == typeof(DateTime)) w.Bytes(DateTime2N, 7);
            else if (clrType == typeof(byte[])) w.Bytes(VarBinary, 0xFF, 0xFF);
            else w.Bytes(NVarChar, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34);
            return new TdsReader(w.ToArray()).TypeInfo();
        }
    }

    class TdsReader
    {
        private readonly byte[] _data;
        public int Position;

        public TdsReader(byte[] data, int position = 0)
        {
            _data = data;
            Position = position;
        }

        public bool AtEnd { get { return Position >= _data.Length; } }
        public byte Byte() { return _data[Position++]; }
        public byte Peek() { return _data[Position]; }
        public ushort UShort() { Position += 2; return BitConverter.ToUInt16(_data, Position - 2); }
        public uint UInt() { Position += 4; return BitConverter.ToUInt32(_data, Position - 4); }
        public ulong ULong() { Position += 8; return BitConverter.ToUInt64(_data, Position - 8); }
        public byte[] Bytes(int count) { Position += count; return _data[(Position - count)..Position]; }
        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }
        public string BVarChar() { return Unicode(Byte()); }

        public TdsType TypeInfo()
        {
            int start = Position;
            var t = new TdsType { Type = Byte() };
            switch (t.Type)
            {
                case TdsType.IntN: case TdsType.BitN: case TdsType.FloatN: case TdsType.DateTimeN: case TdsType.Guid:
                    t.Length = Byte();
                    break;
                case TdsType.DecimalN: case TdsType.NumericN:
                    t.Length = Byte(); t.Precision = Byte(); t.Scale = Byte();
                    break;
                case TdsType.DateTime2N:
                    t.Scale = Byte();
                    break;
                case TdsType.NVarChar: case TdsType.NChar: case TdsType.VarChar: case TdsType.Char:
                    // The collation is skipped, so non-Unicode strings are read and written below
                    // as Latin-1 whatever code page it names. SQL Server decodes them by the
                    // collation.
                    t.Length = UShort(); Position += 5; // collation
                    break;
                case TdsType.VarBinary: case TdsType.Binary:
                    t.Length = UShort();
                    break;
                case TdsType.Table:
                    BVarChar(); // database
                    BVarChar(); // schema
                    t.TypeName = BVarChar();
                    ushort count = UShort();
                    t.Columns = new List<TdsType>();
                    for (int i = 0; count != 0xFFFF && i < count; i++)
                    {
                        Position += 6; // user type and flags
                        t.Columns.Add(TypeInfo());
                        BVarChar();
                    }
                    while (Peek() != 0) // optional order and ordering tokens
                    {
                        Byte();
                        Position += UShort() * 3;
                    }
                    Byte();
                    break;
                default:
                    throw new TdsError(8009, String.Format("The stand-in does not support TDS type 0x{0:X2}.", t.Type));
            }
            t.Raw = _data[start..Position];
            return t;
        }

        public object Value(TdsType t)
        {
            if (t.Type == TdsType.Table)
            {
                var rows = new List<object[]>();
                while (Byte() == 1)
                {
                    var row = new object[t.Columns.Count];
                    for (int i = 0; i < row.Length; i++) row[i] = Value(t.Columns[i]);
                    rows.Add(row);
                }
                return rows;
            }
            byte[] bytes;
            if ((t.IsString || t.IsBinary) && t.Length == TdsType.Max)
            {
                if (ULong() == UInt64.MaxValue) return DBNull.Value;
                var plp = new MemoryStream();
                for (uint chunk = UInt(); chunk != 0; chunk = UInt()) plp.Write(Bytes((int)chunk));
                bytes = plp.ToArray();
            }
            else if (t.IsString || t.IsBinary)
            {
                ushort length = UShort();
                if (length == 0xFFFF) return DBNull.Value;
                bytes = Bytes(length);
            }
            else
            {
                bytes = Bytes(Byte());
                if (bytes.Length == 0) return DBNull.Value;
            }
            if (t.IsString) return t.IsUnicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            if (t.IsBinary) return bytes;
            switch (t.Type)
            {
                case TdsType.IntN:
                    return bytes.Length == 1 ? bytes[0] : bytes.Length == 2 ? BitConverter.ToInt16(bytes) :
                        bytes.Length == 4 ? BitConverter.ToInt32(bytes) : (object)BitConverter.ToInt64(bytes);
                case TdsType.BitN:
                    return bytes[0] != 0;
                case TdsType.FloatN:
                    return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : (object)BitConverter.ToDouble(bytes);
                case TdsType.DecimalN: case TdsType.NumericN:
                    var m = new int[3];
                    Buffer.BlockCopy(bytes, 1, m, 0, Math.Min(12, bytes.Length - 1));
                    return new decimal(m[0], m[1], m[2], bytes[0] == 0, t.Scale);
                case TdsType.DateTimeN:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case TdsType.DateTime2N:
                    var time = new byte[8];
                    Array.Copy(bytes, time, bytes.Length - 3);
                    int days = bytes[^3] | bytes[^2] << 8 | bytes[^1] << 16;
                    return DateTime.MinValue.AddDays(days).AddTicks(BitConverter.ToInt64(time) * Pow10(7 - t.Scale));
                default:
                    return new Guid(bytes);
            }
        }

        public static long Pow10(int n)
        {
            long p = 1;
            while (n-- > 0) p *= 10;
            return p;
        }
    }

    class TdsWriter
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public long Length { get { return _buffer.Length; } }
        public byte[] ToArray() { return _buffer.ToArray(); }
        public void Clear() { _buffer.SetLength(0); }
        public TdsWriter Bytes(params byte[] bytes) { _buffer.Write(bytes); return this; }
        public TdsWriter UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }
        public TdsWriter Int(int value) { return Bytes(BitConverter.GetBytes(value)); }
        public TdsWriter ULong(ulong value) { return Bytes(BitConverter.GetBytes(value)); }
        public TdsWriter BVarChar(string s) { return Bytes((byte)s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }
        public TdsWriter UsVarChar(string s) { return UShort(s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }

        // A value in the given type, converted from whatever .NET type MariaDB gave it in.
        public void Value(TdsType t, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (t.IsString || t.IsBinary)
            {
                byte[] bytes = null;
                if (!isNull && t.IsBinary)
                    bytes = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                else if (!isNull)
                {
                    string s = value is byte[] raw ? Encoding.UTF8.GetString(raw) : Text(value);
                    bytes = t.IsUnicode ? Encoding.Unicode.GetBytes(s) : Encoding.Latin1.GetBytes(s);
                }
                if (t.Length == TdsType.Max)
                {
                    if (isNull) { ULong(UInt64.MaxValue); return; }
                    ULong((ulong)bytes.Length);
                    if (bytes.Length > 0) Int(bytes.Length).Bytes(bytes);
                    Int(0);
                }
                else if (isNull) UShort(0xFFFF);
                else
                {
                    if (bytes.Length > t.Length) bytes = bytes[..t.Length];
                    UShort(bytes.Length).Bytes(bytes);
                }
                return;
            }
            if (isNull)
            {
                Bytes(0);
                return;
            }
            switch (t.Type)
            {
                case TdsType.IntN:
                    long n = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    Bytes((byte)t.Length).Bytes(BitConverter.GetBytes(n)[..t.Length]);
                    break;
                case TdsType.BitN:
                    Bytes(1, Convert.ToBoolean(value is string s ? Int64.Parse(s) : value) ? (byte)1 : (byte)0);
                    break;
                case TdsType.FloatN:
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    Bytes((byte)t.Length).Bytes(t.Length == 4 ? BitConverter.GetBytes((float)d) : BitConverter.GetBytes(d));
                    break;
                case TdsType.DecimalN: case TdsType.NumericN:
                    decimal m = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), t.Scale);
                    decimal scaled = Math.Abs(m) * TdsReader.Pow10(t.Scale);
                    var magnitude = new byte[16];
                    Buffer.BlockCopy(Decimal.GetBits(Decimal.Truncate(scaled)), 0, magnitude, 0, 12);
                    Bytes((byte)t.Length, m < 0 ? (byte)0 : (byte)1).Bytes(magnitude[..(t.Length - 1)]);
                    break;
                case TdsType.DateTimeN:
                    DateTime dt = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    Bytes(8).Int((dt.Date - new DateTime(1900, 1, 1)).Days)
                        .Int((int)Math.Round(dt.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                case TdsType.DateTime2N:
                    DateTime dt2 = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    int timeLength = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                    byte[] time = BitConverter.GetBytes(dt2.TimeOfDay.Ticks / TdsReader.Pow10(7 - t.Scale));
                    byte[] days = BitConverter.GetBytes((dt2.Date - DateTime.MinValue).Days);
                    Bytes((byte)(timeLength + 3)).Bytes(time[..timeLength]).Bytes(days[..3]);
                    break;
                default:
                    Bytes(16).Bytes((value is Guid g ? g : new Guid(Text(value))).ToByteArray());
                    break;
            }
        }

        private static string Text(object value)
        {
            return value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    class TdsError : Exception
    {
        public int Number;
        public byte Class;

        public TdsError(int number, string message, byte errorClass = 16) : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }
}
