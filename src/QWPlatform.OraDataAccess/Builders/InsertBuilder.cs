/*
 * Builds a single-row INSERT, or an Oracle MERGE that updates a matching row or else inserts it,
 * and runs it with or without the caller's transaction. Column collects column/value pairs,
 * MergeOnColumn names the columns matched between target and incoming row, and UpdateColumn names
 * the columns overwritten on a match. Execute chooses MERGE only when both merge lists are
 * non-empty, and both adders keep the two lists disjoint. Execute clears all collected state in
 * its finally block. A separate bulk path copies a DataTable into a target table through
 * OracleHelper.
 */
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace QWPlatform.OraDataAccess.Builders
{
    /// <summary>
    /// 插入构造器
    /// </summary>
    [Serializable]
    public class InsertBuilder : BuilderBase, IInsertBuilder
    {
        /// <summary>
        /// Columns written in the WHEN MATCHED branch; each must already have been registered
        /// through Column.
        /// </summary>
        List<string> _mergeUpdateColumns = new List<string>();
        /// <summary>
        /// Columns compared in the ON clause between target T1 and the one-row source T2.
        /// </summary>
        List<string> _mergeWhereColumns = new List<string>();

        /// <summary>
        /// Placeholders: {0} table, {1} source columns selected from dual, {2} ON condition, {3}
        /// SET list, {4} insert clause without INTO.
        /// </summary>
        string mergeSql = "/*自动生成脚本，合并更新或插入*/ MERGE INTO {0} T1 USING(SELECT {1} FROM dual) T2 ON({2}) WHEN MATCHED THEN     UPDATE SET {3} WHEN NOT MATCHED THEN   {4}";

        #region IInsertBuilder 成员
        public InsertBuilder() { }

        public InsertBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;
        }

        public IInsertBuilder Insert(string table)
        {
            tableName = table;
            return this;
        }

        public IInsertBuilder Column(string column, object val)
        {
            // A repeated column keeps its first value; later values are dropped without error.
            if (!columns.ContainsKey(column))
            {
                columns.Add(column, val);
            }
            return this;
        }

        public IInsertBuilder UpdateColumn(string column)
        {
            // Repeats and columns not yet passed to Column are ignored, so Column must be called
            // first; a column already used as a merge condition raises ArgsException.
            if (!_mergeUpdateColumns.Contains(column) && columns.ContainsKey(column))
            {
                if (_mergeWhereColumns.Contains(column))
                {
                    throw new ArgsException("合并表的条件列:" + column + ",不允许同时存在于更新列中", "MergeUpdateColumn");
                }
                _mergeUpdateColumns.Add(column);
            }
            return this;
        }

        public IInsertBuilder MergeOnColumn(string column)
        {
            // Unlike UpdateColumn, this does not require the column to have been passed to Column
            // first.
            if (!_mergeWhereColumns.Contains(column))
            {
                if (_mergeUpdateColumns.Contains(column))
                {
                    throw new ArgsException("合并表的条件列:" + column + ",不允许同时存在于更新列中", "MergeOnColumn");
                }
                _mergeWhereColumns.Add(column);
            }
            return this;
        }

        public int Execute()
        {
            return Execute(null);
        }

        public int Execute(ITransaction trans)
        {
            string column = columns.Keys.ToList().ToSplitString(",");
            string val = columns.Keys.ToList().ToSplitString(",", ":");

            string strSql = string.Empty;

            // Example: Column("ID",1), Column("NAME","x"), MergeOnColumn("ID"),
            // UpdateColumn("NAME") gives USING(SELECT :ID as ID FROM dual) T2 ON( T1.ID = T2.ID)
            // and UPDATE SET NAME=:NAME, with the insert branch covering ID and NAME.
            if (_mergeWhereColumns.Count > 0 && _mergeUpdateColumns.Count > 0)
            {
                List<string> usingColumns = new List<string>();
                List<string> updateColumns = new List<string>();
                _mergeWhereColumns.ForEach(c =>
                {
                    usingColumns.Add(":" + c + " as " + c);
                });
                _mergeUpdateColumns.ForEach(c =>
                {
                    updateColumns.Add(c + "=:" + c);
                });
                //条件列
                List<string> onColumns = new List<string>();
                _mergeWhereColumns.ForEach(c =>
                {
                    onColumns.Add(string.Format(" T1.{0} = T2.{0}", c));
                });
                var strUsingColumn = usingColumns.ToSplitString(",");
                var strOnCondition = onColumns.ToSplitString(" AND ");
                var strUpdateCondition = updateColumns.ToSplitString(",");
                // INSERT_TEXT is formatted with an empty table name and then has " INTO " removed,
                // because inside MERGE the target is already named by MERGE INTO.
                string strInsertSql = string.Format(INSERT_TEXT, string.Empty, column, val);
                //移除插入信息的into 
                strInsertSql = strInsertSql.Replace(" INTO ", " ");
                strSql = string.Format(mergeSql, tableName, strUsingColumn, strOnCondition, strUpdateCondition, strInsertSql);
            }
            else
            {
                strSql = string.Format(INSERT_TEXT, tableName, column, val);
            }
            OracleParameter[] parameters = GetCUDParameters();
            try
            {
                if (trans == null)
                {
                    return Provider.OracleHelper.ExecuteNonQuery(oracleProvider.DBConnectionString, CommandType.Text, strSql, parameters);
                }
                // A transaction object that is not an OracleTransaction is rejected here and
                // rewrapped by the catch as DataAccessException.
                oracleTrans = trans.TransObject as OracleTransaction;
                if (oracleTrans == null)
                    throw new Exception("转换oracle事务错误");
                return Provider.OracleHelper.ExecuteNonQuery(oracleTrans, CommandType.Text, strSql, parameters);
            }
            catch (Exception ex)
            {
                throw new DataAccessException("插入数据表异常", tableName, ex, strSql, parameters);
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// 批量提交
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="targetTable"></param>
        /// <returns></returns>
        public int BulkToDB(DataTable dt, string targetTable)
        {
            throw new NotImplementedException("NoClientDataAccess不支持批量导入数量");
        }

        /// <summary>
        /// 批量提交
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="targetTable"></param>
        /// <returns></returns>
        public int BulkToDB(DataTable dt, string targetTable, List<DataCopyAttribute> attr)
        {
            // Uses only the connection string; the table, columns and merge settings collected on
            // this builder play no part.
            return OracleHelper.BatchInsert(oracleProvider.DBConnectionString, dt, targetTable, attr);
        }

        public void Dispose()
        {
            columns.Clear();
            where.Clear();
            _mergeUpdateColumns.Clear();
            _mergeWhereColumns.Clear();
            tableName = string.Empty;
        }
        #endregion
    }
}
