// Stand-in for ODP.NET (Oracle.DataAccess.Client) over PostgreSQL through Npgsql: bulk copy.
// Writes the DataTable's rows through the column mappings in one transaction, so a failure writes nothing.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleBulkCopyColumnMapping
    {
        public OracleBulkCopyColumnMapping(string sourceColumn, string destinationColumn)
        {
            SourceColumn = sourceColumn;
            DestinationColumn = destinationColumn;
        }

        public string SourceColumn { get; set; }
        public string DestinationColumn { get; set; }
    }

    public sealed class OracleBulkCopyColumnMappingCollection : List<OracleBulkCopyColumnMapping>
    {
        public OracleBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn)
        {
            OracleBulkCopyColumnMapping mapping = new OracleBulkCopyColumnMapping(sourceColumn, destinationColumn);
            Add(mapping);
            return mapping;
        }
    }

    public sealed class OracleBulkCopy : IDisposable
    {
        private readonly OracleConnection connection;

        public OracleBulkCopy(OracleConnection connection)
        {
            this.connection = connection;
        }

        public string DestinationTableName { get; set; }
        /// <summary>
        /// BatchSize is stored but never read in this stub; in ODP.NET it sets how many rows go to
        /// the server per batch.
        /// </summary>
        public int BatchSize { get; set; }
        public OracleBulkCopyColumnMappingCollection ColumnMappings { get; } = new OracleBulkCopyColumnMappingCollection();

        /// <summary>Without mappings, each DataTable column goes to the table column of the same name.</summary>
        public void WriteToServer(DataTable table)
        {
            List<OracleBulkCopyColumnMapping> mappings = ColumnMappings.Count > 0 ? ColumnMappings
                : table.Columns.Cast<DataColumn>().Select(c => new OracleBulkCopyColumnMapping(c.ColumnName, c.ColumnName)).ToList();
            string sql = "INSERT INTO " + DestinationTableName + "(" + string.Join(",", mappings.Select(m => m.DestinationColumn))
                + ") VALUES(" + string.Join(",", mappings.Select((m, i) => "@p" + i)) + ")";
            OracleException.Wrap(() =>
            {
                using (NpgsqlTransaction transaction = connection.Inner.BeginTransaction())
                {
                    foreach (DataRow row in table.Rows)
                    {
                        NpgsqlCommand insert = new NpgsqlCommand(sql, connection.Inner, transaction);
                        for (int i = 0; i < mappings.Count; i++)
                        {
                            insert.Parameters.AddWithValue("p" + i, row[mappings[i].SourceColumn]);
                        }
                        insert.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                return 0;
            });
        }

        public void Dispose() { }
    }
}
