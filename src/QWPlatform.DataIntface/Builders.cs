/*
 * Declares the fluent builder contracts of the data layer: insert (with merge and bulk load),
 * update, delete, select, raw SQL, stored procedures, and a database-level interface for schema
 * listings, parameter creation and table change events. Each configuring method returns its own
 * builder type so calls chain, and a terminal call such as Execute, Select, Exists, DataReader or
 * BulkToDB runs the work. The Execute overloads that take an ITransaction let several builders
 * share one transaction that the caller then commits, as Program does with its loop of inserts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using QWPlatform.DataIntface.Database;

namespace QWPlatform.DataIntface.Builders
{
    /// <summary>
    /// 插入构造器(支持合并更新与批量导入)
    /// </summary>
    public interface IInsertBuilder
    {
        IInsertBuilder Insert(string table);
        IInsertBuilder Column(string column, object val);
        IInsertBuilder UpdateColumn(string column);
        /// <summary>
        /// In Program, MergeOnColumn names the match column and UpdateColumn the column to change
        /// when a row with that key already exists.
        /// </summary>
        IInsertBuilder MergeOnColumn(string column);
        int Execute();
        int Execute(ITransaction trans);
        int BulkToDB(DataTable dt, string targetTable);
        /// <summary>
        /// The mapping list pairs DataTable column names (SourceColumn) with table column names
        /// (TargetColumn); the two-argument overload takes no mapping at all.
        /// </summary>
        int BulkToDB(DataTable dt, string targetTable, List<DataCopyAttribute> attr);
    }

    /// <summary>
    /// 更新构造器
    /// </summary>
    public interface IUpdateBuilder
    {
        IUpdateBuilder Update(string table);
        IUpdateBuilder Column(string column, object val);
        IUpdateBuilder Where(string column, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    /// <summary>
    /// 删除构造器
    /// </summary>
    public interface IDeleteBulider
    {
        IDeleteBulider Delete(string table);
        IDeleteBulider Where(string key, object val);
        int Execute();
        int Execute(ITransaction trans);
    }

    /// <summary>
    /// 查询构造器
    /// </summary>
    public interface ISelectBuilder
    {
        ISelectBuilder From(string table);
        ISelectBuilder Columns(string columnName);
        ISelectBuilder Columns(params string[] columnNames);
        /// <summary>
        /// This overload takes a whole condition with named placeholders whose values come from
        /// Parameters, as Program passes "PRICE &gt; :min" with Parameters("min", 20m).
        /// </summary>
        ISelectBuilder Where(string column);
        ISelectBuilder Where(string column, object val);
        ISelectBuilder OrWhere(string column, object val);
        ISelectBuilder OrWhere(string column);
        ISelectBuilder Parameters(string pName, object val);
        ISelectBuilder GroupBy(string column);
        ISelectBuilder OrderBy(string column);
        /// <summary>
        /// Program calls Paging(1, 5) for the first page of five rows.
        /// </summary>
        ISelectBuilder Paging(int startPage, int pageSize);
        ISelectBuilder PagingColumnName(string colName);
        DataTable Select();
        /// <summary>
        /// In Program, total is printed as the count of all matching rows while the returned table
        /// holds only the requested page.
        /// </summary>
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        T Select<T>();
        bool Exists();
        IDataReader DataReader();
    }

    /// <summary>
    /// SQL构造器
    /// </summary>
    public interface ISqlBuilder
    {
        ISqlBuilder SqlText(string sql);
        ISqlBuilder Parameters(string pName, object value);
        ISqlBuilder Parameters(IDataParameter para);
        ISqlBuilder Parameters(IDataParameter[] paras);
        ISqlBuilder OracleOptimizer(string text);
        ISqlBuilder Paging(int startPage, int pageSize);
        ISqlBuilder PagingColumnName(string colName);
        DataTable Select();
        DataTable Select(out int total);
        DataTable Select(bool useCache, int hourTime);
        T Select<T>();
        int Execute();
        int Execute(ITransaction trans);
        bool Exists();
        IDataReader DataReader();
    }

    /// <summary>
    /// 存储过程构造器
    /// </summary>
    public interface IProcedureBuilder
    {
        IProcedureBuilder Procedure(string storeName);
        IProcedureBuilder Paramter(string paraName, object value);
        IProcedureBuilder Paramter(string paraName, DbType dbtype, object value);
        IProcedureBuilder Paramter(IDataParameter para);
        IProcedureBuilder Paramter(IDataParameter[] paras);
        /// <summary>
        /// isRefCursor defaults to true, so a call with only a name declares a ref-cursor output;
        /// the other overload gives an explicit DbType and size instead.
        /// </summary>
        IProcedureBuilder ParamterOut(string paraName, bool isRefCursor = true);
        IProcedureBuilder ParamterOut(string paraName, DbType dbType, int size);
        T ParameterValue<T>(string paraName);
        int Execute();
        int Execute(ITransaction trans);
        IDbConnection ExecuteDataReader(ITransaction trans);
    }

    /// <summary>
    /// 数据库构造器,数据库基础操作
    /// </summary>
    public interface IDataBaseBuilder
    {
        /// <summary>
        /// 表数据变更事件
        /// </summary>
        event OnTableChangeEventHandler OnTableChangeEvent;
        bool OpenDataBase();
        DateTime GetDateTime { get; }
        bool RegisterDependencyTable(string regTabName);
        bool UnRegisterDependencyTable(string regTabName);
        DataTable GetALLTables();
        DataTable GetAllViews();
        DataTable GetAllProcs();
        List<string> GetAllProcsIncodePackage();
        DataTable GetPackages();
        DataTable GetColumnByTabName(string tabName);
        IDataParameter CreateParameter();
        IDataParameter CreateParameter(string name, object value);
        IDataParameter[] GetProcedureParameter(string spName);
    }
}
