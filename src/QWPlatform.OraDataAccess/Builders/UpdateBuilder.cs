using System;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Entity;
using Oracle.DataAccess.Client;
using System.Data;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary.LogManager;
using QWPlatform.SystemLibrary;
using System.Linq;

namespace QWPlatform.OraDataAccess.Builders
{
    ///<summary>
    ///Update更新生成器
    ///</summary>
    [Serializable]
    public class UpdateBuilder : BuilderBase, IUpdateBuilder, IDisposable
    {
        public UpdateBuilder() {}

        public UpdateBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;
        }

        #region Update更新器

        public IUpdateBuilder Update(string table)
        {
            this.tableName = table;
            return this;
        }

        //设置要更新的字段,参数化
        public IUpdateBuilder Column(string column, object val)
        {
            columns.Add(column, val);
            return this;
        }

        public IUpdateBuilder Where(string column, object val)
        {
            where.Add(column, val);
            return this;
        }
        #endregion

        #region IUpdateBuilder 成员

        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            string setText = columns.Keys.ToList().ToUpdateSetString(",", ":");
            string whereText = where.Keys.ToList().ToWhereString(columns.Keys.ToList(), " AND ", ":");
            string exeSql = string.Format(UPDATE_TEXT, tableName, setText, whereText);

            OracleParameter[] paras = GetCUDParameters();

            // An update without conditions would touch every row, so it is refused and logged.
            // This returns before the try, so the builder keeps its table and columns.
            if (where.Count == 0)
            {
                LogManager.Logger.Instance.Warn("警告：全表更新,更新未带条件,无法执行, 表名称:【" + tableName + "】，SQL:" + exeSql);
                return 0;
            }

            try
            {
                int result = 0;
                if (trans == null)
                {
                    result = OracleHelper.ExecuteNonQuery(oracleProvider.DBConnectionString, CommandType.Text, exeSql, paras);
                }
                else//外部事务
                {
                    oracleTrans = trans.TransObject as OracleTransaction;
                    if (oracleTrans == null)
                    {
                        throw new Exception("转换oracle事务错误");
                    }
                    result = OracleHelper.ExecuteNonQuery(oracleTrans, CommandType.Text, exeSql, paras);
                }
                return result;
            }
            catch (Exception exp)
            {
                // The table name, SQL and bound parameters go into the exception so the failing
                // statement can be traced.
                throw new DataAccessException("执行更新数据表异常", tableName, exp, exeSql, paras);
            }
            finally
            {
                // This clears columns, conditions and table after every attempt, so the next
                // update starts empty.
                this.Dispose();
            }
        }
        #endregion

        #region IDisposable 成员

        public void Dispose()
        {
            this.columns.Clear();
            this.where.Clear();
            this.tableName = string.Empty;
        }
        #endregion
    }
}
