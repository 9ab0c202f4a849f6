/*
 * Exercises the insert, merge, update and delete builders and OracleProvider, checking both the
 * counts the builders return and the rows TestDb.Count finds afterwards. The tests rely on
 * TestDb.Table(name, n) leaving rows with IDs 1 to n, with row 3 named N3.
 */
using System;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.OraDataAccess.Database;
using QWPlatform.OraDataAccess.Provider;
using QWPlatform.SystemLibrary;
using QWPlatform.SystemLibrary.CustomException;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class CrudTests
    {
        private readonly string conStr = TestDb.ConStr;

        [Fact]
        public void InsertWritesRowAloneAndInTransaction()
        {
            string t = TestDb.Table("T_CRUD_INSERT");
            // Insert returns the affected-row count, which is 1 for a single row.
            Assert.Equal(1, new InsertBuilder(conStr).Insert(t).Column("ID", 1).Column("NAME", "甲").Column("AMOUNT", 2.5m).Execute());
            var trans = new Transaction(conStr).BeginTrans();
            // A null column value must be stored as SQL NULL, which is checked after CommitTrans.
            new InsertBuilder(conStr).Insert(t).Column("ID", 2).Column("NAME", null).Execute(trans);
            trans.CommitTrans();
            Assert.Equal("甲", new SqlBuilder(conStr).SqlText("SELECT NAME FROM " + t + " WHERE ID = 1").Select<string>());
            Assert.Equal(1, TestDb.Count(t, "ID = 2 AND NAME IS NULL"));
        }

        [Fact]
        public void InsertOfDuplicateKeyRaisesDataAccessException()
        {
            string t = TestDb.Table("T_CRUD_DUP", 1);
            var ex = Assert.Throws<DataAccessException>(() => new InsertBuilder(conStr).Insert(t).Column("ID", 1).Execute());
            // The message of the wrapped duplicate-key error is expected to name the table.
            Assert.Contains(t, ex.Message);
        }

        [Fact]
        public void MergeUpdatesExistingKeyAndInsertsNewOne()
        {
            string t = TestDb.Table("T_CRUD_MERGE", 1);
            // With MergeOnColumn(ID), the seeded ID 1 is updated to 新 and ID 7 is inserted, so the
            // table ends with 2 rows.
            new InsertBuilder(conStr).Insert(t).Column("ID", 1).Column("NAME", "新").MergeOnColumn("ID").UpdateColumn("NAME").Execute();
            new InsertBuilder(conStr).Insert(t).Column("ID", 7).Column("NAME", "七").MergeOnColumn("ID").UpdateColumn("NAME").Execute();
            Assert.Equal(2, TestDb.Count(t));
            Assert.Equal(1, TestDb.Count(t, "ID = 1 AND NAME = '新'"));
            Assert.Equal(1, TestDb.Count(t, "ID = 7 AND NAME = '七'"));
        }

        [Fact]
        public void MergeColumnInBothListsRaisesArgsException()
        {
            // A column may not be both the merge key and an updated column, whatever the call
            // order; the builder throws as soon as the second list receives it, with no Execute
            // needed.
            Assert.Throws<ArgsException>(() => new InsertBuilder(conStr).Insert("X").Column("ID", 1).MergeOnColumn("ID").UpdateColumn("ID"));
            Assert.Throws<ArgsException>(() => new InsertBuilder(conStr).Insert("X").Column("ID", 1).UpdateColumn("ID").MergeOnColumn("ID"));
        }

        [Fact]
        public void UpdateChangesOnlyMatchedRows()
        {
            string t = TestDb.Table("T_CRUD_UPDATE", 3);
            Assert.Equal(1, new UpdateBuilder(conStr).Update(t).Column("NAME", "改").Where("ID", 2).Execute());
            Assert.Equal(1, TestDb.Count(t, "NAME = '改'"));
            Assert.Equal(1, TestDb.Count(t, "ID = 2 AND NAME = '改'"));
        }

        [Fact]
        public void UpdateOfColumnAlsoInWhereBindsSecondParameter()
        {
            string t = TestDb.Table("T_CRUD_UPDATE_KEY", 3);
            // Column and Where name the same column with different values, 30 and 3, so two
            // distinct parameters must be bound. Row 3 becomes 30, and its name N3 shows that the
            // right row changed.
            Assert.Equal(1, new UpdateBuilder(conStr).Update(t).Column("ID", 30).Where("ID", 3).Execute());
            Assert.Equal(1, TestDb.Count(t, "ID = 30 AND NAME = 'N3'"));
        }

        [Fact]
        public void UpdateWithoutWhereChangesNothing()
        {
            string t = TestDb.Table("T_CRUD_UPDATE_ALL", 3);
            // Without a Where, the builder is expected to update nothing and return 0, leaving all
            // three rows untouched.
            Assert.Equal(0, new UpdateBuilder(conStr).Update(t).Column("NAME", "全").Execute());
            Assert.Equal(0, TestDb.Count(t, "NAME = '全'"));
        }

        [Fact]
        public void DeleteRemovesMatchedRows()
        {
            string t = TestDb.Table("T_CRUD_DELETE", 3);
            Assert.Equal(1, new DeleteBuilder(conStr).Delete(t).Where("ID", 2).Execute());
            Assert.Equal(2, TestDb.Count(t));
            Assert.Equal(0, TestDb.Count(t, "ID = 2"));
        }

        [Fact]
        public void ProviderRejectsEmptyConnectionString()
        {
            var provider = new OracleProvider();
            // Reading the string before one is set, or setting it to empty, must throw exactly
            // Exception, since xUnit's Assert.Throws rejects subclasses.
            Assert.Throws<Exception>(() => provider.DBConnectionString);
            Assert.Throws<Exception>(() => provider.DBConnectionString = "");
            provider.DBConnectionString = conStr;
            Assert.Equal(conStr, provider.DBConnectionString);
            Assert.Equal("QWPlatform.OraDataAccess.Builders", provider.GetDALAssemblyNameSpace());
        }
    }
}
