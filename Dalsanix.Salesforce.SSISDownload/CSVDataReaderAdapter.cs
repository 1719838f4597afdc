/*
 * Lets SqlBulkCopy pull rows straight from a header-first CSV reader. The constructor reads the
 * header once and indexes each name by position. After that, Read advances the wrapped reader and
 * every getter works on its current record through GetValue. Column types are not inferred from
 * the data: GetFieldType and GetValue check the decimal set on each call, so AddDecimalOveride
 * must run before the first value is read. Close only sets a flag, so whoever created the
 * CsvReader still has to dispose it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using LumenWorks.Framework.IO.Csv;

namespace Dalsanix.Salesforce.SSISDownload
{
    /// <summary>
    /// Reads a CSV file with headers as an IDataReader, so SqlBulkCopy can load it. Every field is
    /// a string, except the columns named through AddDecimalOveride, which are decimals; an empty
    /// field is DBNull. Column names are matched case-insensitively.
    /// </summary>
    public class CSVDataReaderAdapter : IDataReader
    {
        private readonly CsvReader m_Reader;
        private readonly string[] m_Headers;
        /// <summary>
        /// Header name to zero-based ordinal, for example "Name" gives 1 when the header row is
        /// Id,Name. Lookups ignore case, so "NAME" also gives 1.
        /// </summary>
        private readonly Dictionary<string, int> m_Ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matched against header names while ignoring case, so registering "amount" also covers a
        /// header "Amount".
        /// </summary>
        private readonly HashSet<string> m_Decimals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool m_IsClosed;

        public CSVDataReaderAdapter(CsvReader reader)
        {
            m_Reader = reader;
            m_Headers = reader.GetFieldHeaders();
            for (int i = 0; i < m_Headers.Length; i++)
            {
                // The indexer overwrites rather than adding, so duplicate headers do not throw.
                // For headers Id,ID the name "id" maps to 1.
                m_Ordinals[m_Headers[i]] = i;
            }
        }

        /// <summary>
        /// Reads the named column as a decimal (invariant culture, exponent allowed).
        /// </summary>
        public void AddDecimalOveride(string column)
        {
            m_Decimals.Add(column);
        }

        public int FieldCount
        {
            get { return m_Headers.Length; }
        }

        public object this[int i]
        {
            get { return GetValue(i); }
        }

        public object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public int Depth
        {
            get { return 0; }
        }

        public bool IsClosed
        {
            get { return m_IsClosed; }
        }

        public int RecordsAffected
        {
            get { return -1; }
        }

        public string GetName(int i)
        {
            return m_Headers[i];
        }

        public int GetOrdinal(string name)
        {
            // An unknown name throws KeyNotFoundException from the dictionary, and so does the
            // string indexer, which relies on this lookup.
            return m_Ordinals[name];
        }

        public Type GetFieldType(int i)
        {
            // The type comes from the column's header name alone, so a registered column reports
            // decimal even before any row is read.
            return m_Decimals.Contains(m_Headers[i]) ? typeof(decimal) : typeof(string);
        }

        public string GetDataTypeName(int i)
        {
            return GetFieldType(i).Name;
        }

        public object GetValue(int i)
        {
            string text = m_Reader[i];
            // The empty test runs before parsing, so an empty field in a decimal column yields
            // DBNull instead of a FormatException.
            if (text.Length == 0)
            {
                return DBNull.Value;
            }
            if (m_Decimals.Contains(m_Headers[i]))
            {
                // NumberStyles.Float accepts a sign, a point and an exponent but no group
                // separators: "1.5E3" gives 1500, while "1,500" throws FormatException.
                return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return text;
        }

        public int GetValues(object[] values)
        {
            // Fills only as many slots as both sides allow. With a 3-slot array and 5 fields, it
            // writes values 0 to 2 and returns 3.
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public bool IsDBNull(int i)
        {
            // Uses the same empty-text test as GetValue, so this is true exactly when GetValue
            // returns DBNull.
            return m_Reader[i].Length == 0;
        }

        public bool Read()
        {
            return m_Reader.ReadNextRecord();
        }

        public bool NextResult()
        {
            return false;
        }

        public void Close()
        {
            // Does not close or dispose the wrapped CsvReader, so its owner must dispose it.
            m_IsClosed = true;
        }

        public void Dispose()
        {
            Close();
        }

        public string GetString(int i)
        {
            // The cast throws InvalidCastException on a decimal column or an empty field, because
            // GetValue returns a decimal or DBNull there.
            return (string)GetValue(i);
        }

        public decimal GetDecimal(int i)
        {
            // A text column is parsed with the invariant culture. An empty field is DBNull, which
            // Convert cannot turn into a decimal, so it throws.
            return Convert.ToDecimal(GetValue(i), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int i)
        {
            return Convert.ToBoolean(GetValue(i), CultureInfo.InvariantCulture);
        }

        public byte GetByte(int i)
        {
            return Convert.ToByte(GetValue(i), CultureInfo.InvariantCulture);
        }

        public char GetChar(int i)
        {
            return Convert.ToChar(GetValue(i), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(int i)
        {
            return Convert.ToDateTime(GetValue(i), CultureInfo.InvariantCulture);
        }

        public double GetDouble(int i)
        {
            return Convert.ToDouble(GetValue(i), CultureInfo.InvariantCulture);
        }

        public float GetFloat(int i)
        {
            return Convert.ToSingle(GetValue(i), CultureInfo.InvariantCulture);
        }

        public Guid GetGuid(int i)
        {
            // Goes through GetString, so an empty field throws before Guid.Parse runs.
            return Guid.Parse(GetString(i));
        }

        public short GetInt16(int i)
        {
            return Convert.ToInt16(GetValue(i), CultureInfo.InvariantCulture);
        }

        public int GetInt32(int i)
        {
            return Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
        }

        public long GetInt64(int i)
        {
            return Convert.ToInt64(GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// CSV fields are text: there are no byte, char or nested-reader columns and no schema table.
        /// </summary>
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException();
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException();
        }

        public IDataReader GetData(int i)
        {
            throw new NotSupportedException();
        }

        public DataTable GetSchemaTable()
        {
            throw new NotSupportedException();
        }
    }
}
