// Stand-in for SQL Server (stubs/SqlServer): how the engine keeps T-SQL values in SQLite and hands them back.
// Guids are kept as upper-case text, datetimes as 'yyyy-MM-dd HH:mm:ss.fff' text (both compare and sort as text).
using System;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn
{
    internal static class Values
    {
        public static string FormatDate(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss"
        };

        public static bool TryParseDate(string s, out DateTime d)
        {
            s = s.Trim();
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return true;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>A CLR value as it is bound to SQLite.</summary>
        public static object ToSqlite(object v)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is Guid) return v.ToString().ToUpperInvariant();
            if (v is DateTime) return FormatDate((DateTime)v);
            if (v is DateTimeOffset) return FormatDate(((DateTimeOffset)v).UtcDateTime);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is byte || v is short || v is int || v is sbyte || v is ushort || v is uint) return Convert.ToInt64(v);
            if (v is decimal) return (double)(decimal)v;
            if (v is float) return (double)(float)v;
            if (v is char[]) return new string((char[])v);
            return v;
        }

        /// <summary>Converts a value to the CLR type the client expects for a SQL type (null stays null).</summary>
        public static object Coerce(object v, TypeInfo t, bool truncate = false)
        {
            if (v == null || v is DBNull) return null;
            if (t == null) return v;
            try
            {
                switch (t.Kind)
                {
                    case SqlKind.Int: return (int)ToLong(v);
                    case SqlKind.BigInt: return ToLong(v);
                    case SqlKind.SmallInt: return (short)ToLong(v);
                    case SqlKind.TinyInt: return (byte)ToLong(v);
                    case SqlKind.Bit:
                        if (v is bool) return v;
                        // Any other string gives false here, while SQL Server raises a conversion
                        // error for text such as 'abc'.
                        if (v is string) { var s = ((string)v).Trim(); return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
                        return Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
                    case SqlKind.Float: return v is string ? double.Parse((string)v, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    case SqlKind.Real: return v is string ? float.Parse((string)v, CultureInfo.InvariantCulture) : Convert.ToSingle(v, CultureInfo.InvariantCulture);
                    case SqlKind.Decimal:
                    case SqlKind.Money:
                        {
                            decimal d = v is string ? decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture) : v is bool ? ((bool)v ? 1m : 0m) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                            // Math.Round rounds a midpoint to even, so 2.5 into decimal(10,0)
                            // gives 2 here, where SQL Server rounds it away from zero and gives 3.
                            // Nor is the precision checked here, where SQL Server raises an
                            // arithmetic overflow error.
                            return Math.Round(d, t.Scale);
                        }
                    case SqlKind.DateTime:
                    case SqlKind.Date:
                        {
                            DateTime d;
                            if (v is DateTime) d = (DateTime)v;
                            else if (v is string) { if (!TryParseDate((string)v, out d)) throw new SqlError(241, "Conversion failed when converting date and/or time from character string."); }
                            else if (v is DateTimeOffset) d = ((DateTimeOffset)v).DateTime;
                            else d = new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                            // The value keeps all its ticks here, while SQL Server's datetime
                            // rounds to .000, .003 or .007 of a second.
                            return t.Kind == SqlKind.Date ? d.Date : d;
                        }
                    case SqlKind.UniqueIdentifier:
                        if (v is Guid) return v;
                        if (v is byte[] && ((byte[])v).Length == 16) return new Guid((byte[])v);
                        {
                            Guid g;
                            if (Guid.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim(), out g)) return g;
                            throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
                        }
                    case SqlKind.VarBinary:
                    case SqlKind.Binary:
                    case SqlKind.Image:
                        {
                            byte[] b;
                            // A long goes through the four-byte int branch below, so it fails with
                            // error 245 outside the int range, while SQL Server gives eight
                            // big-endian bytes for a bigint.
                            if (v is byte[]) b = (byte[])v;
                            else if (v is Guid) b = ((Guid)v).ToByteArray();
                            else if (v is string) b = Encoding.Unicode.GetBytes((string)v);
                            else if (v is long || v is int) { b = BitConverter.GetBytes(Convert.ToInt32(v)); Array.Reverse(b); }
                            else b = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                            if (truncate && t.Length > 0 && b.Length > t.Length) { var c = new byte[t.Length]; Array.Copy(b, c, c.Length); b = c; }
                            if (truncate && t.Kind == SqlKind.Binary && t.Length > b.Length) { var c = new byte[t.Length]; Array.Copy(b, c, b.Length); b = c; } // binary(n) is zero-padded
                            return b;
                        }
                    default:
                        {
                            string s = ToText(v);
                            if (truncate && t.Length > 0 && s.Length > t.Length) s = s.Substring(0, t.Length);
                            return s;
                        }
                }
            }
            catch (SqlError) { throw; }
            catch (Exception)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + ToText(v) + "' to data type " + t.Name + ".");
            }
        }

        private static long ToLong(object v)
        {
            if (v is long) return (long)v;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is string)
            {
                string s = ((string)v).Trim();
                long l;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                throw new FormatException();
            }
            if (v is double || v is float || v is decimal) return (long)Math.Truncate(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static string ToText(object v)
        {
            if (v == null) return null;
            if (v is string) return (string)v;
            if (v is DateTime) return FormatDate((DateTime)v);
            if (v is Guid) return v.ToString().ToUpperInvariant();
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>The SQL type of a value when nothing declared one.</summary>
        public static TypeInfo TypeOfValue(object v)
        {
            if (v == null) return null;
            if (v is int || v is short || v is byte) return TypeInfo.Of(SqlKind.Int);
            if (v is long) return TypeInfo.Of(SqlKind.BigInt);
            if (v is bool) return TypeInfo.Of(SqlKind.Bit);
            if (v is double || v is float) return TypeInfo.Of(SqlKind.Float);
            if (v is decimal) return TypeInfo.Parse("decimal(38,10)");
            if (v is DateTime) return TypeInfo.Of(SqlKind.DateTime);
            if (v is Guid) return TypeInfo.Of(SqlKind.UniqueIdentifier);
            if (v is byte[]) return TypeInfo.Parse("varbinary(max)");
            return TypeInfo.Parse("nvarchar(max)");
        }

        public static TypeInfo TypeOfKind(SqlKind kind, int length, byte precision, byte scale)
        {
            var t = TypeInfo.Of(kind);
            t.Length = length;
            t.Precision = precision;
            t.Scale = scale;
            return t;
        }
    }
}
