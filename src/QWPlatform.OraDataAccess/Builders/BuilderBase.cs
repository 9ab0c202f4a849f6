/*
 * Holds the state shared by Oracle SQL builders: the target table, column values, AND/OR
 * conditions, grouping, ordering, paging fields and named parameters, plus SQL templates for
 * derived builders to fill in. Insert, update and delete builders turn columns and where into an
 * OracleParameter array through GetCUDParameters, while select builders pass the prebuilt
 * parameters dictionary. Query text and its parameters can be reduced to one MD5 digest, and
 * fetched values are mapped from Oracle provider types to plain .NET values. An optional
 * transaction's connection is closed by TransCommit or Dispose, and Dispose runs after each
 * SelectScalar call.
 */
using Oracle.DataAccess.Client;
using QWPlatform.OraDataAccess.Provider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using QWPlatform.SystemLibrary.Utils;

namespace QWPlatform.OraDataAccess.Builders
{
    [Serializable]
    public abstract class BuilderBase : IDisposable
    {

        /// <summary>
        /// {0} receives the table name, {1} the column list and {2} the value list.
        /// </summary>
        protected const string INSERT_TEXT = "/*自动生成插入数据表SQL*/ INSERT INTO {0}({1}) VALUES({2})";


        protected const string UPDATE_TEXT = "/*自动生成更新表SQL*/ UPDATE {0} SET {1} WHERE {2}";


        protected const string DELETE_TEXT = "/*自动生成删除SQL*/ DELETE FROM {0} WHERE {1}";


        protected  const string SELECT_TEXT = "/*自动生成查询SQL*/ SELECT {0} FROM {1} ";


        /// <summary>
        /// Wraps a row-numbered inner query {0} as table_alias and keeps rows whose rowno exceeds
        /// {1}, so the inner query must produce a rowno column; with {1} = 20 the first 20 rows are
        /// skipped.
        /// </summary>
        protected const string SELECT_TEXT_PAGE = "/*自动生成分页查询SQL*/ SELECT * FROM ({0}) table_alias WHERE table_alias.rowno >{1}";


        /// <summary>
        /// Counts the rows of any query {0} by wrapping it as a subquery, giving the total row
        /// count for paging.
        /// </summary>
        protected const string PAGESQLTOTAL = "/*SQL分页统计总行数*/ Select count(1) as 总行 From({0})";
 

        protected string tableName = string.Empty;

       
        protected List<string> tables = new List<string>();






        protected string moduleName = string.Empty;


        protected List<string> queryColumns = new List<string>();

        
        protected List<string> groupByColumns = new List<string>();

       
        protected List<string> orderByColumns = new List<string>();

        protected int startPage = 0;

       
        protected int pageSize = 0;


        /// <summary>

        ///值存储结构dic{列,值}
        /// </summary>
        protected Dictionary<string, object> columns = new Dictionary<string, object>();

        /// <summary>
        /// 查询条件'and'字典
        /// </summary>
        protected Dictionary<string, object> where = new Dictionary<string, object>();

        /// <summary>
        /// 查询条件'or' 字符串
        /// </summary>
        protected List<string> queryOrWhere = new List<string>();

        /// <summary>
        /// 查询条件"and" 字符串
        /// </summary>
        protected List<string> queryAndWhere = new List<string>();

        /// <summary>
        /// 参数集合
        /// </summary>
        protected Dictionary<string, OracleParameter> parameters = new Dictionary<string, OracleParameter>();







        #region  Oracle 公共操作封装




        /// <summary>
        /// Builds SET/VALUES parameters from columns first, then condition parameters from where,
        /// so the array follows that order.
        /// </summary>
        protected OracleParameter[] GetCUDParameters()
        {
            List<OracleParameter> myParamters = new List<OracleParameter>();

             // Column parameters are named by the key exactly as stored and take the value
             // unchanged.
             columns.Keys.ToList().ForEach(key =>
            {
              var  value = columns[key];
                OracleParameter myParamter = new OracleParameter(key, value);
                myParamters.Add(myParamter);
            });


            where.Keys.ToList().ForEach(key =>
            {
                var value = where[key];
                // A null condition value is bound as DBNull.Value so the parameter carries SQL
                // NULL.
                if (value == null)
                    value = DBNull.Value;

                //Update类的where需要加_1 而delete类是不需要的
                if (columns.ContainsKey(key))
                {
                    // Example: columns {NAME} and where {NAME, ID} give parameters NAME, :NAME_1
                    // and :ID, so the WHERE copy of NAME does not clash with the SET parameter.
                    OracleParameter myParamter = new OracleParameter(":" + key +"_1", value);
                    myParamters.Add(myParamter);
                }
                else
                {
                    OracleParameter myParamter = new OracleParameter(":" + key, value);
                    myParamters.Add(myParamter);
                }


            });
            return myParamters.ToArray();
        }

        /// <summary>
        /// Returns the parameters in the dictionary's enumeration order, keyed by parameter name so
        /// a name is held only once.
        /// </summary>
        protected OracleParameter[] GetSelectParameters()
        {
            return parameters.Values.ToArray();
        }

        private string GetSelectParametersMD5()
        {
            if (parameters != null && parameters.Count > 0)
            {
                return Strings.ObjectToMD5(parameters);
            }
            return string.Empty;
        }
        /// <summary>
        /// Hashes the SQL text, a space and the parameter digest together; with no parameters the
        /// digest part is empty, so only the SQL text and the space are hashed.
        /// </summary>
        protected string GetSQLMD5(string sql)
        {
            string paraMD5 = GetSelectParametersMD5();
            return Strings.MD5(sql + " " + paraMD5);
        }


      
      

        /// <summary>
        /// The argument must expose an IsNull member, otherwise the dynamic call throws at runtime;
        /// null Oracle values become null.
        /// </summary>
        protected object ConvertToProgramType(dynamic v)
        {
            if (v.IsNull)
                return null;
            // Types are matched by full name; an unparsable date leaves DateTime.MinValue.
            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleDate).FullName)
            {
                DateTime dt = DateTime.MinValue;
                DateTime.TryParse(v.ToString(), out dt);                
                return dt;
            }

            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleDecimal).FullName)
            {
                decimal number = 0;
                // An unparsable number yields 0.
                decimal.TryParse(v.ToString(), out number);
                return number;
            }
            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleBinary).FullName)
            {
                return (byte[])v.Value;
            }
            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleString).FullName)
            {
                return v.ToString();
            }
            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleXmlType).FullName)
            {
                return v.ToString();
            }

            // Ref cursors carry no scalar value, so null is returned.
            if (v.GetType().FullName == typeof(Oracle.DataAccess.Types.OracleRefCursor).FullName)
            {
                return null;
            }

            // Any other type is passed back as it came in.
            return v;

        }


        /// <summary>
        /// Maps a DbType to the Oracle parameter type, with the runtime value able to override the
        /// DbType.
        /// </summary>
        protected OracleDbType ConvertToOracleDBType(DbType dbType, object value)
        {

            // A DateTime value always maps to Date whatever dbType says, e.g. DbType.String with a
            // DateTime gives Date; a null value falls through to the switch.
            if (value?.GetType().Name == "DateTime")
            {
                return OracleDbType.Date;
            }
            else
            {
                // Varchar2 stays for String, the AnsiString and fixed-length kinds, Guid and any
                // DbType not listed below.
                OracleDbType oracleDBType = OracleDbType.Varchar2;
                switch (dbType)
                {
                    case DbType.AnsiString:
                    case DbType.AnsiStringFixedLength:
                    case DbType.StringFixedLength:
                        break;
                    case DbType.Binary:
                        oracleDBType = OracleDbType.Blob;
                        break;
                    case DbType.Byte:
                    case DbType.Boolean:
                    case DbType.SByte:
                        oracleDBType = OracleDbType.Byte;
                        break;
                    case DbType.Currency:
                    case DbType.VarNumeric:
                        oracleDBType = OracleDbType.Decimal;
                        break;
                    case DbType.Date:
                    case DbType.DateTime:
                    case DbType.Time:
                    case DbType.DateTime2:
                        oracleDBType = OracleDbType.Date;
                        break;
                    case DbType.DateTimeOffset:
                        oracleDBType = OracleDbType.TimeStamp;
                        break;
                    case DbType.Decimal:
                        oracleDBType = OracleDbType.Decimal;
                        break;
                    case DbType.Double:
                        oracleDBType = OracleDbType.Double;
                        break;
                    case DbType.Guid:
                        oracleDBType = OracleDbType.Varchar2;
                        break;
                    case DbType.Int16:
                    case DbType.UInt16:

                        oracleDBType = OracleDbType.Int16;
                        break;
                    case DbType.Int32:
                    case DbType.UInt32:

                        oracleDBType = OracleDbType.Int32;
                        break;
                    case DbType.Int64:
                    case DbType.UInt64:

                        oracleDBType = OracleDbType.Int64;
                        break;
                    case DbType.Object:

                        oracleDBType = OracleDbType.Clob;
                        break;
                    case DbType.Single:

                        oracleDBType = OracleDbType.Single;
                        break;
                    case DbType.Xml:

                        oracleDBType = OracleDbType.XmlType;
                        break;

                }
                return oracleDBType;
            }
        }

        /// <summary>
        /// Commits and then closes the transaction's connection, so a later Dispose finds it closed
        /// and does nothing.
        /// </summary>
        protected void TransCommit()
        {
            if (null != oracleTrans)
            {
                oracleTrans.Commit();
                this.oracleTrans.Connection.Close();
            }
        }


        /// <summary>
        /// 执行查询相关数据
        /// </summary>
        protected int SelectScalar(string sql, OracleParameter[] parameters)
        {
            try
            {
                // Runs on a new use of the provider's connection string, not on the transaction's
                // connection.
                var ret = OracleHelper.ExecuteScalar(oracleProvider.DBConnectionString, CommandType.Text, sql, parameters);

                // Null and DBNull both give 0; otherwise the value is converted, e.g. a decimal 42
                // from count(1) returns 42.
                if (ret != null && ret != DBNull.Value)
                {
                    return Convert.ToInt32(ret);
                }
                else
                {
                    return 0;
                }

            }
            catch (Exception ex)
            {
                
                // Failures are rewrapped together with the SQL text that caused them.
                throw new QWPlatform.SystemLibrary.DataAccessException("执行查询数据异常", sql, ex);
            }

            finally
            {
                // Runs on success and on failure, closing any open transaction connection after
                // the query.
                this.Dispose();
            }

        }

        #endregion


        /// <summary>
        /// Closes and disposes the transaction's connection only while it is open; oracleTrans
        /// itself stays set.
        /// </summary>
        public void Dispose()
        {
            if (null != oracleTrans)
            {
                if (oracleTrans.Connection.State == System.Data.ConnectionState.Open)
                {
                    oracleTrans.Connection.Close();
                    oracleTrans.Connection.Dispose();
                }
            }
        }

        protected OracleTransaction oracleTrans;

        protected QWPlatform.OraDataAccess.Provider.OracleProvider oracleProvider;

        protected int _page_total = 0;
    }
}
