/*
 * Runs commands, stored procedures, bulk inserts and table-change notifications against Oracle
 * through ODP.NET. Every command path goes through Execute. Execute builds a fresh OracleCommand,
 * and PrepareCommand opens the connection if needed, binds parameters by name and attaches any
 * transaction. Execute then runs the caller's delegate and detaches the parameters afterwards. The
 * connection-string overloads own their connection and dispose it, except ExecuteReader and
 * ExecuteProcRefCursor, which hand the open connection on. Registered dependencies live in a
 * static dictionary guarded by a lock, and each forwards its changes to the shared OnTableChange
 * event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.SystemLibrary.LogManager;

namespace QWPlatform.OraDataAccess.Provider
{
    /// <summary>
    /// Oracle数据库操作帮助类(ODP.NET),参数一律按名称绑定
    /// </summary>
    public static class OracleHelper
    {
        #region 表数据变更通知

        /// <summary>
        /// 表数据变更事件(sender为OracleDependency,参数为OracleNotificationEventArgs)
        /// </summary>
        public static event EventHandler OnTableChange;

        /// <summary>
        /// 已注册的监听:连接字符串|表名 → OracleDependency
        /// </summary>
        private static readonly Dictionary<string, OracleDependency> dependencies = new Dictionary<string, OracleDependency>();

        #endregion

        #region 执行命令

        /// <summary>
        /// 准备命令:打开连接,设置事务、命令类型与参数
        /// </summary>
        private static void PrepareCommand(OracleCommand command, OracleConnection connection, OracleTransaction transaction,
            CommandType commandType, string commandText, OracleParameter[] commandParameters)
        {
            // Opening here lets callers pass a closed connection, while an already open one, such
            // as a transaction's, is left as it is.
            DBConnectionProvider.Open(connection);
            command.Connection = connection;
            command.CommandText = commandText;
            command.CommandType = commandType;
            // BindByName makes ODP.NET match parameters by ParameterName instead of by position,
            // so the order of commandParameters need not follow the placeholders in commandText.
            command.BindByName = true;
            // The transaction's connection must be the one passed here; the transaction overloads
            // keep this by passing transaction.Connection.
            if (transaction != null)
            {
                command.Transaction = transaction;
            }
            if (commandParameters != null)
            {
                foreach (OracleParameter p in commandParameters)
                {
                    // A null input value is replaced on the caller's own parameter object so that
                    // it is sent as an explicit SQL NULL. Output and return-value parameters keep
                    // null because the database fills them.
                    if (p.Value == null && (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput))
                    {
                        p.Value = DBNull.Value;
                    }
                    // The caller's parameter objects are added themselves, so output values
                    // written by the database are read back from those same objects.
                    command.Parameters.Add(p);
                }
            }
        }

        /// <summary>
        /// 准备并执行命令,执行后清除命令上的参数(参数对象仍保留输出值)
        /// </summary>
        private static T Execute<T>(OracleConnection connection, OracleTransaction transaction, CommandType commandType, string commandText,
            OracleParameter[] commandParameters, Func<OracleCommand, T> run)
        {
            using (OracleCommand command = new OracleCommand())
            {
                PrepareCommand(command, connection, transaction, commandType, commandText, commandParameters);
                // run receives the prepared command and decides how to execute it, and T follows
                // that choice: an int count, a scalar, a DataSet or a reader.
                T result = run(command);
                // Clearing detaches the caller's parameters from this command so they can be added
                // to another. If run throws, this is skipped, but the using block still disposes
                // the command.
                command.Parameters.Clear();
                return result;
            }
        }

        /// <summary>
        /// 执行非查询命令,返回影响行数
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                // PrepareCommand opens the connection, and the using block closes it after the
                // affected-row count is returned.
                return Execute(connection, null, commandType, commandText, commandParameters, c => c.ExecuteNonQuery());
            }
        }

        /// <summary>
        /// 在事务中执行非查询命令,返回影响行数
        /// </summary>
        public static int ExecuteNonQuery(OracleTransaction transaction, CommandType commandType, string commandText, params OracleParameter[] commandParameters)
        {
            // The command runs on the transaction's connection and inside that session; the caller
            // keeps ownership, and nothing here commits, rolls back or closes.
            if (transaction == null) throw new ArgumentNullException("transaction");
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, c => c.ExecuteNonQuery());
        }

        /// <summary>
        /// 执行查询,返回第一行第一列
        /// </summary>
        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                // By ADO.NET rules ExecuteScalar gives null when there is no row and DBNull.Value
                // when the first column of the first row is NULL.
                return Execute(connection, null, commandType, commandText, commandParameters, c => c.ExecuteScalar());
            }
        }

        /// <summary>
        /// 执行查询,返回数据集
        /// </summary>
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params OracleParameter[] commandParameters)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                return Execute(connection, null, commandType, commandText, commandParameters, c =>
                {
                    DataSet ds = new DataSet();
                    // Fill adds one DataTable per result set to ds. The connection is already
                    // open, so Fill leaves it open, and the outer using closes it.
                    using (OracleDataAdapter adapter = new OracleDataAdapter(c))
                    {
                        adapter.Fill(ds);
                    }
                    return ds;
                });
            }
        }

        /// <summary>
        /// 执行查询,返回DataReader(关闭Reader时关闭连接)
        /// </summary>
        public static OracleDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params OracleParameter[] commandParameters)
        {
            // There is no using here because the connection must outlive this method.
            // CommandBehavior.CloseConnection ties it to the reader, so closing or disposing the
            // reader closes the connection.
            OracleConnection connection = new OracleConnection(connectionString);
            try
            {
                return Execute(connection, null, commandType, commandText, commandParameters, c => c.ExecuteReader(CommandBehavior.CloseConnection));
            }
            catch
            {
                // The connection is closed here only on failure, since then no reader exists to
                // close it.
                connection.Close();
                throw;
            }
        }

        #endregion

        #region 存储过程

        /// <summary>
        /// 执行存储过程,输出参数的值写回参数对象
        /// </summary>
        public static int ExecuteProc(string connectionString, string procName, List<OracleParameter> parameters, OracleTransaction transaction = null)
        {
            // With a transaction the procedure runs on that transaction's connection, which stays
            // with the caller. Without one, a private connection is created and disposed in
            // finally.
            OracleConnection connection = transaction == null ? new OracleConnection(connectionString) : transaction.Connection;
            try
            {
                // ToArray copies the list but not its OracleParameter objects, so output values
                // end up in the caller's parameters. A null list throws NullReferenceException
                // here.
                return Execute(connection, transaction, CommandType.StoredProcedure, procName, parameters.ToArray(), c => c.ExecuteNonQuery());
            }
            finally
            {
                if (transaction == null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// 执行返回游标的存储过程,返回仍打开的连接,游标从输出参数读取,用毕由调用方关闭连接
        /// </summary>
        public static IDbConnection ExecuteProcRefCursor(string connectionString, string procName, List<OracleParameter> parameters, OracleTransaction transaction = null)
        {
            // Unlike ExecuteProc, a successful call does not dispose the connection, because ref
            // cursor output parameters are read from it afterwards; the caller must close the
            // returned connection.
            OracleConnection connection = transaction == null ? new OracleConnection(connectionString) : transaction.Connection;
            try
            {
                Execute(connection, transaction, CommandType.StoredProcedure, procName, parameters.ToArray(), c => c.ExecuteNonQuery());
                return connection;
            }
            catch
            {
                // A failed call disposes the connection only when this method created it; a
                // transaction's connection is left to its owner.
                if (transaction == null)
                {
                    connection.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// 数据库类型名称(USER_ARGUMENTS.DATA_TYPE)转换为OracleDbType
        /// </summary>
        public static OracleDbType GetOraDBType(string typeName)
        {
            // Null becomes an empty name, and surrounding spaces and letter case are ignored, so "
            // number " maps like NUMBER. Any unlisted name falls to Varchar2, for example
            // VARCHAR2, PLS_INTEGER or TIMESTAMP(6) WITH TIME ZONE.
            switch ((typeName ?? string.Empty).Trim().ToUpper())
            {
                // All three numeric names map to Decimal, so INTEGER arguments are bound as
                // decimals.
                case "NUMBER":
                case "INTEGER":
                case "FLOAT":
                    return OracleDbType.Decimal;
                case "BINARY_DOUBLE":
                    return OracleDbType.Double;
                case "BINARY_FLOAT":
                    return OracleDbType.Single;
                case "DATE":
                    return OracleDbType.Date;
                case "TIMESTAMP":
                    return OracleDbType.TimeStamp;
                case "CHAR":
                    return OracleDbType.Char;
                case "NCHAR":
                    return OracleDbType.NChar;
                case "NVARCHAR2":
                    return OracleDbType.NVarchar2;
                case "CLOB":
                    return OracleDbType.Clob;
                case "NCLOB":
                    return OracleDbType.NClob;
                case "BLOB":
                    return OracleDbType.Blob;
                case "RAW":
                    return OracleDbType.Raw;
                case "LONG":
                    return OracleDbType.Long;
                case "REF CURSOR":
                    return OracleDbType.RefCursor;
                case "XMLTYPE":
                    return OracleDbType.XmlType;
                default:
                    return OracleDbType.Varchar2;
            }
        }

        #endregion

        #region 批量导入

        /// <summary>
        /// 批量导入数据表,按列映射写入目标表,返回写入行数
        /// </summary>
        public static int BatchInsert(string connectionString, DataTable dt, string targetTable, List<DataCopyAttribute> attr)
        {
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                // The bulk copy is built on this connection object rather than on a connection
                // string, so the connection is opened first.
                DBConnectionProvider.Open(connection);
                using (OracleBulkCopy bulkCopy = new OracleBulkCopy(connection))
                {
                    bulkCopy.DestinationTableName = targetTable;
                    // All rows go in a single batch. For an empty DataTable this is 0, and the
                    // method returns 0.
                    bulkCopy.BatchSize = dt.Rows.Count;
                    if (attr != null)
                    {
                        // Each mapping pairs a DataTable column name with a target column; with a
                        // null list the bulk copy's default column matching applies.
                        attr.ForEach(a => bulkCopy.ColumnMappings.Add(a.SourceColumn, a.TargetColumn));
                    }
                    bulkCopy.WriteToServer(dt);
                }
            }
            // The count returned is the DataTable's row count, not one reported by the server, and
            // it is reached only if WriteToServer did not throw.
            return dt.Rows.Count;
        }

        #endregion

        #region 数据库连接与表监听

        /// <summary>
        /// 测试能否打开数据库
        /// </summary>
        public static bool OpenDatabase(string connectionString)
        {
            // Any failure, such as a malformed string or an unreachable server, is logged and
            // turned into false instead of being thrown.
            try
            {
                using (OracleConnection connection = new OracleConnection(connectionString))
                {
                    DBConnectionProvider.Open(connection);
                    // State is read inside the using block, before disposing closes the
                    // connection.
                    return connection.State == ConnectionState.Open;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("打开数据库失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 注册表数据变更监听,返回查询ID;已注册时返回原查询ID,isReplace为真时先移除原注册再重新注册
        /// </summary>
        public static int RegisterDependencyTable(string connectionString, string tabName, bool isReplace)
        {
            // The key joins the connection string and the table name. The same table reached
            // through two different connection strings therefore gets two separate registrations.
            string key = connectionString + "|" + tabName;
            // The lock serialises registration and removal on the static dictionary. The nested
            // call to UnRegisterDependencyTable takes the same lock again, which C# allows on the
            // same thread.
            lock (dependencies)
            {
                OracleDependency registered;
                if (dependencies.TryGetValue(key, out registered))
                {
                    if (!isReplace)
                    {
                        // An existing registration is reused, and its first query ID is returned
                        // without contacting the database.
                        return Convert.ToInt32(registered.RegisteredQueryIDs[0]);
                    }
                    UnRegisterDependencyTable(connectionString, tabName);
                }

                // OracleDependency registers this whole-table query, and the registration is only
                // created in the database when the command executes with the dependency attached.
                using (OracleConnection connection = new OracleConnection(connectionString))
                using (OracleCommand command = new OracleCommand("select * from " + tabName, connection))
                {
                    DBConnectionProvider.Open(connection);
                    // AddRowid adds ROWID to the registered query so that change notifications can
                    // report the ROWIDs of the affected rows.
                    command.AddRowid = true;
                    OracleDependency dependency = new OracleDependency(command);
                    // Every dependency forwards to the one static OnTableChange, so each
                    // subscriber sees changes from every registered table. The event is read when
                    // it fires, so later subscribers are reached too.
                    dependency.OnChange += (sender, e) =>
                    {
                        OnTableChange?.Invoke(sender, e);
                    };
                    // Executing the command performs the registration; ExecuteNonQuery is enough
                    // because the rows themselves are not needed.
                    command.ExecuteNonQuery();
                    // The dependency is stored only after execution succeeds, so a failed
                    // registration leaves no entry behind.
                    dependencies[key] = dependency;
                    return Convert.ToInt32(dependency.RegisteredQueryIDs[0]);
                }
            }
        }

        /// <summary>
        /// 取消表数据变更监听
        /// </summary>
        public static bool UnRegisterDependencyTable(string connectionString, string tabName)
        {
            // This must build the same key as RegisterDependencyTable; a different connection
            // string or table spelling finds nothing and returns false.
            string key = connectionString + "|" + tabName;
            lock (dependencies)
            {
                OracleDependency dependency;
                if (!dependencies.TryGetValue(key, out dependency))
                {
                    return false;
                }
                using (OracleConnection connection = new OracleConnection(connectionString))
                {
                    DBConnectionProvider.Open(connection);
                    // RemoveRegistration is given a newly opened connection to the same database
                    // in order to drop the registration on the server.
                    dependency.RemoveRegistration(connection);
                }
                // The entry is removed only after the server call returns. If that call throws,
                // the entry stays and the removal can be tried again.
                dependencies.Remove(key);
                return true;
            }
        }

        #endregion
    }
}
