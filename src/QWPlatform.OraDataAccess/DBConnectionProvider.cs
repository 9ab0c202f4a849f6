/*
 * Opens an Oracle connection unless its state is already Open; every OracleHelper path that opens
 * a connection calls this.
 */
using System.Data;
using Oracle.DataAccess.Client;

namespace QWPlatform.OraDataAccess
{
    /// <summary>
    /// 数据库连接打开处理
    /// </summary>
    public static class DBConnectionProvider
    {
        /// <summary>
        /// 打开连接(已打开的连接不再重复打开)
        /// </summary>
        /// <param name="connection">Oracle连接</param>
        public static void Open(OracleConnection connection)
        {
            // Calling Open on an already open connection would throw InvalidOperationException.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
        }
    }
}
