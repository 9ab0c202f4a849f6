/*
 * Holds the Oracle connection string for a data provider and names the namespaces where the Oracle
 * builder and transaction classes live. The DBConnectionString property rejects an empty or null
 * value both on set and on get, and logs an error before throwing. DatabaseConnection assigns
 * without any check.
 */
using QWPlatform.DataIntface.Database;
using QWPlatform.OraDataAccess.Database;
using QWPlatform.SystemLibrary;
using System;

namespace QWPlatform.OraDataAccess.Provider
{
     /// <summary>
     ///ProviderFactory创建DataProvider时采用的3个基本参数：数据库连接字符串 、Command命令中的参数、数据库生成器类名
     ///OracleProvider这个类实现了IDataProvider接口，实现数据库连接字符串 、Command命令中的设置
     /// </summary>
    [Serializable]
    public class OracleProvider : IDataProvider
    {
        #region 构造函数
        public OracleProvider() { }
        #endregion

        #region  基本属性
        private string _connstr = string.Empty;
         /// <summary>
         /// 数据库连接类
         /// </summary>
        public string DBConnectionString
        {
            get
            {
                // Throws whenever nothing non-empty was stored, for example on a fresh instance or
                // after DatabaseConnection was passed an empty string.
                if (!string.IsNullOrEmpty(_connstr))
                {
                    return _connstr;
                }
                else
                {
                    LogManager.Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _connstr = value;
                }
                else
                {
                    LogManager.Logger.Instance.Error("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                    throw new Exception("数据库连接字符串为空,请在根目录Database文件配置source.config文件");
                }
            }
        }
         /// <summary>
         /// 数据库连接类
         /// </summary>
        public void DatabaseConnection(string connStr)
        {
            // No validation here, so a null or empty value only surfaces later, when
            // DBConnectionString is read.
            _connstr = connStr;
        }
        #endregion

        #region IDataProvider 成员

         /// <summary>
         /// 返回数据库操作生成器
         /// </summary>
        public string GetDALAssemblyNameSpace()
        {
            // Returned as a plain string for callers to locate builder classes by name.
            return "QWPlatform.OraDataAccess.Builders";
        }

        public string GetDALAssemblyNameTransSpace()
        {
            return " QWPlatform.OraDataAccess.Database";
        }

        #endregion
    }
}
