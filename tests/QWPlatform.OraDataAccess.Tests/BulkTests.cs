/*
 * Tests InsertBuilder.BulkToDB on fresh tables. A four-row DataTable is mapped to ID and NAME and
 * must land completely, and a failing bulk write must leave the target table empty.
 */
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;
using QWPlatform.DataIntface;
using QWPlatform.OraDataAccess.Builders;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class BulkTests
    {
        private static DataTable Goods()
        {
            var dt = new DataTable();
            dt.Columns.Add("编号", typeof(int));
            dt.Columns.Add("名称", typeof(string));
            for (int i = 1; i <= 4; i++)
            {
                // Rows get IDs 1 to 4 named 货1 to 货4, so the mapped write is expected to count 4
                // rows, and ID 3 is expected to carry 货3.
                dt.Rows.Add(i, "货" + i);
            }
            return dt;
        }

        [Fact]
        public void BulkWritesEveryRowThroughItsMappings()
        {
            string t = TestDb.Table("T_BULK");
            var mappings = new List<DataCopyAttribute> { new DataCopyAttribute("编号", "ID"), new DataCopyAttribute("名称", "NAME") };
            Assert.Equal(4, new InsertBuilder(TestDb.ConStr).BulkToDB(Goods(), t, mappings));
            Assert.Equal(4, TestDb.Count(t));
            Assert.Equal(1, TestDb.Count(t, "ID = 3 AND NAME = '货3'"));
        }

        [Fact]
        public void FailingBulkWritesNothing()
        {
            string t = TestDb.Table("T_BULK_FAIL");
            // NO_SUCH is a target column the test expects not to exist, so the write must throw
            // OracleException and insert nothing.
            var mappings = new List<DataCopyAttribute> { new DataCopyAttribute("编号", "ID"), new DataCopyAttribute("名称", "NO_SUCH") };
            Assert.Throws<OracleException>(() => new InsertBuilder(TestDb.ConStr).BulkToDB(Goods(), t, mappings));
            Assert.Equal(0, TestDb.Count(t));

            DataTable withDuplicateLast = Goods();
            // The fifth row repeats ID 1 after four valid rows. The zero count after the throw
            // shows that none of the earlier rows was kept.
            withDuplicateLast.Rows.Add(1, "重复");
            mappings[1].TargetColumn = "NAME";
            Assert.Throws<OracleException>(() => new InsertBuilder(TestDb.ConStr).BulkToDB(withDuplicateLast, t, mappings));
            Assert.Equal(0, TestDb.Count(t));
        }
    }
}
