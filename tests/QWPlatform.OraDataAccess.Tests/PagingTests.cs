/*
 * Pages through a 25-row table with SelectBuilder and SqlBuilder. Paging(page, size) counts pages
 * from 1, so page 2 of size 10 holds IDs 11 to 20, and page 3 holds the last five, 21 to 25.
 * Select(out total) reports every matching row, not only those on the page.
 */
using System.Data;
using System.Linq;
using QWPlatform.OraDataAccess.Builders;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class PagingTests
    {
        private readonly string conStr = TestDb.ConStr;
        /// <summary>
        /// This runs once for each test, because xUnit creates a new class instance per test, and
        /// the ID ranges below depend on the table holding IDs 1 to 25.
        /// </summary>
        private readonly string table = TestDb.Table("T_PAGING", 25);

        private static int[] Ids(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => (int)r["ID"]).ToArray();
        }

        [Fact]
        public void SelectBuilderPageHoldsItsRowsAndTotal()
        {
            int total;
            DataTable page = new SelectBuilder(conStr).From(table).Columns("*").Where("AMOUNT > :min").Parameters("min", 0)
                .OrderBy("ID").Paging(2, 10).Select(out total);
            Assert.Equal(25, total);
            Assert.Equal(Enumerable.Range(11, 10), Ids(page));

            page = new SelectBuilder(conStr).From(table).Columns("ID", "NAME").OrderBy("ID").Paging(3, 10).Select(out total);
            Assert.Equal(Enumerable.Range(21, 5), Ids(page));

            // ID > 20 OR ID = 3 matches 6 rows: 21 to 25 and 3. With AMOUNT descending, page 2 of
            // size 4 must hold 21 then 3, which requires the seeded AMOUNT to grow with ID.
            page = new SelectBuilder(conStr).From(table).Columns("ID").Where("ID > :low").Parameters("low", 20).OrWhere("ID", 3)
                .OrderBy("AMOUNT DESC").Paging(2, 4).Select(out total);
            Assert.Equal(6, total);
            Assert.Equal(new[] { 21, 3 }, Ids(page));

            // A paged DataReader must yield the same rows as the paged DataTable, and disposing it
            // ends the read.
            using (IDataReader reader = new SelectBuilder(conStr).From(table).Columns("ID").OrderBy("ID").Paging(2, 10).DataReader())
            {
                DataTable read = new DataTable();
                read.Load(reader);
                Assert.Equal(Enumerable.Range(11, 10), Ids(read));
            }
        }

        [Fact]
        public void SqlBuilderPageHoldsItsRowsAndTotal()
        {
            int total;
            string sql = "SELECT ID, NAME FROM " + table + " WHERE ID > :low ORDER BY ID";
            // SqlBuilder pages a complete hand-written query, including its ORDER BY, and still
            // counts all 25 matching rows.
            DataTable page = new SqlBuilder(conStr).SqlText(sql).Parameters("low", 0).Paging(2, 10).Select(out total);
            Assert.Equal(25, total);
            Assert.Equal(Enumerable.Range(11, 10), Ids(page));

            page = new SqlBuilder(conStr).SqlText(sql).Parameters("low", 0).Paging(3, 10).Select(out total);
            Assert.Equal(Enumerable.Range(21, 5), Ids(page));

            using (IDataReader reader = new SqlBuilder(conStr).SqlText(sql).Parameters("low", 0).Paging(2, 10).DataReader())
            {
                DataTable read = new DataTable();
                read.Load(reader);
                Assert.Equal(Enumerable.Range(11, 10), Ids(read));
            }
        }
    }
}
