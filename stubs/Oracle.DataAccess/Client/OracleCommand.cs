// Stand-in for ODP.NET (Oracle.DataAccess.Client) over PostgreSQL through Npgsql:
// the command (Oracle SQL rewritten for PostgreSQL, stored procedures run as CALL), the data adapter
// and the command builder that reads a procedure's arguments from USER_ARGUMENTS.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using Oracle.DataAccess.Types;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand() { }

        public OracleCommand(string cmdText, OracleConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; } = string.Empty;
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleConnection Connection { get; set; }
        /// <summary>As in ODP.NET, a command runs in its connection's transaction whatever is set here.</summary>
        public OracleTransaction Transaction { get; set; }
        /// <summary>
        /// BindByName is never read in this stub; parameters reach Npgsql by name either way,
        /// whereas ODP.NET binds them by position unless it is set to true.
        /// </summary>
        public bool BindByName { get; set; }
        public bool AddToStatementCache { get; set; } = true;
        /// <summary>
        /// AddRowid and AddToStatementCache are stored but have no effect here; ODP.NET uses them
        /// to add ROWID to query results and to control statement caching.
        /// </summary>
        public bool AddRowid { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        internal OracleDependency Dependency { get; set; }

        public int ExecuteNonQuery() => Run(cmd => CommandType == CommandType.StoredProcedure ? Call(cmd) : cmd.ExecuteNonQuery());

        public object ExecuteScalar() => Run(cmd => cmd.ExecuteScalar());

        public OracleDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public OracleDataReader ExecuteReader(CommandBehavior behavior) => Run(cmd => new OracleDataReader(cmd.ExecuteReader(behavior)));

        /// <summary>
        /// Dispose is empty in this stub, unlike ODP.NET, where it frees the command's resources.
        /// </summary>
        public void Dispose() { }

        /// <summary>Runs the command on PostgreSQL; a bound OracleDependency registers first.</summary>
        internal T Run<T>(Func<NpgsqlCommand, T> call)
        {
            return OracleException.Wrap(() =>
            {
                Dependency?.Register(this);
                string text = CommandType == CommandType.StoredProcedure ? CallText() : OracleSqlText.Rewrite(CommandText);
                NpgsqlCommand cmd = new NpgsqlCommand(text, Connection.Inner, Connection.ActiveTransaction?.Inner);
                foreach (OracleParameter p in Parameters.Where(p => !p.IsOut))
                {
                    cmd.Parameters.Add(p.ToNpgsql());
                }
                return call(cmd);
            });
        }

        /// <summary>CALL name(arg => :arg, …) with NULL for the OUT arguments.</summary>
        private string CallText()
        {
            IEnumerable<string> args = Parameters.Where(p => p.Direction != ParameterDirection.ReturnValue)
                .Select(p => p.BareName + " => " + (p.IsOut ? "NULL" : ":" + p.BareName));
            return "CALL " + CommandText + "(" + string.Join(", ", args) + ")";
        }

        /// <summary>Runs the CALL and writes the OUT values back into the parameters; ref cursors are fetched inside the call's transaction.</summary>
        private int Call(NpgsqlCommand cmd)
        {
            using (NpgsqlTransaction own = cmd.Transaction == null ? Connection.Inner.BeginTransaction() : null)
            {
                cmd.Transaction = cmd.Transaction ?? own;
                List<Tuple<OracleParameter, object, string>> outs = new List<Tuple<OracleParameter, object, string>>();
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    bool hasRow = reader.Read();
                    for (int i = 0; hasRow && i < reader.FieldCount; i++)
                    {
                        OracleParameter p = Parameters.Find(x => x.Direction != ParameterDirection.Input
                            && string.Equals(x.BareName, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (p != null)
                        {
                            outs.Add(Tuple.Create(p, reader.GetValue(i), reader.GetDataTypeName(i)));
                        }
                    }
                }
                foreach (var (p, value, type) in outs)
                {
                    p.Value = type == "refcursor" && value is string cursor ? new OracleRefCursor(Fetch(cursor, cmd.Transaction)) : ToOracleValue(value);
                }
                own?.Commit();
                return -1;
            }
        }

        private DataTable Fetch(string cursor, NpgsqlTransaction transaction)
        {
            DataTable table = new DataTable();
            string sql = "FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"";
            new NpgsqlDataAdapter(new NpgsqlCommand(sql, Connection.Inner, transaction)).Fill(table);
            return table;
        }

        private static object ToOracleValue(object value)
        {
            switch (value)
            {
                case string s: return new OracleString(s);
                case DateTime d: return new OracleDate(d);
                case byte[] b: return new OracleBinary(b);
                case decimal _:
                case double _:
                case float _:
                case long _:
                case int _:
                case short _:
                    return new OracleDecimal(Convert.ToDecimal(value));
                default: return value;
            }
        }
    }

    public sealed class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand selectCommand;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataSet dataSet) => selectCommand.Run(cmd => new NpgsqlDataAdapter(cmd).Fill(dataSet));

        public void Dispose() { }
    }

    public static class OracleCommandBuilder
    {
        /// <summary>Fills the command's parameters from USER_ARGUMENTS; a name PKG.PROC is procedure PROC of package PKG.</summary>
        public static void DeriveParameters(OracleCommand command)
        {
            string[] names = command.CommandText.ToUpper().Split('.');
            OracleCommand query = new OracleCommand("SELECT argument_name, in_out, data_type FROM user_arguments"
                + " WHERE coalesce(package_name, '') = :pkg AND object_name = :name ORDER BY sequence", command.Connection);
            query.Parameters.Add(new OracleParameter("pkg", names.Length > 1 ? names[0] : string.Empty));
            query.Parameters.Add(new OracleParameter("name", names[names.Length - 1]));
            command.Parameters.Clear();
            using (OracleDataReader reader = query.ExecuteReader())
            {
                while (reader.Read())
                {
                    OracleDbType type;
                    if (!Enum.TryParse(reader.GetString(2).Replace(" ", string.Empty).Replace("_", string.Empty), true, out type))
                    {
                        type = reader.GetString(2) == "NUMBER" ? OracleDbType.Decimal : OracleDbType.Varchar2;
                    }
                    string mode = reader.GetString(1);
                    ParameterDirection direction = mode == "IN" ? ParameterDirection.Input : mode == "OUT" ? ParameterDirection.Output : ParameterDirection.InputOutput;
                    command.Parameters.Add(new OracleParameter(reader.GetString(0), type, direction));
                }
            }
        }
    }
}
