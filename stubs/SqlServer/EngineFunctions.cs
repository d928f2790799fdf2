// Stand-in for SQL Server (stubs/SqlServer): T-SQL built-ins that SQLite lacks, registered as SQLite
// functions (CHARINDEX, DATALENGTH, NEWID, HASHBYTES, DATEADD/DATEDIFF/DATEPART, CONVERT styles).
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class EngineFunctions
    {
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            foreach (var t in typeof(EngineFunctions).GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                if (typeof(SqliteFunction).IsAssignableFrom(t)) SqliteFunction.RegisterFunction(t);
        }

        private static bool IsNull(object v) { return v == null || v is DBNull; }

        private static string Text(object v)
        {
            if (IsNull(v)) return null;
            if (v is byte[]) return Encoding.Unicode.GetString((byte[])v);
            if (v is double) return FormatReal((double)v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static string FormatReal(double d)
        {
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture);
            return d.ToString("0.###############", CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(object v)
        {
            if (IsNull(v)) return null;
            if (v is DateTime) return (DateTime)v;
            DateTime d;
            if (Values.TryParseDate(Text(v), out d)) return d;
            throw new SqliteException("Conversion failed when converting date and/or time from character string.");
        }

        [SqliteFunction(Name = "TSQL_OBJID", Arguments = 1, FuncType = FunctionType.Scalar)]
        public sealed class ObjId : SqliteFunction
        {
            public override object Invoke(object[] a) { return IsNull(a[0]) ? null : (object)(long)Engine.ObjectId(Text(a[0])); }
        }

        [SqliteFunction(Name = "TSQL_RIGHT", Arguments = 2, FuncType = FunctionType.Scalar)]
        public sealed class Right : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                string s = Text(a[0]);
                int n = Convert.ToInt32(a[1], CultureInfo.InvariantCulture);
                // A negative length gives an empty string here, since Substring then starts at the
                // end; SQL Server raises an error for a negative length.
                return n >= s.Length ? s : s.Substring(s.Length - Math.Max(0, n));
            }
        }

        [SqliteFunction(Name = "CHARINDEX", Arguments = -1, FuncType = FunctionType.Scalar)]
        public sealed class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || IsNull(a[1])) return null;
                int start = a.Length > 2 && !IsNull(a[2]) ? Math.Max(1, Convert.ToInt32(a[2], CultureInfo.InvariantCulture)) : 1;
                string hay = Text(a[1]);
                if (start > hay.Length) return 0L;
                return (long)(hay.IndexOf(Text(a[0]), start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        [SqliteFunction(Name = "DATALENGTH", Arguments = 1, FuncType = FunctionType.Scalar)]
        public sealed class DataLength : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return null;
                if (a[0] is byte[]) return (long)((byte[])a[0]).Length;
                // Every integer counts 4 bytes and every real 8 here, and text 2 bytes per
                // character, where SQL Server gives the declared type's size: 8 for bigint, 1 for
                // tinyint, and 1 byte per character for varchar.
                if (a[0] is long) return 4L;
                if (a[0] is double) return 8L;
                return (long)Text(a[0]).Length * 2;
            }
        }

        [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
        public sealed class NewId : SqliteFunction
        {
            public override object Invoke(object[] a) { return Guid.NewGuid().ToString().ToUpperInvariant(); }
        }

        [SqliteFunction(Name = "HASHBYTES", Arguments = 2, FuncType = FunctionType.Scalar)]
        public sealed class HashBytes : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[1])) return null;
                byte[] data = a[1] is byte[] ? (byte[])a[1] : Encoding.Unicode.GetBytes(Text(a[1]));
                HashAlgorithm h;
                switch (Text(a[0]).ToUpperInvariant())
                {
                    case "MD5": h = MD5.Create(); break;
                    case "SHA1": case "SHA": h = SHA1.Create(); break;
                    case "SHA2_256": h = SHA256.Create(); break;
                    case "SHA2_512": h = SHA512.Create(); break;
                    default: return null;
                }
                using (h) return h.ComputeHash(data);
            }
        }

        /// <summary>varchar text as its bytes (code page 1252, the default collation's).</summary>
        [SqliteFunction(Name = "TSQL_ANSI", Arguments = 1, FuncType = FunctionType.Scalar)]
        public sealed class Ansi : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0]) || a[0] is byte[]) return IsNull(a[0]) ? null : a[0];
                string s = Text(a[0]);
                var b = new byte[s.Length];
                // Each character below 256 becomes its code point and the rest become '?', so the
                // euro sign gives '?' here, while code page 1252 stores it as 0x80.
                for (int i = 0; i < s.Length; i++) b[i] = s[i] < 256 ? (byte)s[i] : (byte)'?';
                return b;
            }
        }

        [SqliteFunction(Name = "TSQL_DATETIME", Arguments = 1, FuncType = FunctionType.Scalar)]
        public sealed class ToDateTime : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return null;
                if (a[0] is long || a[0] is double) return Values.FormatDate(new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(a[0], CultureInfo.InvariantCulture)));
                return Values.FormatDate(Date(a[0]).Value);
            }
        }

        [SqliteFunction(Name = "TSQL_TEXT", Arguments = 1, FuncType = FunctionType.Scalar)]
        public sealed class ToText : SqliteFunction
        {
            public override object Invoke(object[] a) { return Text(a[0]); }
        }

        [SqliteFunction(Name = "TSQL_STYLE", Arguments = 2, FuncType = FunctionType.Scalar)]
        public sealed class Style : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[0])) return null;
                DateTime d;
                if (a[0] is string && Values.TryParseDate((string)a[0], out d))
                {
                    string f;
                    switch (Convert.ToInt32(a[1], CultureInfo.InvariantCulture))
                    {
                        case 101: f = "MM/dd/yyyy"; break;
                        case 103: f = "dd/MM/yyyy"; break;
                        case 104: f = "dd.MM.yyyy"; break;
                        case 108: f = "HH:mm:ss"; break;
                        case 112: f = "yyyyMMdd"; break;
                        case 120: case 20: f = "yyyy-MM-dd HH:mm:ss"; break;
                        case 126: f = "yyyy-MM-ddTHH:mm:ss.fff"; break;
                        case 127: f = "yyyy-MM-ddTHH:mm:ss.fffZ"; break;
                        // Styles not listed, 0 and 100 among them, fall back to yyyy-MM-dd
                        // HH:mm:ss.fff here; SQL Server formats 0 and 100 as "mon dd yyyy
                        // hh:miAM".
                        default: f = "yyyy-MM-dd HH:mm:ss.fff"; break;
                    }
                    return d.ToString(f, CultureInfo.InvariantCulture);
                }
                return Text(a[0]);
            }
        }

        private static string Part(object p)
        {
            switch (Text(p).ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
            }
            // The microsecond, nanosecond, iso_week and tzoffset parts, which SQL Server accepts,
            // raise this error here.
            throw new SqliteException("'" + Text(p) + "' is not a recognized datepart option.");
        }

        [SqliteFunction(Name = "TSQL_DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        public sealed class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[1]) || IsNull(a[2])) return null;
                var d = Date(a[2]).Value;
                double n = Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
                int i = (int)n;
                switch (Part(a[0]))
                {
                    case "year": d = d.AddYears(i); break;
                    case "quarter": d = d.AddMonths(3 * i); break;
                    case "month": d = d.AddMonths(i); break;
                    case "dayofyear": case "day": case "weekday": d = d.AddDays(i); break;
                    case "week": d = d.AddDays(7 * i); break;
                    case "hour": d = d.AddHours(i); break;
                    case "minute": d = d.AddMinutes(i); break;
                    case "second": d = d.AddSeconds(i); break;
                    case "millisecond": d = d.AddMilliseconds(i); break;
                }
                return Values.FormatDate(d);
            }
        }

        [SqliteFunction(Name = "TSQL_DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
        public sealed class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[1]) || IsNull(a[2])) return null;
                var x = Date(a[1]).Value;
                var y = Date(a[2]).Value;
                switch (Part(a[0]))
                {
                    case "year": return (long)(y.Year - x.Year);
                    case "quarter": return (long)((y.Year * 4 + (y.Month - 1) / 3) - (x.Year * 4 + (x.Month - 1) / 3));
                    case "month": return (long)((y.Year * 12 + y.Month) - (x.Year * 12 + x.Month));
                    case "week": return (long)Math.Floor((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7);
                    case "hour": return (long)Math.Floor((new DateTime(y.Year, y.Month, y.Day, y.Hour, 0, 0) - new DateTime(x.Year, x.Month, x.Day, x.Hour, 0, 0)).TotalHours);
                    case "minute": return (long)Math.Floor((y.AddSeconds(-y.Second).AddMilliseconds(-y.Millisecond) - x.AddSeconds(-x.Second).AddMilliseconds(-x.Millisecond)).TotalMinutes);
                    case "second": return (long)Math.Floor((y.AddMilliseconds(-y.Millisecond) - x.AddMilliseconds(-x.Millisecond)).TotalSeconds);
                    case "millisecond": return (long)(y - x).TotalMilliseconds;
                    default: return (long)(y.Date - x.Date).TotalDays;
                }
            }
        }

        [SqliteFunction(Name = "TSQL_DATEPART", Arguments = 2, FuncType = FunctionType.Scalar)]
        public sealed class DatePart : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (IsNull(a[1])) return null;
                var d = Date(a[1]).Value;
                switch (Part(a[0]))
                {
                    case "year": return (long)d.Year;
                    case "quarter": return (long)((d.Month - 1) / 3 + 1);
                    case "month": return (long)d.Month;
                    case "dayofyear": return (long)d.DayOfYear;
                    case "day": return (long)d.Day;
                    case "week": return (long)CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                    // Sunday is fixed as day 1 here, for week as well as weekday; SQL Server
                    // counts this way only under the default DATEFIRST 7, and SET DATEFIRST has no
                    // effect in this stub.
                    case "weekday": return (long)d.DayOfWeek + 1;
                    case "hour": return (long)d.Hour;
                    case "minute": return (long)d.Minute;
                    case "second": return (long)d.Second;
                    default: return (long)d.Millisecond;
                }
            }
        }
    }
}
