/*
 * Assembles an Oracle SELECT from tables, columns, AND and OR conditions, named parameters,
 * grouping, ordering and paging. It runs the result as a DataTable, a scalar, an existence check
 * or a data reader. Each execution path first calls BuilderSqlAndParameters, which turns the
 * collected lists into the SQL text, a matching count query for paging, and the parameter array.
 * Paging wraps the ordered query in ROWNUM filters, and when a total is requested the count query
 * runs before the page itself. Every execution path resets columns, grouping, ordering and paging
 * in a finally block.
 */
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;
using System.Linq;
namespace QWPlatform.OraDataAccess.Builders
{
    /// <summary>
    /// 查询构造器
    /// </summary>
    [Serializable]
    public class SelectBuilder : BuilderBase, ISelectBuilder
    {
        /// <summary>
        /// 使用分页SQL取总页数（select后会增加一个select count(*) from (BaseSQL)的动作）
        /// </summary>
        bool UseTotalPageCount = false;

        public SelectBuilder() { }

        /// <summary>
        /// The connection value is stored through ToString, so any object whose text is a
        /// connection string is accepted.
        /// </summary>
        public SelectBuilder(object conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr.ToString();
        }

        #region ISelectBuilder 成员
        public ISelectBuilder From(string table)
        {
            // Repeated tables are ignored; all tables are comma-joined into the FROM clause, which
            // in SQL is an implicit cross join narrowed by the conditions.
            if (!tables.Contains(table))
            {
                tables.Add(table);
            }
            return this;
        }

        public ISelectBuilder Columns(string columnName)
        {
            // A repeated column is an error here, unlike From, which ignores repeats.
            if (!queryColumns.Contains(columnName))
            {
                queryColumns.Add(columnName);
            }
            else
            {
                throw new DataColumnException("数据列重复异常:" + columnName, "SelectBuilder", new Exception("数据列重复异常：" + columnName));
            }
            return this;
        }

        /// <summary>
        /// 选择列集合
        /// </summary>
        /// <param name="columnNames"></param>
        /// <returns></returns>
        public ISelectBuilder Columns(params string[] columnNames)
        {
            // Every name is checked against the already selected columns before any is added, so a
            // clash leaves the list unchanged.
            columnNames.ToList().ForEach(item =>
            {
                if (queryColumns.Contains(item))
                {
                    throw new DataColumnException("数据列重复异常:" + item, "SelectBuilder", new Exception("数据列重复异常：" + item));
                }
            });
            queryColumns.AddRange(columnNames);
            return this;
        }

        /// <summary>
        /// 查询AND条件,调用此方法需填写字段与参数，没有匹配性的存储方法防止sql注入
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public ISelectBuilder Where(string column)
        {
            // Repeats are ignored without error; the text goes into the SQL verbatim, so values
            // belong in Parameters, not in this string.
            if (!queryAndWhere.Contains(column))
            {
                queryAndWhere.Add(column);
            }
            return this;
        }

        /// <summary>
        /// 查询AND条件
        /// </summary>
        /// <param name="column"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public ISelectBuilder Where(string column, object val)
        {
            // Dots are stripped to form the bind name: column "t.id" gives the condition
            // "t.id=:tid" and the parameter ":tid".
            string pName = column.Replace(".", "");
            Where(string.Format("{0}=:{1}", column, pName));
            Parameters(pName, val);
            return this;
        }

        /// <summary>
        /// 查询OR条件
        /// </summary>
        /// <param name="column"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public ISelectBuilder OrWhere(string column, object val)
        {
            // Uses the same naming as Where, but the condition goes into the OR list, which throws
            // on a repeated condition.
            string pName = column.Replace(".", "");
            OrWhere(string.Format("{0}=:{1}", column, pName));
            Parameters(pName, val);
            return this;
        }

        /// <summary>
        /// 查询OR条件,调用此方法需填写字段与参数，没有匹配性的存储方法防止sql注入
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public ISelectBuilder OrWhere(string column)
        {
            // Unlike the AND variant, a repeated OR condition raises DataColumnException.
            if (!queryOrWhere.Contains(column))
            {
                queryOrWhere.Add(column);
            }
            else
            {
                throw new DataColumnException("数据列重复异常:" + column, "SelectBuilder", new Exception("数据列重复异常：" + column));
            }
            return this;
        }

        /// <summary>
        /// 查询参数
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="val"></param>
        public ISelectBuilder Parameters(string pName, object val)
        {
            if (!parameters.ContainsKey(pName))
            {
                // Names are stored with a leading colon, matching the :name markers the Where
                // overloads write into the SQL.
                if (!pName.Contains(":")) pName = ":" + pName;
                var _p = new OracleParameter(pName, val);
                // DateTime values are bound as Oracle DATE; other values keep the type the driver
                // infers.
                if (val?.GetType().Name == "DateTime")
                {
                    _p.OracleDbType = OracleDbType.Date;
                }
                parameters.Add(pName, _p);
            }
            else
            {
                throw new ArgumentException("查询参数重复异常：" + pName);
            }
            return this;
        }

        /// <summary>
        /// 分组
        /// </summary>
        /// <param name="column"></param>
        public ISelectBuilder GroupBy(string column)
        {
            if (!groupByColumns.Contains(column))
            {
                groupByColumns.Add(column);
            }
            else
            {
                throw new ArgumentException("分组列名重复异常：" + column);
            }
            return this;
        }

        /// <summary>
        /// 排序
        /// </summary>
        /// <param name="column"></param>
        public ISelectBuilder OrderBy(string column)
        {
            // Unlike GroupBy, repeats are not checked; the text is used verbatim in call order, so
            // direction keywords can be included.
            orderByColumns.Add(column);
            return this;
        }

        /// <summary>
        /// 分页
        /// </summary>
        /// <param name="startPage">当前页</param>
        /// <param name="pageSize">每页数量</param>
        public ISelectBuilder Paging(int startPage, int pageSize)
        {
            // startPage counts from 1; paging takes effect only when both values are positive,
            // otherwise the query returns every row.
            this.startPage = startPage;
            this.pageSize = pageSize;
            return this;
        }

        /// <summary>
        /// 执行查询方法
        /// </summary>
        /// <returns></returns>
        public DataTable Select()
        {
            return Select(false, 0);
        }

        /// <summary>
        /// 执行查询方法
        /// </summary>
        /// <returns></returns>
        public DataTable Select(out int total)
        {
            // Sets the flag that makes Select(bool, int) run the count query; total is refreshed
            // only when paging is set, otherwise it returns whatever _page_total already holds.
            UseTotalPageCount = true;
            var result = Select(false, 0);
            total = _page_total;
            return result;
        }

        /// <summary>
        /// 执行查询方法
        /// </summary>
        /// <returns></returns>
        public DataTable Select(bool useCache, int hourTime)
        {
            string sql = string.Empty;
            OracleParameter[] paras;
            string totalSql = string.Empty;
            BuilderSqlAndParameters(out sql, out totalSql, out paras);
            //计算总页数
            if (pageSize > 0 && startPage > 0)
            {
                //增加使用分页SQL取总页数
                if (UseTotalPageCount)
                {
                    // The count runs before the page query because QueryTable's Dispose resets
                    // paging and this flag; both queries share the same parameter array.
                    _page_total = SelectScalar(totalSql, paras);
                }
            }
            return QueryTable(sql, paras);
        }

        /// <summary>
        /// 执行Scalar查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T Select<T>()
        {
            string sql = string.Empty;
            string totalsql = string.Empty;
            OracleParameter[] paras;
            BuilderSqlAndParameters(out sql, out totalsql, out paras);
            // The scalar is the first column of the first row, so this suits a single aggregate
            // column.
            var obj = ExecuteScalar(sql, paras);
            if (obj != null && obj != DBNull.Value)
            {
                try
                {
                    // Oracle NUMBER results typically arrive as decimal, so a request for e.g. int
                    // or long goes through Convert.ChangeType; a failed conversion is logged and
                    // then rethrown.
                    if (!obj.GetType().Equals(typeof(T)))
                    {
                        //自定义处理,已解决返回Int64错误BUG
                        return (T)Convert.ChangeType(obj, typeof(T));
                    }
                    else
                        return (T)obj;
                }
                catch (Exception ex)
                {
                    LogManager.Logger.Instance.Error("查询对象转换出错,Select<T>:", ex);
                    throw ex;
                }
            }
            else
            {
                // A NULL value or an empty result gives default(T).
                return default(T);
            }
        }

        /// <summary>
        /// 判断数据是否存在
        /// </summary>
        /// <returns></returns>
        public bool Exists()
        {
            string sql = string.Empty;
            string totalsql = string.Empty;
            OracleParameter[] paras;
            BuilderSqlAndParameters(out sql, out totalsql, out paras);
            // The full result set is loaded just to test for at least one row.
            var dt = QueryTable(sql, paras);
            if (dt != null && dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// 响应Reader读取方法,建议使用完毕之后关闭DataReader
        /// </summary>
        /// <returns></returns>
        public IDataReader DataReader()
        {
            string sql = string.Empty;
            string totalsql = string.Empty;
            OracleParameter[] paras;
            BuilderSqlAndParameters(out sql, out totalsql, out paras);
            //计算总页数
            if (pageSize > 0 && startPage > 0)
            {
                //增加使用分页SQL取总页数
                if (UseTotalPageCount)
                {
                    _page_total = SelectScalar(totalsql, paras);
                }
            }
            // The reader is returned open; the Dispose in DataReadQuery resets only builder state,
            // not the reader.
            return DataReadQuery(sql, paras);
        }

        /// <summary>
        /// 指定分页主键 自动采用行号分页方式
        /// </summary>
        /// <param name="colName"></param>
        /// <returns></returns>
        public ISelectBuilder PagingColumnName(string colName)
        {
            throw new NotImplementedException("Sqlserver专属分页字段");
        }

        /// <summary>
        /// 清空相关集合
        /// </summary>
        public void Dispose()
        {
            queryColumns.Clear();
            where.Clear();
            queryOrWhere.Clear();
            groupByColumns.Clear();
            orderByColumns.Clear();
            pageSize = 0;
            startPage = 0;
            UseTotalPageCount = false;
        }
        #endregion

        #region 执行
        /// <summary>
        /// 执行查询SQL返回表数据集
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        DataTable QueryTable(string sql, OracleParameter[] parameters)
        {
            try
            {
                // Only the first table of the returned DataSet is used; null is returned when
                // there is none.
                DataSet ds = OracleHelper.ExecuteDataset(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);
                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", sql, ex, string.Empty, parameters);
            }
            finally
            {
                // Runs whether the query succeeded or not, so a failed query also loses its
                // columns, grouping, ordering and paging.
                Dispose();
            }
        }

        /// <summary>
        /// 执行Scalar
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        object ExecuteScalar(string sql, OracleParameter[] parameters)
        {
            try
            {
                return OracleHelper.ExecuteScalar(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", sql, ex, string.Empty, parameters);
            }
            finally
            {
                // Same reset as QueryTable, after the scalar has been read.
                Dispose();
            }
        }
        #endregion

        #region 数据解析
        /// <summary>
        /// 生成SQL
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="totalsql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        void BuilderSqlAndParameters(out string sql, out string totalsql, out OracleParameter[] parameters)
        {
            sql = string.Empty;
            totalsql = string.Empty;
            parameters = null;

            //记录分页起始数据行
            int startRow = 0;
            //记录分页结束数据行
            int endRow = 0;
            bool hasPage = false;
            string tableName = tables.ToSplitString(",");
            string columnName = queryColumns.ToSplitString(",");
            string queryAnd = queryAndWhere.ToSplitString(" AND ");
            string queryOr = queryOrWhere.ToSplitString(" OR ");
            string queryGroup = groupByColumns.ToSplitString(",");
            string queryOrder = orderByColumns.ToSplitString(",");

            //分页情况
            if (startPage > 0 && pageSize > 0)
            {
                // With paging, a bare "*" is qualified with the table text, e.g. "emp" becomes
                // "emp.* ", before the query is nested in the ROWNUM wrapper.
                if (columnName == "*")
                {
                    columnName = tableName + ".* ";
                }
                // Example: startPage 3 and pageSize 10 give endRow 30 and startRow 20; the inner
                // query keeps rows up to 30 and startRow is handed to SELECT_TEXT_PAGE as the
                // lower bound.
                endRow = startPage * pageSize;
                startRow = (startPage - 1) * pageSize;
                hasPage = true;
            }

            sql = string.Format(SELECT_TEXT, columnName, tableName);
            if (!string.IsNullOrEmpty(queryAnd) || !string.IsNullOrEmpty(queryOr))
            {
                sql += " WHERE ";
                if (!string.IsNullOrEmpty(queryAnd) && !string.IsNullOrEmpty(queryOr))
                {
                    // With both lists the clause reads a AND b OR c, which SQL precedence
                    // evaluates as (a AND b) OR c.
                    sql += queryAnd + " OR " + queryOr;
                }
                else if (!string.IsNullOrEmpty(queryAnd))
                {
                    sql += queryAnd;
                }
                else
                {
                    sql += queryOr;
                }

                // The count query copies the statement before GROUP BY and ORDER BY are added;
                // GROUP BY is appended to it below, ORDER BY never is.
                if (hasPage)
                {
                    totalsql += sql;
                }
            }
            else if (hasPage)
            {
                totalsql += sql;
            }
            if (!string.IsNullOrEmpty(queryGroup))
            {
                sql += " GROUP BY " + queryGroup;
                // Grouping is mirrored into the count query so that it counts groups rather than
                // raw rows.
                totalsql += " GROUP BY " + queryGroup;
            }
            if (!string.IsNullOrEmpty(queryOrder))
            {
                sql += " ORDER BY " + queryOrder;
            }

            // ROWNUM <= endRow on the ordered subquery keeps the first endRow rows in that order
            // and exposes their position as rowno; the first_rows hint asks the optimizer to
            // favour returning early rows.
            if (hasPage)
            {
                //排序之后再取行号与行数限制
                sql = string.Format("SELECT /*+ first_rows +*/ ROWNUM AS rowno, Tab.* FROM ({0}) Tab WHERE ROWNUM <={1}", sql, endRow);
                // SELECT_TEXT_PAGE wraps the ROWNUM query with startRow, and PAGESQLTOTAL wraps
                // the unordered copy for counting.
                sql = string.Format(SELECT_TEXT_PAGE, sql, startRow);
                totalsql = string.Format(PAGESQLTOTAL, totalsql);
            }
            // GetSelectParameters supplies the one array used by both the page query and the count
            // query.
            parameters = GetSelectParameters();
        }
        /// <summary>
        /// 执行Reader
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        IDataReader DataReadQuery(string sql, OracleParameter[] parameters)
        {
            try
            {
                return OracleHelper.ExecuteReader(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行查询数据异常", sql, ex);
            }
            finally
            {
                // Dispose runs once the reader has been returned; it clears builder lists and
                // leaves the reader open.
                Dispose();
            }
        }
        #endregion
    }
}
