/*
 * Runs the builders end to end against the connection string from ORACLE_CONNECTION or a local
 * default: it recreates DEMO_GOODS, inserts rows 1 to 12, merges a new price into row 3, then
 * prints one page of goods priced above 20; each step builds a fresh builder on the same
 * connection string.
 */
using System;
using System.Data;
using QWPlatform.DataIntface;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.OraDataAccess.Database;

namespace Example
{
    /// <summary>
    /// 示例:建表,事务内插入,合并更新,分页查询
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string conStr = Environment.GetEnvironmentVariable("ORACLE_CONNECTION") ?? "Host=localhost;Username=ora;Password=ora;Database=ora";
            new SqlBuilder(conStr).SqlText("DROP TABLE IF EXISTS DEMO_GOODS").Execute();
            new SqlBuilder(conStr).SqlText("CREATE TABLE DEMO_GOODS (ID int PRIMARY KEY, NAME varchar(50), PRICE numeric(10,2))").Execute();

            ITransaction trans = new Transaction(conStr).BeginTrans();
            for (int i = 1; i <= 12; i++)
            {
                // Prices are i * 10, so 10 to 120, and passing trans ties every insert to the one
                // transaction committed after the loop.
                new InsertBuilder(conStr).Insert("DEMO_GOODS").Column("ID", i).Column("NAME", "商品" + i).Column("PRICE", i * 10m).Execute(trans);
            }
            trans.CommitTrans();

            new InsertBuilder(conStr).Insert("DEMO_GOODS").Column("ID", 3).Column("PRICE", 99m).MergeOnColumn("ID").UpdateColumn("PRICE").Execute();

            int total;
            // After the merge, rows 3 to 12 have PRICE above 20, so page 1 of size 5 by ID should
            // list IDs 3 to 7 with total 10.
            DataTable page = new SelectBuilder(conStr).From("DEMO_GOODS").Columns("ID", "NAME", "PRICE").Where("PRICE > :min").Parameters("min", 20m)
                .OrderBy("ID").Paging(1, 5).Select(out total);
            Console.WriteLine("价格大于20的商品共 " + total + " 件,第1页:");
            foreach (DataRow row in page.Rows)
            {
                Console.WriteLine("  " + row["ID"] + "\t" + row["NAME"] + "\t" + row["PRICE"]);
            }
        }
    }
}
