/*
 * Integration tests for the query builders: SelectBuilder composes SELECT statements from table,
 * columns, conditions, grouping and order, while SqlBuilder runs raw SQL text with named
 * parameters. Each test rebuilds its own table through TestDb, in which row n holds ID n, NAME "N"
 * followed by n, and AMOUNT n * 1.5. The tests then check the returned DataTable, scalar,
 * existence flag or data reader.
 */
using System;
using System.Data;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.SystemLibrary.CustomException;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class QueryTests
    {
        private readonly string conStr = TestDb.ConStr;

        [Fact]
        public void SelectBuilderRunsItsQueryForms()
        {
            string t = TestDb.Table("T_QUERY_SELECT", 5);
            // Where and OrWhere combine as ID = 2 OR NAME = 'N4', so rows 2 and 4 come back,
            // ordered by ID.
            DataTable dt = new SelectBuilder(conStr).From(t).Columns("ID", "NAME").Where("ID", 2).OrWhere("NAME", "N4").OrderBy("ID").Select();
            Assert.Equal(new object[] { 2, 4 }, new object[] { dt.Rows[0]["ID"], dt.Rows[1]["ID"] });
            Assert.Equal(2, dt.Rows.Count);

            // Grouping on the boolean ID > 2 splits the five rows into false (IDs 1 and 2) and
            // true (IDs 3, 4 and 5); false sorts first, so the counts come back as 2 and 3, as
            // longs.
            DataTable grouped = new SelectBuilder(conStr).From(t).Columns("ID > 2 AS BIG", "count(*) AS N").GroupBy("ID > 2").OrderBy("BIG").Select();
            Assert.Equal(2L, grouped.Rows[0]["N"]);
            Assert.Equal(3L, grouped.Rows[1]["N"]);

            // Select<int> returns the single value, here 1+2+3+4+5 = 15.
            Assert.Equal(15, new SelectBuilder(conStr).From(t).Columns("sum(ID)").Select<int>());
            // The :low placeholder in the condition text is bound by Parameters under the name
            // without its colon.
            Assert.True(new SelectBuilder(conStr).From(t).Columns("ID").Where("ID > :low").Parameters("low", 4).Exists());
            Assert.False(new SelectBuilder(conStr).From(t).Columns("ID").Where("ID", 99).Exists());
            using (IDataReader reader = new SelectBuilder(conStr).From(t).Columns("NAME").Where("ID", 3).DataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("N3", reader.GetString(0));
            }
        }

        [Fact]
        public void SelectBuilderRejectsRepeatedColumnAndParameter()
        {
            // A repeated column throws DataColumnException, whether it repeats within one Columns
            // call or across calls; a repeated parameter name throws ArgumentException.
            Assert.Throws<DataColumnException>(() => new SelectBuilder(conStr).Columns("ID").Columns("ID"));
            Assert.Throws<DataColumnException>(() => new SelectBuilder(conStr).Columns("ID", "NAME").Columns("NAME"));
            Assert.Throws<ArgumentException>(() => new SelectBuilder(conStr).Parameters(":p", 1).Parameters(":p", 2));
        }

        [Fact]
        public void SqlBuilderRunsRawSql()
        {
            string t = TestDb.Table("T_QUERY_SQL", 3);
            // Parameter names work with or without the leading colon; the UPDATE matches only ID
            // 1, so Execute reports one row.
            Assert.Equal(1, new SqlBuilder(conStr).SqlText("UPDATE " + t + " SET NAME = :name WHERE ID = :id").Parameters("name", "新").Parameters(":id", 1).Execute());
            DataTable dt = new SqlBuilder(conStr).SqlText("SELECT NAME FROM " + t + " WHERE ID <= :id ORDER BY ID")
                .Parameters(new DataBaseBuilder(conStr).CreateParameter("id", 2)).Select();
            Assert.Equal("新", dt.Rows[0]["NAME"]);
            Assert.Equal(2, dt.Rows.Count);
            // Row 3 holds AMOUNT 3 * 1.5 = 4.5.
            Assert.Equal(4.5m, new SqlBuilder(conStr).SqlText("SELECT AMOUNT FROM " + t + " WHERE ID = :id").Parameters("id", 3).Select<decimal>());
            Assert.True(new SqlBuilder(conStr).SqlText("SELECT 1 FROM " + t + " WHERE ID = 3").Exists());
            // With a pool of one connection and a short wait, the second Exists only gets a
            // connection if the first gave its connection back, even though it found no row.
            string onePool = conStr + ";Maximum Pool Size=1;Timeout=3";
            Assert.False(new SqlBuilder(onePool).SqlText("SELECT 1 FROM " + t + " WHERE ID = 9").Exists());
            Assert.False(new SqlBuilder(onePool).SqlText("SELECT 1 FROM " + t + " WHERE ID = 9").Exists());
            using (IDataReader reader = new SqlBuilder(conStr).SqlText("SELECT ID FROM " + t + " ORDER BY ID DESC").DataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal(3, reader.GetInt32(0));
            }
        }
    }
}
