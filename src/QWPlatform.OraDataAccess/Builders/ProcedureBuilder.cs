/*
 * Collects the name and parameters of an Oracle stored procedure and runs it through OracleHelper,
 * either for a result count or to open a ref cursor, on its own connection or inside the caller's
 * transaction. Procedure starts a new call by clearing earlier parameters. The Paramter overloads
 * append input parameters, converting ADO.NET types to Oracle types where given, and the
 * ParamterOut overloads append output parameters. Because Execute leaves the parameter list in
 * place, ParameterValue can read output values after the call, until the next Procedure or
 * Dispose.
 */
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.DataIntface.Builders;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using QWPlatform.SystemLibrary.EncryptHelper;
using QWPlatform.SystemLibrary.LogManager;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace QWPlatform.OraDataAccess.Builders
{
    /// <summary>
    /// 存储过程构造器
    /// </summary>
    [Serializable]
    public class ProcedureBuilder : BuilderBase, IProcedureBuilder
    {

        #region Oracle.Builder组织执行Oracle存储过程对象 -- Base
        /// <summary>
        /// Holds whatever ExecuteDataReader last got back from OracleHelper, so the builder keeps a
        /// reference to it after returning.
        /// </summary>
        IDbConnection dbConnection;

        string _storeName = string.Empty;
        /// <summary>
        /// Shared by input and output parameters; ParameterValue searches it by name after
        /// execution.
        /// </summary>
        List<OracleParameter> _parameters = new List<OracleParameter>();

        public ProcedureBuilder() { }

        public ProcedureBuilder(string conStr)
        {
            oracleProvider = new OracleProvider();
            oracleProvider.DBConnectionString = conStr;
        }
        #endregion

        #region Oracle.Builder组织执行Oracle存储过程对象 -- IProcedureBuilder 成员
        public IProcedureBuilder Procedure(string storeName)
        {
            // Clearing first drops parameters and output values left from a previous call, so one
            // builder can be reused for another procedure.
            Dispose();
            _storeName = storeName;
            return this;
        }

        /// <summary>
        /// 存储过程参数
        /// </summary>
        /// <param name="paraName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(string paraName, object value)
        {
            // No Oracle type is set here, so the driver infers it from the value.
            _parameters.Add(new OracleParameter(paraName, value));
            return this;
        }

        /// <summary>
        /// 存储过程参数
        /// </summary>
        /// <param name="paraName"></param>
        /// <param name="dbtype"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(string paraName, DbType dbtype, object value)
        {
            OracleParameter para = new OracleParameter(paraName, value);
            // ConvertToOracleDBType receives both the ADO.NET DbType and the value to pick the
            // Oracle type.
            para.OracleDbType = ConvertToOracleDBType(dbtype, value);
            _parameters.Add(para);
            return this;
        }

        /// <summary>
        /// 存储过程参数
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(IDataParameter para)
        {
            if (para != null)
            {
                // Only name, value and DbType are copied; the incoming parameter's direction and
                // size are not, so the new parameter keeps the default input direction.
                OracleParameter ora_para = new OracleParameter(para.ParameterName, para.Value);
                ora_para.OracleDbType = ConvertToOracleDBType(para.DbType, para.Value);
                _parameters.Add(ora_para);
            }
            return this;
        }

        /// <summary>
        /// 存储过程参数
        /// </summary>
        /// <param name="paras"></param>
        /// <returns></returns>
        public IProcedureBuilder Paramter(IDataParameter[] paras)
        {
            // A null array is ignored and adds no parameters.
            if (paras != null)
            {
                foreach (IDataParameter para in paras)
                {
                    OracleParameter ora_para = new OracleParameter(para.ParameterName, para.Value);
                    ora_para.OracleDbType = ConvertToOracleDBType(para.DbType, para.Value);
                    _parameters.Add(ora_para);
                }
            }
            return this;
        }

        /// <summary>
        /// 存储过程输出参数（游标）
        /// </summary>
        /// <param name="paraName">输出参数名称</param>
        /// <param name="isRefCursor"></param>
        /// <returns></returns>
        public IProcedureBuilder ParamterOut(string paraName, bool isRefCursor = true)
        {
            // Always created as a RefCursor output with no value, whatever isRefCursor says; the
            // cursor is filled when the procedure runs.
            OracleParameter outPara = new OracleParameter(paraName, OracleDbType.RefCursor, ParameterDirection.Output);
            _parameters.Add(outPara);
            return this;
        }

        /// <summary>
        /// 存储过程输出参数
        /// </summary>
        /// <param name="paraName"></param>
        /// <param name="dbType"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public IProcedureBuilder ParamterOut(string paraName, DbType dbType, int size)
        {
            // Passing null as the value lets ConvertToOracleDBType decide from dbType alone; size
            // bounds the output buffer, which matters for variable-length types such as strings.
            var oraDbType = ConvertToOracleDBType(dbType, null);
            OracleParameter outPara = new OracleParameter(paraName, oraDbType, size, null, ParameterDirection.Output);
            _parameters.Add(outPara);
            return this;
        }

        /// <summary>
        /// 解析存储过程参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="paraName"></param>
        /// <returns></returns>
        public T ParameterValue<T>(string paraName)
        {
            T result;
            // Lookup is an exact, case-sensitive match on the name as given when the parameter was
            // added.
            var outPara = _parameters.Find(p => p.ParameterName == paraName);
            // A missing name, an input parameter, or a null or DBNull output all yield default(T),
            // e.g. 0 for int, rather than an error.
            if (outPara != null && outPara.Direction == ParameterDirection.Output &&
                outPara.Value != null && outPara.Value != DBNull.Value)
            {
                try
                {
                    // When the Oracle value is not already a T, ConvertToProgramType turns it into
                    // a .NET value and the dynamic cast converts that to T at run time; any
                    // failure surfaces as DataConvertException naming the parameter.
                    if (outPara.Value is T)
                        result = (T)(outPara.Value);
                    else
                        result = (dynamic)ConvertToProgramType(outPara.Value);
                }
                catch (Exception ex)
                {
                    throw new DataConvertException("输出参数值类型转换异常,请检查参数类型", paraName, ex);
                }
            }
            else
            {
                result = default(T);
            }
            return result;
        }

        /// <summary>
        /// 执行非查询存储过程
        /// </summary>
        /// <returns></returns>
        public int Execute()
        {
            return this.Execute(null);
        }

        /// <summary>
        /// 执行非查询存储过程
        /// </summary>
        /// <returns></returns>
        public int Execute(ITransaction trans)
        {
            try
            {
                int result = 0;
                // The transaction is passed alongside the connection string, not instead of it;
                // _parameters is left intact afterwards so output values stay readable.
                if (trans == null)
                    result = OracleHelper.ExecuteProc(oracleProvider.DBConnectionString, _storeName, _parameters);
                else
                    result = OracleHelper.ExecuteProc(oracleProvider.DBConnectionString, _storeName, _parameters, trans.TransObject as OracleTransaction);
                return result;
            }
            catch (Exception ex)
            {
                // The exception carries the procedure name and a copy of the parameters.
                throw new DataAccessException("执行存储过程出现异常", _storeName, ex, string.Empty, _parameters.ToArray());
            }
        }

        /// <summary>
        /// 执行存储过程读取游标
        /// </summary>
        /// <returns></returns>
        public IDbConnection ExecuteDataReader(ITransaction trans)
        {
            try
            {
                // The returned connection is also kept in dbConnection; this method does not close
                // it.
                if (trans == null)
                    dbConnection = OracleHelper.ExecuteProcRefCursor(oracleProvider.DBConnectionString, _storeName, _parameters);
                else
                    dbConnection = OracleHelper.ExecuteProcRefCursor(
                        oracleProvider.DBConnectionString, _storeName, _parameters, trans.TransObject as OracleTransaction);
                return dbConnection;
            }
            catch (Exception ex)
            {
                throw new DataAccessException("执行存储过程出现异常", _storeName, ex, string.Empty, _parameters.ToArray());
            }
        }

        public void Dispose()
        {
            // dbConnection is not touched here.
            _parameters.Clear();
            _storeName = string.Empty;
        }
        #endregion
    }
}
