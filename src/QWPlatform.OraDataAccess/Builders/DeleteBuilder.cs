/*
 * Builds and runs a parameterised DELETE against one Oracle table. Delete sets the table and each
 * Where call adds a column/value pair. Execute turns the pairs into an AND-joined condition with
 * colon-prefixed binds, formats it into DELETE_TEXT and runs it, either on the connection string
 * or inside the caller's Oracle transaction. Execute clears the table and conditions whether it
 * succeeds or fails, so each deletion must be set up again.
 */
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using System;
using System.Data;
using System.Linq;
namespace QWPlatform.OraDataAccess.Builders
{
    /// <summary>
    /// 删除构造器
    /// </summary>
    [Serializable]
    public class DeleteBuilder : BuilderBase, IDeleteBulider
    {
        #region IDeleteBulider 成员
        public DeleteBuilder() { }

        /// <summary>
        /// Only this constructor creates the provider; the parameterless one does not assign
        /// oracleProvider.
        /// </summary>
        public DeleteBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;
        }

        public IDeleteBulider Delete(string table)
        {
            tableName = table;
            return this;
        }

        public IDeleteBulider Where(string key, object val)
        {
            where.Add(key, val);
            return this;
        }

        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            // Only the keys of where go into the SQL text, joined with AND and marked with ':';
            // the values travel separately as Oracle parameters.
            string whereString = where.Keys.ToList().ToWhereString(" AND ", ":");
            string strSql = String.Format(DELETE_TEXT, tableName, whereString);
            OracleParameter[] parameters = GetCUDParameters();
            try
            {
                if (trans == null)
                {
                    return
                        Provider.OracleHelper.ExecuteNonQuery(oracleProvider.DBConnectionString, CommandType.Text, strSql, parameters);
                }
                // A transaction object that is not an OracleTransaction casts to null and is
                // rejected before anything runs; the catch below then reports it as a
                // DataAccessException.
                oracleTrans = trans.TransObject as OracleTransaction;
                if (oracleTrans == null)
                    throw new Exception("转换oracle事务错误");
                return
                    Provider.OracleHelper.ExecuteNonQuery(oracleTrans, CommandType.Text, strSql, parameters);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("数据表删除错误", tableName, ex, string.Empty, parameters);
            }
            finally
            {
                // Resetting here means a failed delete also loses its table and conditions.
                Dispose();
            }
        }

        public void Dispose()
        {
            tableName = string.Empty;
            where.Clear();
        }
        #endregion
    }
}
