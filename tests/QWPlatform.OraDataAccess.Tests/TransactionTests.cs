/*
 * Integration tests for Transaction: inserts, updates and deletes run through the builders on a
 * shared ITransaction. TestDb.Count, which runs outside the transaction, then checks what is
 * visible after a commit, a full rollback or a rollback to a save point. Each test first rebuilds
 * its own empty table.
 */
using QWPlatform.DataIntface;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.OraDataAccess.Database;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class TransactionTests
    {
        private readonly string conStr = TestDb.ConStr;

        private void Insert(string t, int id, ITransaction trans)
        {
            // Only ID is set, so NAME and AMOUNT stay null.
            new InsertBuilder(conStr).Insert(t).Column("ID", id).Execute(trans);
        }

        [Fact]
        public void CommitKeepsAndRollbackDropsRows()
        {
            string t = TestDb.Table("T_TRANS_COMMIT");
            ITransaction trans = new Transaction(conStr).BeginTrans();
            Insert(t, 1, trans);
            new UpdateBuilder(conStr).Update(t).Column("NAME", "改").Where("ID", 1).Execute(trans);
            // The insert is not committed yet, so a count made outside the transaction still sees
            // zero rows.
            Assert.Equal(0, TestDb.Count(t));
            int total;
            var sql = new SqlBuilder(conStr);
            sql.SqlText("INSERT INTO " + t + "(ID) VALUES(3)").Execute(trans);
            // A paged select also runs inside the transaction before the commit, with its total
            // handed back through the out argument.
            sql.SqlText("SELECT ID FROM " + t).Paging(1, 5).Select(out total);
            trans.CommitTrans();
            Assert.Equal(1, TestDb.Count(t, "NAME = '改'"));
            Assert.Equal(1, TestDb.Count(t, "ID = 3"));

            trans = new Transaction(conStr).BeginTrans();
            new DeleteBuilder(conStr).Delete(t).Where("ID", 1).Execute(trans);
            new SqlBuilder(conStr).SqlText("INSERT INTO " + t + "(ID) VALUES(2)").Execute(trans);
            // Rollback undoes both the delete of ID 1 and the insert of ID 2.
            trans.Rollback();
            Assert.Equal(1, TestDb.Count(t, "ID = 1"));
            Assert.Equal(0, TestDb.Count(t, "ID = 2"));
        }

        [Fact]
        public void RollbackToSavePointDropsOnlyLaterRows()
        {
            string t = TestDb.Table("T_TRANS_SAVEPOINT");
            ITransaction trans = new Transaction(conStr).BeginTrans();
            Insert(t, 1, trans);
            trans.SavePoint("P1");
            Assert.Equal("P1", trans.PointName);
            Insert(t, 2, trans);
            // Rolling back to P1 drops only the insert of ID 2, and the transaction stays usable
            // for ID 3, so the commit keeps IDs 1 and 3.
            trans.Rollback("P1", false);
            Insert(t, 3, trans);
            trans.CommitTrans();
            Assert.Equal(2, TestDb.Count(t));
            Assert.Equal(0, TestDb.Count(t, "ID = 2"));
        }
    }
}
