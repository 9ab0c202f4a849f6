/*
 * Defines the shared types the builders pass around: the transaction contract with save points, an
 * attribute that maps DataTable columns to table columns for bulk loads, the data provider
 * contract, and the table change event with its arguments. DependencyEventArgs accepts any enum
 * and converts it to DependencyType by name.
 */
using System;
using System.Data;
using QWPlatform.DataIntface.Entity;

namespace QWPlatform.DataIntface
{
    /// <summary>
    /// 事务接口
    /// </summary>
    public interface ITransaction
    {
        ITransaction BeginTrans();
        void CommitTrans();
        void Rollback();
        /// <summary>
        /// pointName is a name given earlier to SavePoint on the same transaction.
        /// </summary>
        void Rollback(string pointName);
        void Rollback(string pointName, bool isDispose);
        void SavePoint(string pointName);
        IDbTransaction TransObject { get; }
        string TransID { get; }
        string PointName { get; }
    }

    /// <summary>
    /// 批量导入的列映射:数据表(DataTable)列 → 数据库表列
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataCopyAttribute : Attribute
    {
        /// <summary>
        /// Although AttributeUsage limits it to properties, IInsertBuilder.BulkToDB also takes
        /// instances built directly with this constructor, as a mapping list.
        /// </summary>
        public DataCopyAttribute(string sourceColumn, string targetColumn)
        {
            SourceColumn = sourceColumn;
            TargetColumn = targetColumn;
        }

        /// <summary>
        /// DataTable中的列名
        /// </summary>
        public string SourceColumn { get; set; }

        /// <summary>
        /// 数据库表中的列名
        /// </summary>
        public string TargetColumn { get; set; }
    }
}

namespace QWPlatform.DataIntface.Database
{
    /// <summary>
    /// 数据提供者:连接字符串与数据访问层命名空间
    /// </summary>
    public interface IDataProvider
    {
        string DBConnectionString { get; set; }
        void DatabaseConnection(string connStr);
        string GetDALAssemblyNameSpace();
        string GetDALAssemblyNameTransSpace();
    }

    /// <summary>
    /// 表数据变更事件委托
    /// </summary>
    public delegate void OnTableChangeEventHandler(object sender, DependencyEventArgs e);
}

namespace QWPlatform.DataIntface.Entity
{
    /// <summary>
    /// 表数据变更类型
    /// </summary>
    public enum DependencyType
    {
        Insert,
        Update,
        Delete,
        Truncate
    }

    /// <summary>
    /// 表数据变更事件参数
    /// </summary>
    public class DependencyEventArgs : EventArgs
    {
        /// <param name="resourceName">变更的资源(表)名称</param>
        /// <param name="rowId">变更行的行号</param>
        /// <param name="info">变更类型,按名称对应DependencyType</param>
        /// <param name="dataSource">数据源</param>
        public DependencyEventArgs(string resourceName, string rowId, Enum info, string dataSource)
        {
            ResourceName = resourceName;
            RowId = rowId;
            // Matching is by name, ignoring case: an enum value named INSERT or Insert becomes
            // DependencyType.Insert, while a name DependencyType lacks, such as
            // OracleNotificationInfo's Alter, Drop or Error, makes Enum.Parse throw
            // ArgumentException, and a null info throws NullReferenceException.
            DoType = (DependencyType)Enum.Parse(typeof(DependencyType), info.ToString(), true);
            DataSource = dataSource;
        }

        public string ResourceName { get; private set; }
        public string RowId { get; private set; }
        public DependencyType DoType { get; private set; }
        public string DataSource { get; private set; }
    }
}
