/*
 * Fluent builder for one Oracle statement at a time: SqlText, Parameters, Paging and
 * OracleOptimizer record state, then a terminal call (Select, Select<T>, Execute, Exists or
 * DataReader) runs it. When both page number and page size are positive, queries are wrapped in a
 * ROWNUM window. For Select(out total), a count query runs first with the same parameters. Every
 * terminal call ends in Dispose, which clears the SQL, parameters, paging and transaction, so each
 * statement must be configured anew.
 */
using System;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Entity;
using Oracle.DataAccess.Client;
using System.Data;

using QWPlatform.OraDataAccess.Provider;
using QWPlatform.DataIntface.Builders;
using QWPlatform.SystemLibrary;

using System.Linq;

using Oracle.DataAccess.Types;
using QWPlatform.DataIntface.Database;
using QWPlatform.SystemLibrary.LogManager;
using QWPlatform.SystemLibrary.Validation.Infrastructure;

namespace QWPlatform.OraDataAccess.Builders
{
    ///<summary>
    ///Sql生成器
    ///</summary>	
    [Serializable]
    public class SqlBuilder : BuilderBase, ISqlBuilder, IDisposable
    {
        #region 分页处理
        string sqlText = "";
        /// <summary>
        /// {0} is the optimizer text, {1} the caller's SQL, {2} the last row and {3} the rows to
        /// skip. Page 3 of size 20 gives Rownum &lt;= 60 and Rowno &gt; 40, which is rows 41 to 60
        /// of the inner result.
        /// </summary>
        private string pageSql = "/*SQL自动生成分页*/ Select * From (Select {0} Rownum As Rowno, Tab.* From ({1}) Tab Where Rownum <= {2}) page1 Where page1.Rowno > {3}";
        #endregion

        public SqlBuilder() {}

        public SqlBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;
        }

        #region Sql构造器
        //设置Sql命令
        public ISqlBuilder SqlText(string sql)
        {
            this.sqlText = sql;
            return this;
        }

        /// <summary>
        /// A name without ':' gets one prefixed. A name already present is skipped silently,
        /// whereas the IDataParameter overloads throw. DateTime values are typed as Oracle Date,
        /// and a null value gets no explicit type.
        /// </summary>
        public ISqlBuilder Parameters(string pName, object value)
        {
            if (!parameters.ContainsKey(pName))
            {
                if (!pName.Contains(":"))
                {
                    pName = ":" + pName;
                }

                OracleParameter para = new OracleParameter(pName, value);
                if (value?.GetType().Name == "DateTime")
                {
                    para.OracleDbType = OracleDbType.Date;
                }
                parameters.Add(pName, para);
            }
            return this;
        }

        /// <summary>
        /// Copies the parameter into a new OracleParameter whose Oracle type comes from
        /// ConvertToOracleDBType. A null argument is ignored, and a duplicate name throws
        /// ArgumentException.
        /// </summary>
        public ISqlBuilder Parameters(IDataParameter para)
        {
            if (para != null)
            {
                if (!parameters.ContainsKey(para.ParameterName))
                {
                    parameters.Add(para.ParameterName, new OracleParameter
                    {
                        ParameterName = para.ParameterName,
                        Value = para.Value,
                        OracleDbType = ConvertToOracleDBType(para.DbType, para.Value)
                    });
                }
                else
                    throw new ArgumentException("参数名称重复:" + para.ParameterName);
            }

            return this;
        }

        /// <summary>
        /// Parameters are added in order, so a duplicate throws after the earlier ones have already
        /// been added.
        /// </summary>
        public ISqlBuilder Parameters(IDataParameter[] paras)
        {
            if (paras != null)
            {
                foreach (IDataParameter p in paras)
                {
                    if (!parameters.ContainsKey(p.ParameterName))
                    {
                        parameters.Add(p.ParameterName, new OracleParameter
                        {
                            ParameterName = p.ParameterName,
                            Value = p.Value,
                            OracleDbType = ConvertToOracleDBType(p.DbType, p.Value)
                        });
                    }
                    else
                        throw new ArgumentException("参数名称重复:" + p.ParameterName);
                }
            }

            return this;
        }
        /// <summary>
        /// Inserted only into the paging template, so it has no effect on unpaged queries. Dispose
        /// does not reset it, so it carries over to later paged queries on this builder.
        /// </summary>
        private string _oracleOptimizer = "";
        public ISqlBuilder OracleOptimizer(string text)
        {
            _oracleOptimizer = text;
            return this;
        }
        /// <summary>
        /// Paging applies only when both values are positive, and startPage counts from 1.
        /// </summary>
        public ISqlBuilder Paging(int startPage, int pageSize)
        {
            this.startPage = startPage;
            this.pageSize = pageSize;
            return this;
        }
        #endregion

        #region IQuerySqlBuilder 成员
        public DataTable Select()
        {
            return Select(false, 0);
        }

        private bool UseTotalPageCount = false;
        /// <summary>
        /// The count runs only when paging is enabled; without paging, total is whatever
        /// _page_total already holds. Dispose clears both this flag and the paging afterwards.
        /// </summary>
        public DataTable Select(out int total)
        {
            this.UseTotalPageCount = true;
            DataTable table = Select(false, 0);
            total = this._page_total;
            return table;
        }


        /// <summary>
        /// Row bounds follow the example at pageSql. When requested, the count query runs before
        /// the page query. A failure in either is wrapped with the page SQL and parameters, and
        /// builder state is reset in finally.
        /// </summary>
        public DataTable Select(bool useCache, int hourTime)
        {
            int startRow = 0;
            int endRow = 0;
            bool enablePaging = false;
            if (startPage > 0 && pageSize > 0)
            {
                endRow = startPage * pageSize;
                startRow = (startPage - 1) * pageSize;
                enablePaging = true;
            }

            OracleParameter[] paras = GetSelectParameters();

            string exeSql = string.Empty;
            string totalSql = string.Empty;
            if (enablePaging)
            {
                exeSql = string.Format(pageSql, _oracleOptimizer, sqlText, endRow, startRow);
                totalSql = string.Format(PAGESQLTOTAL, sqlText);
            }
            else
            {
                exeSql = sqlText;
            }

            try
            {
                if (!string.IsNullOrEmpty(totalSql) && UseTotalPageCount)
                {
                    this._page_total = SelectScalar(totalSql, paras);
                }

                return QueryTable(exeSql, paras);
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", exeSql, exp, string.Empty, paras);
            }
            finally
            {
                this.Dispose();
            }

        }

        /// <summary>
        /// 执行标量查询
        /// </summary>
        /// <returns></returns>
        public T Select<T>()
        {
            OracleParameter[] paras = GetSelectParameters();

            try
            {
                object obj = OracleHelper.ExecuteScalar(oracleProvider.DBConnectionString, CommandType.Text, sqlText, paras);
                // Runs the raw SQL without paging. Null or DBNull gives default(T). A value of
                // another runtime type goes through Convert.ChangeType, for example a decimal read
                // for Select<int>(). An unconvertible value throws and surfaces as
                // DataAccessException.
                if (obj != null && !(obj is DBNull))
                {
                    if (!obj.GetType().Equals(typeof(T)))
                    {
                        return (T)Convert.ChangeType(obj, typeof(T));
                    }
                    else
                    {
                        return (T)obj;
                    }
                }
                else
                    return default(T);
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, exp);
            }
            finally
            {
                this.Dispose();
            }
        }



        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            try
            {
                OracleParameter[] paras = GetSelectParameters();
                int result = 0;

                // Without a transaction the statement runs on its own connection. Otherwise
                // TransObject must be an OracleTransaction; anything else throws and is wrapped in
                // DataAccessException.
                if (trans == null)
                {
                    result = OracleHelper.ExecuteNonQuery(oracleProvider.DBConnectionString, CommandType.Text, sqlText, paras);
                }
                else//外部事务
                {
                    oracleTrans = trans.TransObject as OracleTransaction;
                    if (oracleTrans == null)
                    {
                        throw new Exception("oracle事务为空错误");
                    }
                    result = OracleHelper.ExecuteNonQuery(oracleTrans, CommandType.Text, sqlText, paras);
                }
                return result;
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, exp);
            }
            finally
            {
                this.Dispose();
            }
        }

        public bool Exists()
        {
            OracleParameter[] paras = GetSelectParameters();

            try
            {
                using (OracleDataReader reader = OracleHelper.ExecuteReader(oracleProvider.DBConnectionString, CommandType.Text, sqlText, paras))
                {
                    // Returns true as soon as one row is read; paging is ignored and only the
                    // first row is fetched.
                    if (reader != null && reader.Read())
                    {
                        reader.Close();
                        return true;
                    }
                }

                return false;
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", sqlText, exp);
            }
            finally
            {
                this.Dispose();
            }
        }

        /// <summary>
        /// Uses the same paging and count logic as Select but returns an open reader, which the
        /// caller must close. Dispose in finally only resets builder state.
        /// </summary>
        public IDataReader DataReader()
        {
            int startRow = 0;
            int endRow = 0;
            bool enablePaging = false;
            if (startPage > 0 && pageSize > 0)
            {
                endRow = startPage * pageSize;
                startRow = (startPage - 1) * pageSize;
                enablePaging = true;
            }

            OracleParameter[] paras = GetSelectParameters();

            string exeSql = string.Empty;
            string totalSql = string.Empty;
            if (enablePaging)
            {
                exeSql = string.Format(pageSql, _oracleOptimizer, sqlText, endRow, startRow);
                totalSql = string.Format(PAGESQLTOTAL, sqlText);
            }
            else
            {
                exeSql = sqlText;
            }

            try
            {
                if (!string.IsNullOrEmpty(totalSql) && UseTotalPageCount)
                {
                    this._page_total = SelectScalar(totalSql, paras);
                }
                return OracleHelper.ExecuteReader(oracleProvider.DBConnectionString, CommandType.Text, exeSql, paras);
            }
            catch (Exception exp)
            {
                throw new DataAccessException("执行查询数据异常", exeSql, exp);
            }
            finally
            {
                this.Dispose();
            }
        }
        #endregion


        #region IDisposable 成员

        /// <summary>
        /// Resets per-statement state only. The connection provider and optimizer text remain, so
        /// the same builder can run another statement after a fresh SqlText call.
        /// </summary>
        public void Dispose()
        {
            this.sqlText = string.Empty;
            this.parameters.Clear();
            this.startPage = 0;
            this.pageSize = 0;
            this.UseTotalPageCount = false;
            this.oracleTrans = null;
        }

        #endregion



        public ISqlBuilder PagingColumnName(string colName)
        {
            // Always throws, so this builder cannot be used with a paging column.
            throw new NotImplementedException("Sqlserver专属分页字段");
        }

        /// <summary>
        /// 生成HQL语句至底层
        /// </summary>
        /// <param name="totalSql"></param>
        /// <param name="exeSql"></param>
        private void BuilderSql(out string totalSql, out string exeSql)
        {
            // Computes the same page SQL and count SQL as Select and DataReader, leaving totalSql
            // empty when paging is off.
            totalSql = string.Empty;
            int startRow = 0;
            int endRow = 0;
            bool enablePaging = false;
            if (startPage > 0 && pageSize > 0)
            {
                endRow = startPage * pageSize;
                startRow = (startPage - 1) * pageSize;
                enablePaging = true;
            }

            if (enablePaging)
            {
                exeSql = string.Format(pageSql, _oracleOptimizer, sqlText, endRow, startRow);
                totalSql = string.Format(PAGESQLTOTAL, sqlText);
            }
            else
            {
                exeSql = sqlText;
            }
        }

        /// <summary>
        /// Returns the first table, or null when the dataset is null or has no tables.
        /// </summary>
        private DataTable QueryTable(string sql, OracleParameter[] parameters)
        {
            DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);
            if (ds != null && ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }
    }
}
