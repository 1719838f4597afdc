/*
 * Copies the index definitions of one SQL Server object onto another table on the same connection.
 * One catalog query returns a row per index column, and the rows are folded into one Index object
 * per index_id. Each Index's CreateIndexQuery output is then executed. The connection is opened if
 * needed and is left open for the caller.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;

using Dalsanix.Salesforce.Tools;
using System.Collections.Generic;

namespace Dalsanix.Salesforce.SSISDownload.SFTableOperations
{
    public static class IndexesReplicator
    {
        /// <summary>
        /// Reads every non-heap index of the object named indexesSource and creates each one on
        /// indexesDestination under the same index name. Indexes with no sys.index_columns rows are
        /// dropped by the inner join and are not copied.
        /// </summary>
        public static void Replicate(SqlConnection conn, string indexesSource, string indexesDestination)
        {
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            SqlCommand cmd = conn.CreateCommand();
            StringBuilder sb = new StringBuilder();

            // In the SQL, "order by 3" sorts by the third column of si.*, which in sys.indexes is
            // index_id, so all rows of one index arrive together in column order. Compression is
            // the highest data_compression across the index's partitions, and isnull makes it 0
            // when there is no partitions row.
            sb.AppendLine("select si.*")
            .AppendLine("	, sic.index_column_id")
            .AppendLine("	, sic.key_ordinal")
            .AppendLine("	, sic.partition_ordinal")
            .AppendLine("	, isnull(sic.is_descending_key,0) is_descending_key")
            .AppendLine("	, isnull(sic.is_included_column,0) is_included_column")
            .AppendLine("	, sc.name column_name")
            .AppendLine("	, sds.name data_space_name")
            .AppendLine("   , isnull(compression,0) compression")
            .AppendLine(" from sys.objects so")
            .AppendLine("  , sys.indexes si LEFT OUTER JOIN ")
            .AppendLine("                   ( select object_id, index_id, MAX(data_compression) compression ")
            .AppendLine("                     FROM sys.partitions where object_id = object_id(@indexesSource) group by object_id,index_id ")
            .AppendLine("                    ) Comp on Comp.object_id= SI.object_id and COMP.index_id = SI.index_id")
            .AppendLine("	, sys.index_columns sic")
            .AppendLine("	, sys.columns sc")
            .AppendLine("	, sys.data_spaces sds")
            .AppendLine("where so.name = @indexesSource")
            .AppendLine("	and so.object_id = si.object_id")
            .AppendLine("	and si.object_id = sic.object_id ")
            .AppendLine("	and si.index_id = sic.index_id")
            .AppendLine("	and sic.object_id = sc.object_id ")
            .AppendLine("	and sc.column_id = sic.column_id ")
            .AppendLine("	and si.data_space_id = sds.data_space_id ")
            .AppendLine("  order by 3,sic.index_column_id");
            cmd.CommandText = sb.ToString();
            // A null source name is sent as DBNull, and "so.name = NULL" matches no rows, so no
            // index is created.
            cmd.Parameters.AddWithValue("@indexesSource", (object)indexesSource ?? DBNull.Value);
            SqlDataReader reader = cmd.ExecuteReader();
            Dictionary<int, Index> dicIndexes = new Dictionary<int, Index>();
            while (reader.Read())
            {
                int index_id = int.Parse(reader["index_id"].ToString());
                // Only the first row of each index sets the index-level options. Later rows for
                // the same index_id only add columns.
                if (!(dicIndexes.ContainsKey(index_id)))
                {
                    Index index = new Index();
                    dicIndexes.Add(index_id, index);
                    index.IndexName = reader["name"].ToString();
                    // The source index name is kept, but the table is the destination table.
                    index.TableName = indexesDestination;

                    index.IsUnique = (bool)reader["is_unique"];
                    index.Clustered = reader["type_desc"].ToString();
                    index.DataSpaceName = reader["data_space_name"].ToString();
                    bool ignore_dup_key = (bool)reader["ignore_dup_key"];
                    int fill_factor = int.Parse(reader["fill_factor"].ToString());
                    bool is_padded = (bool)reader["is_padded"];
                    bool allow_page_locks = (bool)reader["allow_page_locks"];
                    bool allow_row_locks = (bool)reader["allow_row_locks"];
                    // The sys.partitions data_compression number is cast straight onto the
                    // DataCompression enum.
                    DataCompression compression = (DataCompression) int.Parse(reader["compression"].ToString());
                    index.SetRelationalIndexOptions(ignore_dup_key, fill_factor, is_padded, allow_row_locks, allow_page_locks,compression);
                }
                else
                {
                    index_id = int.Parse(reader["index_id"].ToString());
                }
                Index currIndex = dicIndexes[index_id];

                string column_name = reader["column_name"].ToString();

                // A non-zero partition_ordinal marks the partitioning column. If several rows
                // qualify, the last one read wins.
                if (reader["partition_ordinal"].ToString() != "0")
                {
                    currIndex.PartitionColumn = column_name;
                }

                int key_ordinal = int.Parse(reader["key_ordinal"].ToString());
                bool keyDesc = (bool)reader["is_descending_key"];
                bool included_column = (bool)reader["is_included_column"];

                // key_ordinal 0 means the column is not part of the key, as with included columns,
                // so it is not added as a key column.
                if (key_ordinal != 0)
                {
                    currIndex.AddColumn(key_ordinal, column_name, keyDesc);
                }
                if (included_column)
                {
                    currIndex.AddIncludedColumn(column_name);
                }

            }
            // The reader must be closed before the same connection can run the CREATE INDEX
            // commands below. Parameters are cleared because those statements take none.
            reader.Close();
            cmd.Parameters.Clear();
            foreach (Index indexDest in dicIndexes.Values)
            {
                cmd.CommandText = indexDest.CreateIndexQuery();
                // Each index creation is given 300 seconds before the command times out.
                cmd.CommandTimeout = 300;  //5 minutes should be enough time to create an index
                cmd.ExecuteNonQuery();
            }

        }
    }
}
