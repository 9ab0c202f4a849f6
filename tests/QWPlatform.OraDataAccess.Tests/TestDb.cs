/*
 * Shared helpers that give the tests a connection string and plain SQL access through SqlBuilder,
 * used to create procedures, rebuild tables and count rows.
 */
using System;
using QWPlatform.OraDataAccess.Builders;

namespace QWPlatform.OraDataAccess.Tests
{
    /// <summary>
    /// 测试数据库:连接串取环境变量ORACLE_CONNECTION,默认本机替身库
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// The ORACLE_CONNECTION environment variable wins, and the literal applies only when it is
        /// unset.
        /// </summary>
        public static readonly string ConStr = Environment.GetEnvironmentVariable("ORACLE_CONNECTION")
            ?? "Host=localhost;Username=ora;Password=ora;Database=ora";

        public static int Sql(string sql)
        {
            return new SqlBuilder(ConStr).SqlText(sql).Execute();
        }

        /// <summary>
        /// 重建表 name(ID int primary key, NAME varchar, AMOUNT numeric),插入1..rows行
        /// </summary>
        public static string Table(string name, int rows = 0)
        {
            // CASCADE also drops dependent objects, so the table can be rebuilt even when
            // something else refers to it.
            Sql("DROP TABLE IF EXISTS " + name + " CASCADE");
            Sql("CREATE TABLE " + name + " (ID int PRIMARY KEY, NAME varchar(50), AMOUNT numeric(10,2))");
            if (rows > 0)
            {
                // Row i gets NAME 'N' || i and AMOUNT i * 1.5, so with rows = 3 the table holds
                // (1, N1, 1.5), (2, N2, 3.0) and (3, N3, 4.5).
                Sql("INSERT INTO " + name + " SELECT i, 'N' || i, i * 1.5 FROM generate_series(1, " + rows + ") i");
            }
            return name;
        }

        public static long Count(string table, string where = "1=1")
        {
            // The count runs outside any test transaction, so rows that are not yet committed are
            // not counted.
            return new SqlBuilder(ConStr).SqlText("SELECT count(*) FROM " + table + " WHERE " + where).Select<long>();
        }
    }
}
