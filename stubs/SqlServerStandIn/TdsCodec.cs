// Stand-in for SQL Server: the TDS type codec (TYPE_INFO and values) shared by results, parameters
// and bulk load, plus the writer of response tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>One TDS column type: reads and writes its TYPE_INFO and its values.</summary>
    internal sealed class TdsType
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly CultureInfo s_inv = CultureInfo.InvariantCulture;
        private static readonly DateTime s_base = new DateTime(1900, 1, 1);
        public byte Type;
        public int Length;
        public byte Precision;
        public byte Scale;

        public TdsType(byte type, int length, int precision = 0, int scale = 0)
        {
            Type = type;
            Length = length;
            Precision = (byte)precision;
            Scale = (byte)scale;
        }

        private bool IsShort { get { return Type >= 0xA5; } }
        private bool IsPlp { get { return IsShort && Length == 0xFFFF; } }
        private bool HasCollation { get { return Type == 0xE7 || Type == 0xEF || Type == 0xAF || Type == 0xA7; } }

        /// <summary>Maps a declared SQL Server type such as NVarChar(80), NVarChar(-1) or Decimal(18,2); null if unknown.</summary>
        public static TdsType FromSql(string decl)
        {
            Match m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+|max)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
            string n = m.Groups[1].Value.ToLowerInvariant();
            string a = m.Groups[2].Value.ToLowerInvariant();
            // A type written with no length gets 4000 here, so a bare nvarchar means 4000
            // characters and a bare varbinary means max, where SQL Server takes either as length 1
            // in a declaration; only char takes 1 as SQL Server does.
            int len = a.Length == 0 ? 4000 : (a == "max" || a == "-1" ? -1 : Int32.Parse(a));
            switch (n)
            {
                case "nvarchar":
                    return new TdsType(0xE7, len < 0 ? 0xFFFF : len * 2);
                case "char":
                    return new TdsType(0xAF, a.Length == 0 ? 1 : len);
                case "varbinary":
                    return new TdsType(0xA5, len < 0 || a.Length == 0 ? 0xFFFF : len);
                case "int": return new TdsType(0x26, 4);
                case "bigint": return new TdsType(0x26, 8);
                case "smallint": return new TdsType(0x26, 2);
                case "tinyint": return new TdsType(0x26, 1);
                case "bit": return new TdsType(0x68, 1);
                case "float": return new TdsType(0x6D, 8);
                case "datetime": return new TdsType(0x6F, 8);
                case "decimal":
                    int p = a.Length == 0 ? 18 : len;
                    return new TdsType(0x6A, p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17, p, m.Groups[3].Success ? Int32.Parse(m.Groups[3].Value) : 0);
            }
            // Only the names above are known; others that SQL Server accepts, such as varchar,
            // numeric, date, datetime2 or uniqueidentifier, give null here.
            return null;
        }

        /// <summary>The type of a result column known only by its values (as SQLite returns them).</summary>
        public static TdsType FromValues(List<object[]> rows, int i)
        {
            object v = rows.Select(r => r[i]).FirstOrDefault(x => !(x is DBNull));
            bool big = rows.Any(r => r[i] is long && (long)r[i] != (int)(long)r[i]);
            return v is string ? new TdsType(0xE7, 0xFFFF) : v is double ? new TdsType(0x6D, 8) : v is byte[] ? new TdsType(0xA5, 0xFFFF) : new TdsType(0x26, big ? 8 : 4);
        }

        public static TdsType Read(BinaryReader r)
        {
            TdsType t = new TdsType(r.ReadByte(), 0);
            if (t.IsShort)
            {
                t.Length = r.ReadUInt16();
                if (t.HasCollation) r.ReadBytes(5);
            }
            else
            {
                t.Length = r.ReadByte();
                if (t.Type == 0x6A || t.Type == 0x6C)
                {
                    t.Precision = r.ReadByte();
                    t.Scale = r.ReadByte();
                }
            }
            return t;
        }

        public void WriteInfo(BinaryWriter w)
        {
            w.Write(Type);
            if (IsShort)
            {
                w.Write((ushort)Length);
                if (HasCollation) w.Write(Collation);
            }
            else
            {
                // decimals go out with the full length 17, as SqlBulkCopy writes 17 bytes whatever the length says
                w.Write((byte)(Type == 0x6A ? 17 : Length));
                if (Type == 0x6A) { w.Write(Precision); w.Write(Scale); }
            }
        }

        /// <summary>Reads one value; NULL comes back as DBNull.Value.</summary>
        public object ReadValue(BinaryReader r)
        {
            if (IsPlp)
            {
                if (r.ReadUInt64() == UInt64.MaxValue) return DBNull.Value;
                MemoryStream ms = new MemoryStream();
                for (uint n = r.ReadUInt32(); n != 0; n = r.ReadUInt32()) ms.Write(r.ReadBytes((int)n));
                return Decode(ms.ToArray());
            }
            int len = IsShort ? r.ReadUInt16() : r.ReadByte();
            if (IsShort ? len == 0xFFFF : len == 0) return DBNull.Value;
            return Decode(r.ReadBytes(len));
        }

        private object Decode(byte[] b)
        {
            switch (Type)
            {
                case 0x26:
                    return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                case 0x68: return b[0] != 0;
                case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                case 0x6F:
                    return s_base.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                case 0x6A: case 0x6C:
                    byte[] m = new byte[16];
                    Array.Copy(b, 1, m, 0, Math.Min(16, b.Length - 1));
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), b[0] == 0, Scale);
                case 0xE7: case 0xEF: return Encoding.Unicode.GetString(b);
                // Single-byte text is always decoded as Latin-1, where SQL Server uses the code
                // page of the value's collation.
                case 0xA7: case 0xAF: return Encoding.Latin1.GetString(b);
            }
            return b;
        }

        /// <summary>Writes one value (from SQLite or .NET) in this type's encoding.</summary>
        public void WriteValue(BinaryWriter w, object v)
        {
            bool isNull = v == null || v is DBNull;
            if (IsPlp)
            {
                if (isNull) { w.Write(UInt64.MaxValue); return; }
                byte[] d = Encode(v);
                w.Write((ulong)d.Length);
                if (d.Length > 0) { w.Write(d.Length); w.Write(d); }
                w.Write(0);
                return;
            }
            if (isNull)
            {
                if (IsShort) w.Write((ushort)0xFFFF); else w.Write((byte)0);
                return;
            }
            byte[] e = Encode(v);
            if (IsShort) w.Write((ushort)e.Length); else w.Write((byte)e.Length);
            w.Write(e);
        }

        private byte[] Encode(object v)
        {
            switch (Type)
            {
                case 0x26:
                    long x = Convert.ToInt64(v, s_inv);
                    return Length == 1 ? new byte[] { (byte)x } : Length == 2 ? BitConverter.GetBytes((short)x) : Length == 4 ? BitConverter.GetBytes((int)x) : BitConverter.GetBytes(x);
                case 0x68: return new byte[] { (byte)(Convert.ToInt64(v, s_inv) != 0 ? 1 : 0) };
                case 0x6D: return BitConverter.GetBytes(Convert.ToDouble(v, s_inv));
                case 0x6F:
                    DateTime dt = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, s_inv), s_inv);
                    int days = (dt.Date - s_base).Days;
                    long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 25920000) { days++; ticks = 0; }
                    byte[] r = new byte[8];
                    BitConverter.GetBytes(days).CopyTo(r, 0);
                    BitConverter.GetBytes((uint)ticks).CopyTo(r, 4);
                    return r;
                case 0x6A:
                    decimal dec = Math.Round(v is double ? (decimal)(double)v : Convert.ToDecimal(v, s_inv), Scale, MidpointRounding.AwayFromZero);
                    byte[] mag = BigInteger.Abs(new BigInteger(dec * (decimal)Math.Pow(10, Scale))).ToByteArray();
                    byte[] o = new byte[17];
                    o[0] = (byte)(dec < 0 ? 0 : 1);
                    Array.Copy(mag, 0, o, 1, Math.Min(mag.Length, 16));
                    return o;
                case 0xE7: case 0xEF: return Encoding.Unicode.GetBytes(ToText(v));
                case 0xAF: case 0xA7: return Encoding.Latin1.GetBytes(Type == 0xAF ? ToText(v).PadRight(Length) : ToText(v));
            }
            return v as byte[] ?? Encoding.UTF8.GetBytes(ToText(v));
        }

        private static string ToText(object v)
        {
            return v is DateTime ? ((DateTime)v).ToString(DateFormat, s_inv) : v is double ? ((double)v).ToString("R", s_inv) : Convert.ToString(v, s_inv);
        }

        /// <summary>Turns a decoded TDS value into what SQLite stores.</summary>
        public static object ToDb(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString(DateFormat, s_inv);
            if (v is bool) return (bool)v ? 1L : 0L;
            return v ?? DBNull.Value;
        }
    }

    /// <summary>Builds a TDS response (tokens) in memory.</summary>
    internal sealed class TdsWriter
    {
        public readonly MemoryStream Stream = new MemoryStream();
        public readonly BinaryWriter W;

        public TdsWriter()
        {
            W = new BinaryWriter(Stream);
        }

        public void BVarChar(string s)
        {
            W.Write((byte)s.Length);
            W.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>DONE, DONEPROC or DONEINPROC; SqlClient counts rows as affected only when curCmd is not SELECT (0xC1).</summary>
        public void Done(byte token, int status, long count, int curCmd = 0)
        {
            W.Write(token);
            W.Write((ushort)status);
            W.Write((ushort)curCmd);
            W.Write(count);
        }

        public void Error(int number, string message)
        {
            W.Write((byte)0xAA);
            W.Write((ushort)(14 + 2 * message.Length));
            W.Write(number);
            W.Write((byte)1);
            W.Write((byte)16);
            W.Write((ushort)message.Length);
            W.Write(Encoding.Unicode.GetBytes(message));
            W.Write((ushort)0);
            W.Write(1);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            W.Write((byte)0xE3);
            W.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            W.Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        /// <summary>COLMETADATA, the rows and a DONE (MORE|COUNT) with the given token.</summary>
        public void Result(string[] names, TdsType[] types, List<object[]> rows, byte done)
        {
            W.Write((byte)0x81);
            W.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                W.Write(0);
                // Every column is sent as nullable with user type 0, whatever the table declares,
                // where SQL Server reports each column's real nullability.
                W.Write((ushort)1);
                types[i].WriteInfo(W);
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                W.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++) types[i].WriteValue(W, row[i]);
            }
            Done(done, 0x11, rows.Count, 0xC1);
        }
    }
}
