// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no
// registry here serves: the members that CSVDataReaderAdapter calls, reading through CsvHelper.
using System;
using System.Globalization;
using System.IO;

namespace LumenWorks.Framework.IO.Csv
{
    /// <summary>
    /// Reads RFC 4180 records one at a time; with hasHeaders the first record names the fields.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private readonly CsvHelper.CsvReader m_Reader;
        private readonly string[] m_Headers;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            m_Reader = new CsvHelper.CsvReader(reader, CultureInfo.InvariantCulture);
            if (hasHeaders && m_Reader.Read())
            {
                m_Reader.ReadHeader();
                m_Headers = m_Reader.HeaderRecord;
            }
        }

        public int FieldCount
        {
            get { return m_Headers.Length; }
        }

        public string[] GetFieldHeaders()
        {
            return m_Headers;
        }

        public bool ReadNextRecord()
        {
            return m_Reader.Read();
        }

        public string this[int field]
        {
            get { return m_Reader.GetField(field); }
        }

        public void Dispose()
        {
            m_Reader.Dispose();
        }
    }
}
