/*
 * Keeps a process-wide, synchronized table of Oracle parameter arrays, keyed by connection string
 * plus command or procedure name. Every read that hits the cache hands out clones, so callers can
 * set values without altering the stored set. There are two discovery routes. The first asks the
 * driver to derive a procedure's parameters, stores the result and clones it for each caller. The
 * second, the two-string GetSpParameterSet, reads USER_ARGUMENTS on each call and caches nothing.
 * CacheParameterSet and the derive route build keys the same way, connection string, colon, name,
 * so an explicitly cached set is used by the derive route too.
 */
using System;
using System.Data;
using Oracle.DataAccess.Client;
using QWPlatform.SystemLibrary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

 
namespace QWPlatform.OraDataAccess.Provider
{
     /// 存储过程参数缓存
     /// <summary>
     /// OracleProviderParameterCache 类为存储过程参数缓存处理类.
     /// </summary>
    public sealed class OracleProviderParameterCache
    {
        #region Private

         /// 无法实例化类.
         /// <summary>
         /// 初始化 OracleProviderParameterCache 类的新实例.
         /// </summary>
        private OracleProviderParameterCache() { }

         /// 参数缓存哈希表
         /// <summary>
         /// 获取缓存的参数集合的哈希表.
         /// </summary>
        private static System.Collections.Hashtable paramCache = System.Collections.Hashtable.Synchronized(new System.Collections.Hashtable());

         /// 解析存储过程的参数集
         /// <summary>
         /// 解析指定的存储过程需要的参数集
         /// </summary>
         /// <param name="connection"> 一个有效的数据库连接</param>
         /// <param name="spName"> 存储过程名称</param>
         /// <param name="includeReturnValueParameter"> 一个返回值参数是否返回的bool值</param>
         /// <returns>参数集</returns>
        private static OracleParameter[] DiscoverSpParameterSet (OracleConnection connection, string spName, bool includeReturnValueParameter)
        {

            // Argument checks throw ArgumentNullException, even for an empty procedure name.
            if (connection == null) throw new ArgumentNullException ("connection");
            if (spName == null || spName.Length == 0) throw new ArgumentNullException ("spName");
            //создание команды
            OracleCommand cmd = new OracleCommand (spName, connection);
            cmd.CommandType = CommandType.StoredProcedure;
            // Keeps this one-off discovery command out of the driver's statement cache.
            cmd.AddToStatementCache = false;
            #region 第一次以外绑定参数需要采用以下方式，不然运行效率会非常低
            
            cmd.BindByName = true;

            #endregion

            // The connection is opened only for DeriveParameters and closed right after, so the
            // caller receives it closed.
            DBConnectionProvider.Open(connection);
            //запрос параметров для хранимой процедуры
            OracleCommandBuilder.DeriveParameters(cmd);
            connection.Close();

            // The return-value parameter is dropped only when it is the first entry. For example,
            // a function with two arguments yields three derived parameters, and two remain when
            // includeReturnValueParameter is false.
            if (!includeReturnValueParameter && cmd.Parameters.Count > 0 && cmd.Parameters[0].Direction == ParameterDirection.ReturnValue)
            {
                cmd.Parameters.RemoveAt(0);
            }

            OracleParameter[] discoveredParameters = new OracleParameter[cmd.Parameters.Count];
            //копирование параметров
            cmd.Parameters.CopyTo(discoveredParameters,0);
            foreach (OracleParameter parameter in discoveredParameters)
            {
                // Values are reset to DBNull so the cached template carries no data; callers fill
                // values on their clones.
                parameter.Value = DBNull.Value;
            }
            return discoveredParameters;
        }

         /// 克隆参数集 
         /// <summary>
         /// 克隆参数集.
         /// </summary>
         /// <param name="originalParameters"> 需要克隆的原参数集</param>
         /// <returns>克隆后的参数集</returns>
        private static OracleParameter[] CloneParameters (OracleParameter[] originalParameters)
        {
            OracleParameter[] clonedParameters = new OracleParameter[originalParameters.Length];

            for (int i=0, j=originalParameters.Length; i < j; i++)
            {
                // Each parameter is cloned on its own, so the returned array and its elements are
                // separate from the cached ones.
                clonedParameters[i] = (OracleParameter)originalParameters[i].Clone();
            }
            return clonedParameters;
        }

        #endregion

        #region CacheParameterSet, GetCachedParameterSet, GetSpParameterSet

         /// 增加参数组到缓存
         /// <summary>
         /// 将参数集合添加到参数缓存
         /// </summary>
         /// <param name="connectionString">一个有效的数据库连接字符串</param>
         /// <param name="commandText">SQL语句或者存储过程名称</param>
         /// <param name="commandParameters">需要缓存的参数集</param>
        public static void CacheParameterSet (string connectionString, string commandText, params OracleParameter[] commandParameters)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException ("connectionString");
            if (commandText == null || commandText.Length == 0) throw new ArgumentNullException ("commandText");

            // For connection string "cs" and command text "PROC", the key is "cs:PROC", the same
            // key the derive route builds when the return value is not requested.
            string hashKey = connectionString + ":" + commandText;

            // Replaces any existing entry for the key; the array is stored as given, not cloned.
            paramCache [hashKey] = commandParameters;
        }

         /// 获取缓存的参数集
         /// <summary>
         /// 获取被缓存的参数集.
         /// </summary>
         /// <param name="connectionString"> 一个有效的数据库连接字符串</param>
         /// <param name="commandText"> SQL语句或者存储过程名称</param>
         /// <returns>缓存的参数集</returns>
        public static OracleParameter[] GetCachedParameterSet (string connectionString, string commandText)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException ("connectionString");
            if (commandText == null || commandText.Length == 0) throw new ArgumentNullException ("commandText");

            string hashKey = connectionString + ":" + commandText;

            // Null is returned when nothing is stored under the key or when the stored value is
            // not an OracleParameter array.
            OracleParameter[] cachedParameters = paramCache[hashKey] as OracleParameter[];
            if (cachedParameters == null)
            {
                return null;
            }
            else
            {
                return CloneParameters (cachedParameters);
            }
        }
        /// <summary>
        /// Builds parameters from the USER_ARGUMENTS dictionary view of the connected user, opening
        /// its own connection each time. Nothing is cached, and Value is not set on the results.
        /// </summary>
        public static OracleParameter[] GetSpParameterSet(string connectionString, string spName)
        {
            string objOwner = string.Empty;
            string objName = string.Empty;
            bool hasOwner = false;
            StringBuilder sqlSB = new StringBuilder();
            sqlSB.Append("SELECT U.ARGUMENT_NAME 参数,");
            sqlSB.Append("          U.IN_OUT 参数方向,");
            sqlSB.Append("             U.DATA_TYPE 参数类型,");
            sqlSB.Append("          U.POSITION 参数位置");
            sqlSB.Append("       FROM USER_ARGUMENTS U");
            sqlSB.Append("        ");
            string sql;
            if (spName.Contains("."))
            {
                // Only the first two dot-separated parts are used: "pkg.proc" queries package
                // "PKG" and object "PROC", because both are uppercased before binding.
                string[] arr = spName.Split(new char[] { '.' });
                objOwner = arr[0].Trim();
                objName = arr[1].Trim();

                hasOwner = true;
                sqlSB.Append(" WHERE U.PACKAGE_NAME = :packageName ");
            }
            else
            {
                // Without a dot, only standalone procedures (no package) match.
                sqlSB.Append(" WHERE U.PACKAGE_NAME IS NULL ");
                objName = spName;
            }

            sqlSB.Append("    AND  U.OBJECT_NAME = :objectName AND ARGUMENT_NAME IS NOT NULL");
            // No overload filter is applied, so arguments of every overload of the name are
            // returned in one list, ordered by overload and then sequence.
            sqlSB.Append(" ORDER BY U.PACKAGE_NAME, U.OBJECT_NAME, U.OVERLOAD, U.SEQUENCE");
            sql = sqlSB.ToString();
            using (OracleConnection conn = new OracleConnection(connectionString))
            {
                DBConnectionProvider.Open(conn);

                var ds = new DataSet();
                using (OracleCommand cmd = new OracleCommand(sql, conn))
                {
                    cmd.BindByName = true;
                    if (hasOwner)
                    {
                        cmd.Parameters.Add("packageName", OracleDbType.Varchar2).Value = objOwner.ToUpper();
                    }
                    cmd.Parameters.Add("objectName", OracleDbType.Varchar2).Value = objName.ToUpper();
                    using (OracleDataAdapter adapter = new OracleDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }
                if (ds != null && ds.Tables.Count > 0)
                {
                    var dt = ds.Tables[0];
                    List<OracleParameter> parameters = new List<OracleParameter>();
                    foreach (DataRow row in dt.Rows)
                    {
                        var name = row.GetValueByName<string>("参数");
                        var inOut = row.GetValueByName<string>("参数方向");
                        var type = row.GetValueByName<string>("参数类型");

                        OracleParameter para = new OracleParameter();
                        para.ParameterName = name;
                        // "IN" maps to Input and "OUT" to Output; any other value becomes
                        // InputOutput.
                        para.Direction = inOut == "IN" ? ParameterDirection.Input : inOut == "OUT" ? ParameterDirection.Output : ParameterDirection.InputOutput;
                        para.OracleDbType = OracleHelper.GetOraDBType(type);
                        parameters.Add(para);
                    }
                    // An empty result table gives an empty array rather than null.
                    return parameters.ToArray();
                }
            }
            // Reached only when the DataSet has no table.
            return null;
        }

         /// 从数据库中解析存储过程的参数集
         /// <summary>
         /// 从数据库中解析存储过程的参数集.
         /// </summary>
         /// <param name="connectionString">一个有效的数据库连接字符串</param>
         /// <param name="spName"> 存储过程名称</param>
         /// <param name="includeReturnValueParameter">一个返回值参数是否返回的bool值</param>
         /// <returns>解析得到的参数集</returns>
        public static OracleParameter[] GetSpParameterSet (string connectionString, string spName, bool includeReturnValueParameter)
        {
            if (connectionString == null || connectionString.Length == 0) throw new ArgumentNullException ("connectionString");
            if (spName == null || spName.Length == 0) throw new ArgumentNullException ("spName");

            // The connection is created here only to carry the string; the internal routine opens
            // and closes it, and the using block disposes it.
            using (OracleConnection connection = new OracleConnection(connectionString))
            {
                return GetSpParameterSetInternal (connection, spName, includeReturnValueParameter);
            }
        }

         /// 获取存储过程的参数集 
         /// <summary>
         /// 获取存储过程的参数集.
         /// </summary>
         /// <param name="connection">一个有效的数据库连接</param>
         /// <param name="spName">存储过程名称</param>
         /// <returns>参数集</returns>
        internal static OracleParameter[] GetSpParameterSet (OracleConnection connection, string spName)
        {
            // Leaves out the return-value parameter.
            return GetSpParameterSet (connection, spName, false);
        }

         /// 获取存储过程的参数集 
         /// <summary>
         /// 获取存储过程的参数集(使用连接对象).
         /// </summary>
         /// <param name="connection"> 一个已存在的数据库连接</param>
         /// <param name="spName"> 存储过程名称</param>
         /// <param name="includeReturnValueParameter"> 一个返回值参数是否返回的bool值</param>
         /// <returns>参数集</returns>
        internal static OracleParameter[] GetSpParameterSet(OracleConnection connection, string spName, 
            bool includeReturnValueParameter)
        {
            if (connection == null) throw new ArgumentNullException ("connection");
            // Works on a clone, so the caller's connection object is never opened or closed by
            // discovery.
            using (OracleConnection clonedConnection = (OracleConnection)connection.Clone())
            {
                return GetSpParameterSetInternal (clonedConnection, spName, includeReturnValueParameter);
            }
        }

         /// [内部]获取存储过程的参数集 
         /// <summary>
         /// [内部]获取存储过程的参数集.
         /// </summary>
         /// <param name="connection"> 一个有效的数据库连接</param>
         /// <param name="spName"> 存储过程名称</param>
         /// <param name="includeReturnValueParameter"> 一个返回值参数是否返回的bool值</param>
         /// <returns>参数集</returns>
        private static OracleParameter[] GetSpParameterSetInternal(OracleConnection connection, string spName, 
            bool includeReturnValueParameter)
        {
            if (connection == null) throw new ArgumentNullException ("connection");
            if (spName == null || spName.Length == 0) throw new ArgumentNullException ("spName");

            //生成hash，并查找缓存
            string hashKey = connection.ConnectionString + ":" + spName + (includeReturnValueParameter ? ":include ReturnValue Parameter" : "");

            // A cache miss runs discovery once per key. Two threads missing together may both
            // discover, and the last one stored wins. Including the return value adds ":include
            // ReturnValue Parameter" to the key, so both variants are cached separately.
            OracleParameter[] cachedParameters = paramCache[hashKey] as OracleParameter[];
            if (cachedParameters == null)
            {
                //一次性解析存储过程的参数集
                OracleParameter[] spParameters = DiscoverSpParameterSet (connection, spName, includeReturnValueParameter);

                paramCache [hashKey] = spParameters;

                cachedParameters = spParameters;
            }

            // Cloned on the hit path and on the first discovery alike, so the stored array never
            // leaves this class.
            return CloneParameters (cachedParameters);
        }

        #endregion
    }
}
