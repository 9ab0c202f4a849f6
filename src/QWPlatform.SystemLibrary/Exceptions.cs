/*
 * Exception types for data access and argument, column and conversion errors. DataAccessException
 * records the failing object name, SQL text and parameters and folds the inner error's message
 * into its own; the other three only shape their message or Source. Two namespaces at the end are
 * empty.
 */
using System;
using System.Data;

namespace QWPlatform.SystemLibrary
{
    /// <summary>
    /// 数据访问异常:记录出错对象、执行的SQL与参数
    /// </summary>
    [Serializable]
    public class DataAccessException : Exception
    {
        /// <summary>
        /// For callers with no SQL at hand: Sql becomes an empty string and Parameters null.
        /// </summary>
        public DataAccessException(string message, string objectName, Exception innerException)
            : this(message, objectName, innerException, string.Empty, null)
        {
        }

        /// <summary>
        /// The message joins the parts, e.g. ("Insert failed", "DEMO_GOODS", inner "timeout") gives
        /// "Insert failed:DEMO_GOODS,timeout"; without an inner exception it ends at the object
        /// name.
        /// </summary>
        public DataAccessException(string message, string objectName, Exception innerException, string sql, IDataParameter[] parameters)
            : base(message + ":" + objectName + (innerException == null ? string.Empty : "," + innerException.Message), innerException)
        {
            ObjectName = objectName;
            Sql = sql;
            Parameters = parameters;
        }

        /// <summary>
        /// 出错的表、SQL或存储过程名称
        /// </summary>
        public string ObjectName { get; private set; }

        /// <summary>
        /// 执行的SQL
        /// </summary>
        public string Sql { get; private set; }

        /// <summary>
        /// 执行时的参数
        /// </summary>
        public IDataParameter[] Parameters { get; private set; }
    }
}

namespace QWPlatform.SystemLibrary.CustomException
{
    /// <summary>
    /// 参数异常
    /// </summary>
    [Serializable]
    public class ArgsException : ArgumentException
    {
        public ArgsException(string message, string paramName) : base(message, paramName)
        {
        }
    }

    /// <summary>
    /// 数据列异常
    /// </summary>
    [Serializable]
    public class DataColumnException : Exception
    {
        public DataColumnException(string message, string source, Exception innerException) : base(message, innerException)
        {
            // Overwrites Exception.Source, which otherwise names the thrower, with the given text.
            Source = source;
        }
    }

    /// <summary>
    /// 数据转换异常
    /// </summary>
    [Serializable]
    public class DataConvertException : Exception
    {
        /// <summary>
        /// The name only enters the message, as "message:name"; nothing keeps it as a separate
        /// property.
        /// </summary>
        public DataConvertException(string message, string name, Exception innerException) : base(message + ":" + name, innerException)
        {
        }
    }
}

namespace QWPlatform.SystemLibrary.Validation.Infrastructure
{
}

namespace QWPlatform.SystemLibrary.EncryptHelper
{
}
