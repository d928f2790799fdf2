// Stand-in for SQL Server (stubs/SqlServer): TDS data types. Reads the TYPE_INFO and value of each RPC
// parameter into a CLR value, and writes TYPE_INFO and values of columns and output parameters per SqlKind.
using System;
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads RPC parameters into CLR values and writes column and output values back, but it folds
    /// several SQL Server types into fewer SqlKind values, so a value can come back as a different
    /// type than SQL Server would send, such as datetime2 coming back as datetime.
    /// </summary>
    public static class TdsTypes
    {
        // Type tokens of TDS 7.x.
        private const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Flt4 = 0x3B,
            Money = 0x3C, DateTime = 0x3D, Flt8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F,
            Guid = 0x24, IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F,
            DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Image = 0x22, Text = 0x23, NText = 0x63, Xml = 0xF1;

        private const int PlpLength = 0xFFFF;
        private const ulong PlpNull = 0xFFFFFFFFFFFFFFFF;

        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033 with its flags, sort id 52 (code page 1252).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly Encoding Ansi = GetAnsi();
        private static readonly DateTime DateBase = new DateTime(1900, 1, 1);

        private static Encoding GetAnsi()
        {
            // When code page 1252 is not available, the stub falls back to ISO-8859-1, which maps
            // bytes 0x80 to 0x9F to control characters rather than to the Windows-1252 symbols
            // that SQL Server uses for this collation.
            try { return Encoding.GetEncoding(1252); }
            catch (Exception) { return Encoding.GetEncoding(28591); }
        }

        /// <summary>Reads one parameter of an RPC request: name, status flags, TYPE_INFO and value.</summary>
        public static RpcParameter ReadParameter(TdsReader reader)
        {
            var parameter = new RpcParameter { Name = reader.ReadBVarChar() };
            byte status = reader.ReadByte();
            parameter.IsOutput = (status & 0x01) != 0;
            byte type = reader.ReadByte();
            int maxLength = 0;
            byte scale = 0;
            switch (type)
            {
                case Null: parameter.Kind = SqlKind.Int; return parameter;
                case Int1: case Bit: case Int2: case Int4: case DateTim4: case Flt4: case Money: case DateTime: case Flt8: case Money4: case Int8:
                    maxLength = FixedLength(type);
                    parameter.Kind = KindOf(type, maxLength);
                    parameter.Value = ReadFixed(reader, type, maxLength, 0, 0);
                    return parameter;
                case Guid: case IntN: case BitN: case FltN: case MoneyN: case DateTimN:
                    maxLength = reader.ReadByte();
                    parameter.Kind = KindOf(type, maxLength);
                    int length = reader.ReadByte();
                    parameter.Value = length == 0 ? null : ReadFixed(reader, type, length, 0, 0);
                    return parameter;
                case DecimalN: case NumericN:
                    reader.ReadByte();
                    parameter.Kind = SqlKind.Decimal;
                    parameter.Precision = reader.ReadByte();
                    parameter.Scale = reader.ReadByte();
                    length = reader.ReadByte();
                    parameter.Value = length == 0 ? null : ReadFixed(reader, type, length, parameter.Precision, parameter.Scale);
                    return parameter;
                case DateN:
                    parameter.Kind = SqlKind.Date;
                    length = reader.ReadByte();
                    parameter.Value = length == 0 ? null : (object)System.DateTime.MinValue.AddDays(ReadUInt24(reader));
                    return parameter;
                case DateTime2N: case DateTimeOffsetN:
                    // Both datetime2 and datetimeoffset parameters become SqlKind.DateTime here,
                    // whereas SQL Server keeps each as its own type.
                    parameter.Kind = SqlKind.DateTime;
                    scale = reader.ReadByte();
                    length = reader.ReadByte();
                    parameter.Value = length == 0 ? null : (object)ReadDateTime2(reader, type, length, scale);
                    return parameter;
                case BigVarBinary: case BigBinary: case BigVarChar: case BigChar: case NVarChar: case NChar:
                    maxLength = reader.ReadUInt16();
                    parameter.Kind = KindOf(type, maxLength);
                    bool unicode = type == NVarChar || type == NChar;
                    parameter.Length = maxLength == PlpLength ? -1 : unicode ? maxLength / 2 : maxLength;
                    bool isChar = type != BigVarBinary && type != BigBinary;
                    // The five collation bytes are skipped, and ANSI text is always decoded with
                    // the stub's one fixed code page, whereas SQL Server decodes by the collation
                    // that the client sent.
                    if (isChar) reader.ReadBytes(5);
                    byte[] data;
                    if (maxLength == PlpLength) data = ReadPlp(reader);
                    else
                    {
                        length = reader.ReadUInt16();
                        data = length == 0xFFFF ? null : reader.ReadBytes(length);
                    }
                    parameter.Value = data == null ? null : !isChar ? (object)data : (unicode ? Encoding.Unicode : Ansi).GetString(data);
                    return parameter;
                case Image: case Text: case NText:
                    reader.ReadInt32();
                    parameter.Kind = KindOf(type, 0);
                    if (type != Image) reader.ReadBytes(5);
                    length = reader.ReadInt32();
                    data = length == -1 ? null : reader.ReadBytes(length);
                    parameter.Value = data == null ? null : type == Image ? (object)data : (type == NText ? Encoding.Unicode : Ansi).GetString(data);
                    return parameter;
                case Xml:
                    parameter.Kind = SqlKind.Xml;
                    // For typed XML, the schema collection names are read and dropped, so no
                    // schema validation takes place; SQL Server would validate the value against
                    // that collection.
                    if (reader.ReadByte() != 0)
                    {
                        reader.ReadBVarChar();
                        reader.ReadBVarChar();
                        reader.ReadUsVarChar();
                    }
                    data = ReadPlp(reader);
                    parameter.Value = data == null ? null : Encoding.Unicode.GetString(data).TrimStart('\uFEFF');
                    return parameter;
                default:
                    throw new SqlError(8009, string.Format("The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter \"{0}\": data type 0x{1:X2} is unknown.", parameter.Name, type));
            }
        }

        private static int FixedLength(byte type)
        {
            switch (type)
            {
                case Int1: case Bit: return 1;
                case Int2: return 2;
                case Int4: case DateTim4: case Flt4: case Money4: return 4;
                default: return 8;
            }
        }

        private static SqlKind KindOf(byte type, int length)
        {
            switch (type)
            {
                case Int1: return SqlKind.TinyInt;
                case Int2: return SqlKind.SmallInt;
                case Int4: return SqlKind.Int;
                case Int8: return SqlKind.BigInt;
                case IntN: return length == 1 ? SqlKind.TinyInt : length == 2 ? SqlKind.SmallInt : length == 4 ? SqlKind.Int : SqlKind.BigInt;
                case Bit: case BitN: return SqlKind.Bit;
                case Flt4: return SqlKind.Real;
                case Flt8: return SqlKind.Float;
                case FltN: return length == 4 ? SqlKind.Real : SqlKind.Float;
                case Money: case Money4: case MoneyN: return SqlKind.Money;
                case DateTim4: case DateTime: case DateTimN: return SqlKind.DateTime;
                case Guid: return SqlKind.UniqueIdentifier;
                case BigVarBinary: return SqlKind.VarBinary;
                case BigBinary: return SqlKind.Binary;
                case BigVarChar: return SqlKind.VarChar;
                case BigChar: return SqlKind.Char;
                case NVarChar: return SqlKind.NVarChar;
                case NChar: return SqlKind.NChar;
                case Image: return SqlKind.Image;
                case Text: return SqlKind.Text;
                default: return SqlKind.NText;
            }
        }

        private static object ReadFixed(TdsReader reader, byte type, int length, byte precision, byte scale)
        {
            if (type == DecimalN || type == NumericN)
            {
                // A sign byte, then the magnitude as a little-endian integer.
                bool positive = reader.ReadByte() == 1;
                var parts = new int[4];
                for (int i = 0; i < (length - 1) / 4; i++) parts[i] = reader.ReadInt32();
                // Going through SqlDecimal.Value limits parameters to the range of System.Decimal,
                // so a 38-digit value that SQL Server accepts throws OverflowException here
                // instead.
                return new SqlDecimal(precision, scale, positive, parts).Value;
            }
            switch (KindOf(type, length))
            {
                case SqlKind.TinyInt: return reader.ReadByte();
                case SqlKind.SmallInt: return (short)reader.ReadUInt16();
                case SqlKind.Int: return reader.ReadInt32();
                case SqlKind.BigInt: return reader.ReadInt64();
                case SqlKind.Bit: return reader.ReadByte() != 0;
                case SqlKind.Real: return BitConverter.ToSingle(reader.ReadBytes(4), 0);
                case SqlKind.Float: return BitConverter.ToDouble(reader.ReadBytes(8), 0);
                case SqlKind.Money:
                    if (length == 4) return reader.ReadInt32() / 10000m;
                    long high = reader.ReadInt32();
                    return ((high << 32) | (uint)reader.ReadInt32()) / 10000m;
                case SqlKind.DateTime:
                    if (length == 4) return DateBase.AddDays(reader.ReadUInt16()).AddMinutes(reader.ReadUInt16());
                    int days = reader.ReadInt32();
                    return new SqlDateTime(days, reader.ReadInt32()).Value;
                default: return new System.Guid(reader.ReadBytes(16));
            }
        }

        private static int ReadUInt24(TdsReader reader)
        {
            int lo = reader.ReadUInt16();
            return lo | (reader.ReadByte() << 16);
        }

        private static System.DateTime ReadDateTime2(TdsReader reader, byte type, int length, byte scale)
        {
            int timeLength = length - 3 - (type == DateTimeOffsetN ? 2 : 0);
            long time = 0;
            for (int i = 0; i < timeLength; i++) time |= (long)reader.ReadByte() << (8 * i);
            for (int i = scale; i < 7; i++) time *= 10;
            var value = System.DateTime.MinValue.AddDays(ReadUInt24(reader)).AddTicks(time);
            // The offset is added to the UTC time and then discarded, so a datetimeoffset arrives
            // as wall-clock time without its offset, which SQL Server would keep.
            if (type == DateTimeOffsetN) value = value.AddMinutes((short)reader.ReadUInt16());
            return value;
        }

        /// <summary>Reads a PLP (partially length-prefixed) value: total length, then chunks up to a zero one.</summary>
        private static byte[] ReadPlp(TdsReader reader)
        {
            ulong total = (ulong)reader.ReadInt64();
            if (total == PlpNull) return null;
            using (var data = new System.IO.MemoryStream())
            {
                int chunk;
                while ((chunk = reader.ReadInt32()) != 0) data.Write(reader.ReadBytes(chunk), 0, chunk);
                return data.ToArray();
            }
        }

        /// <summary>Writes TYPE_INFO of a column or output parameter (TEXT/NTEXT/IMAGE only for columns).</summary>
        public static void WriteTypeInfo(TdsStream stream, SqlKind kind, int length, byte precision, byte scale, bool column)
        {
            switch (kind)
            {
                case SqlKind.Int: stream.WriteByte(IntN); stream.WriteByte(4); break;
                case SqlKind.BigInt: stream.WriteByte(IntN); stream.WriteByte(8); break;
                case SqlKind.SmallInt: stream.WriteByte(IntN); stream.WriteByte(2); break;
                case SqlKind.TinyInt: stream.WriteByte(IntN); stream.WriteByte(1); break;
                case SqlKind.Bit: stream.WriteByte(BitN); stream.WriteByte(1); break;
                case SqlKind.Float: stream.WriteByte(FltN); stream.WriteByte(8); break;
                case SqlKind.Real: stream.WriteByte(FltN); stream.WriteByte(4); break;
                case SqlKind.Money: stream.WriteByte(MoneyN); stream.WriteByte(8); break;
                // Every DateTime value, including those read from datetime2 parameters, goes back
                // as the 8-byte legacy datetime, which SqlDateTime rounds to 1/300 second; SQL
                // Server would answer with the value's real type and precision.
                case SqlKind.DateTime: stream.WriteByte(DateTimN); stream.WriteByte(8); break;
                case SqlKind.Date: stream.WriteByte(DateN); break;
                case SqlKind.UniqueIdentifier: stream.WriteByte(Guid); stream.WriteByte(16); break;
                case SqlKind.Xml: stream.WriteByte(Xml); stream.WriteByte(0); break;
                case SqlKind.Decimal:
                    precision = Precision(precision);
                    stream.WriteByte(DecimalN);
                    stream.WriteByte(DecimalLength(precision));
                    stream.WriteByte(precision);
                    stream.WriteByte(Math.Min(scale, precision));
                    break;
                case SqlKind.NText: case SqlKind.Text: case SqlKind.Image:
                    if (!column)
                    {
                        WriteTypeInfo(stream, kind == SqlKind.NText ? SqlKind.NVarChar : kind == SqlKind.Text ? SqlKind.VarChar : SqlKind.VarBinary, -1, 0, 0, false);
                        break;
                    }
                    stream.WriteByte(kind == SqlKind.NText ? NText : kind == SqlKind.Text ? Text : Image);
                    stream.WriteInt32(kind == SqlKind.NText ? 0x7FFFFFFE : 0x7FFFFFFF);
                    if (kind != SqlKind.Image) stream.WriteBytes(Collation);
                    stream.WriteByte(0); // table name: no parts
                    break;
                default:
                    bool unicode = kind == SqlKind.NVarChar || kind == SqlKind.NChar;
                    bool fixedLength = kind == SqlKind.NChar || kind == SqlKind.Char || kind == SqlKind.Binary;
                    int limit = unicode ? 4000 : 8000;
                    bool max = length <= 0 || length > limit;
                    if (max && fixedLength) kind = kind == SqlKind.NChar ? SqlKind.NVarChar : kind == SqlKind.Char ? SqlKind.VarChar : SqlKind.VarBinary;
                    stream.WriteByte(TokenOf(kind));
                    stream.WriteUInt16(max ? PlpLength : unicode ? length * 2 : length);
                    // As with text and ntext above, every character column is announced with the
                    // one fixed Collation, whereas SQL Server reports each column's own collation.
                    if (kind != SqlKind.VarBinary && kind != SqlKind.Binary) stream.WriteBytes(Collation);
                    break;
            }
        }

        private static byte TokenOf(SqlKind kind)
        {
            switch (kind)
            {
                case SqlKind.NVarChar: return NVarChar;
                case SqlKind.NChar: return NChar;
                case SqlKind.VarChar: return BigVarChar;
                case SqlKind.Char: return BigChar;
                case SqlKind.Binary: return BigBinary;
                default: return BigVarBinary;
            }
        }

        private static byte Precision(byte precision) { return precision < 1 || precision > 38 ? (byte)38 : precision; }

        private static byte DecimalLength(byte precision) { return (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17); }

        /// <summary>Writes a value as the TYPE_INFO above announced it, converting the engine's CLR value to the kind.</summary>
        /// <summary>The fixed-length type (INT4, FLT8, ...) that a NOT NULL column of this kind goes as, or 0 where the kind has none.</summary>
        public static byte FixedType(SqlKind kind)
        {
            switch (kind)
            {
                case SqlKind.Int: return Int4;
                case SqlKind.BigInt: return Int8;
                case SqlKind.SmallInt: return Int2;
                case SqlKind.TinyInt: return Int1;
                case SqlKind.Bit: return Bit;
                case SqlKind.Float: return Flt8;
                case SqlKind.Real: return Flt4;
                case SqlKind.Money: return Money;
                case SqlKind.DateTime: return DateTime;
                default: return 0;
            }
        }

        /// <param name="fixedLength">the column went as its FixedType: the value (never null) has no length before it</param>
        public static void WriteValue(TdsStream stream, SqlKind kind, int length, byte precision, byte scale, bool column, object value, bool fixedLength = false)
        {
            if (value == DBNull.Value) value = null;
            switch (kind)
            {
                case SqlKind.Int: WriteFixed(stream, value == null ? null : BitConverter.GetBytes(Convert.ToInt32(value)), fixedLength); return;
                case SqlKind.BigInt: WriteFixed(stream, value == null ? null : BitConverter.GetBytes(Convert.ToInt64(value)), fixedLength); return;
                case SqlKind.SmallInt: WriteFixed(stream, value == null ? null : BitConverter.GetBytes(Convert.ToInt16(value)), fixedLength); return;
                case SqlKind.TinyInt: WriteFixed(stream, value == null ? null : new[] { Convert.ToByte(value) }, fixedLength); return;
                case SqlKind.Bit: WriteFixed(stream, value == null ? null : new[] { (byte)(ToBoolean(value) ? 1 : 0) }, fixedLength); return;
                case SqlKind.Float: WriteFixed(stream, value == null ? null : BitConverter.GetBytes(Convert.ToDouble(value)), fixedLength); return;
                case SqlKind.Real: WriteFixed(stream, value == null ? null : BitConverter.GetBytes(Convert.ToSingle(value)), fixedLength); return;
                case SqlKind.Money:
                    if (value == null) { stream.WriteByte(0); return; }
                    long money = (long)Math.Round(ToDecimal(value) * 10000m);
                    if (!fixedLength) stream.WriteByte(8);
                    stream.WriteInt32((int)(money >> 32));
                    stream.WriteInt32((int)money);
                    return;
                case SqlKind.Decimal:
                    if (value == null) { stream.WriteByte(0); return; }
                    precision = Precision(precision);
                    int places = Math.Min(scale, precision);
                    var number = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Math.Round(ToDecimal(value), Math.Min(places, 28))), precision, places);
                    int size = DecimalLength(precision);
                    stream.WriteByte((byte)size);
                    stream.WriteByte((byte)(number.IsPositive ? 1 : 0));
                    var parts = number.Data;
                    for (int i = 0; i < (size - 1) / 4; i++) stream.WriteInt32(parts[i]);
                    return;
                case SqlKind.DateTime:
                    if (value == null) { stream.WriteByte(0); return; }
                    var dateTime = new SqlDateTime(ToDateTime(value));
                    if (!fixedLength) stream.WriteByte(8);
                    stream.WriteInt32(dateTime.DayTicks);
                    stream.WriteInt32(dateTime.TimeTicks);
                    return;
                case SqlKind.Date:
                    if (value == null) { stream.WriteByte(0); return; }
                    int days = (int)(ToDateTime(value).Date - System.DateTime.MinValue).TotalDays;
                    stream.WriteByte(3);
                    stream.WriteUInt16(days & 0xFFFF);
                    stream.WriteByte((byte)(days >> 16));
                    return;
                case SqlKind.UniqueIdentifier:
                    WriteFixed(stream, value == null ? null : ToGuid(value).ToByteArray());
                    return;
                case SqlKind.Xml:
                    WritePlp(stream, value == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(value)));
                    return;
                case SqlKind.NText: case SqlKind.Text: case SqlKind.Image:
                    byte[] data = ToBytes(kind, value);
                    if (!column)
                    {
                        WritePlp(stream, data);
                        return;
                    }
                    if (data == null) { stream.WriteByte(0); return; }
                    stream.WriteByte(16);
                    // The text pointer and timestamp are sent as zeros, whereas SQL Server sends
                    // values that point to the row's text data.
                    stream.WriteBytes(new byte[16 + 8]); // text pointer and timestamp
                    stream.WriteInt32(data.Length);
                    stream.WriteBytes(data);
                    return;
                default:
                    data = ToBytes(kind, value);
                    bool unicode = kind == SqlKind.NVarChar || kind == SqlKind.NChar;
                    if (length <= 0 || length > (unicode ? 4000 : 8000))
                    {
                        WritePlp(stream, data);
                        return;
                    }
                    if (data == null) { stream.WriteUInt16(0xFFFF); return; }
                    stream.WriteUInt16(data.Length);
                    stream.WriteBytes(data);
                    return;
            }
        }

        private static void WriteFixed(TdsStream stream, byte[] data, bool fixedLength = false)
        {
            if (data == null) { stream.WriteByte(0); return; }
            if (!fixedLength) stream.WriteByte((byte)data.Length);
            stream.WriteBytes(data);
        }

        private static void WritePlp(TdsStream stream, byte[] data)
        {
            if (data == null) { stream.WriteInt64(unchecked((long)PlpNull)); return; }
            stream.WriteInt64(data.Length);
            if (data.Length > 0)
            {
                stream.WriteInt32(data.Length);
                stream.WriteBytes(data);
            }
            stream.WriteInt32(0);
        }

        private static byte[] ToBytes(SqlKind kind, object value)
        {
            if (value == null) return null;
            if (kind == SqlKind.VarBinary || kind == SqlKind.Binary || kind == SqlKind.Image)
            {
                if (value is byte[]) return (byte[])value;
                if (value is System.Guid) return ((System.Guid)value).ToByteArray();
                return Ansi.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }
            string text = value as string ?? (value is byte[] ? Encoding.UTF8.GetString((byte[])value) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            bool unicode = kind == SqlKind.NVarChar || kind == SqlKind.NChar || kind == SqlKind.NText;
            return (unicode ? Encoding.Unicode : Ansi).GetBytes(text);
        }

        private static bool ToBoolean(object value)
        {
            var text = value as string;
            if (text != null) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ToBoolean(value);
        }

        private static decimal ToDecimal(object value)
        {
            var text = value as string;
            return text != null ? decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDecimal(value);
        }

        private static System.DateTime ToDateTime(object value)
        {
            var text = value as string;
            return text != null ? System.DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
        }

        private static System.Guid ToGuid(object value)
        {
            if (value is System.Guid) return (System.Guid)value;
            var bytes = value as byte[];
            return bytes != null ? new System.Guid(bytes) : new System.Guid(Convert.ToString(value));
        }
    }
}
