/*
 * Checks DataBaseBuilder's connection test, server clock, schema listings and procedure-parameter
 * lookup, along with OracleProviderParameterCache's derivation and caching. The schema objects are
 * created with PostgreSQL DDL through TestDb.Sql. The builders must still report them in Oracle
 * style: upper-case names, the PKG_SCHEMA schema as a package and its procedure as PKG_SCHEMA.RUN.
 */
using System;
using System.Data;
using System.Linq;
using Oracle.DataAccess.Client;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.OraDataAccess.Provider;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class DataBaseTests
    {
        private readonly string conStr = TestDb.ConStr;

        [Fact]
        public void OpensDatabaseAndTakesItsClock()
        {
            var db = new DataBaseBuilder(conStr);
            Assert.True(db.OpenDataBase());
            // Port 1 with a 2-second timeout makes the connection fail quickly, and OpenDataBase
            // must report false rather than throw.
            Assert.False(new DataBaseBuilder("Host=localhost;Port=1;Username=ora;Password=ora;Database=ora;Timeout=2").OpenDataBase());
            DateTime sysdate = new SqlBuilder(conStr).SqlText("select sysdate from dual").Select<DateTime>();
            // The builder's GetDateTime and the database's sysdate must agree within 3 seconds
            // either way.
            Assert.InRange((db.GetDateTime - sysdate).TotalSeconds, -3, 3);
        }
    
        private static string[] Column(DataTable dt, int index)
        {
            // Takes the value at the given column index from every row as a string, so names are
            // compared whatever the column's type.
            return dt.Rows.Cast<DataRow>().Select(r => r[index].ToString()).ToArray();
        }

        [Fact]
        public void ListsTheUsersTablesViewsProceduresAndPackages()
        {
            // Dropping with CASCADE also removes the dependent V_SCHEMA, so the CREATE VIEW below
            // succeeds when the test runs again.
            TestDb.Sql("DROP TABLE IF EXISTS T_SCHEMA_COLS CASCADE");
            TestDb.Sql("CREATE TABLE T_SCHEMA_COLS (ZETA int, ALPHA varchar(10), MIDDLE date)");
            TestDb.Sql("CREATE VIEW V_SCHEMA AS SELECT ALPHA FROM T_SCHEMA_COLS");
            TestDb.Sql("CREATE OR REPLACE PROCEDURE P_SCHEMA_ARGS(p_in numeric, p_name varchar, OUT p_day date, OUT p_cur refcursor)"
                + " LANGUAGE plpgsql AS $$ BEGIN p_day := current_date; END $$");
            TestDb.Sql("CREATE SCHEMA IF NOT EXISTS PKG_SCHEMA");
            TestDb.Sql("CREATE OR REPLACE PROCEDURE PKG_SCHEMA.RUN(p_x int) LANGUAGE plpgsql AS $$ BEGIN END $$");
            var db = new DataBaseBuilder(conStr);

            string[] tables = Column(db.GetALLTables(), 0);
            Assert.Contains("T_SCHEMA_COLS", tables);
            Assert.DoesNotContain("V_SCHEMA", tables);
            Assert.DoesNotContain("DUAL", Column(db.GetAllViews(), 0));
            Assert.Contains("V_SCHEMA", Column(db.GetAllViews(), 0));
            Assert.Contains("P_SCHEMA_ARGS", Column(db.GetAllProcs(), 0));
            Assert.Contains("PKG_SCHEMA", Column(db.GetPackages(), 0));
            Assert.Contains("PKG_SCHEMA.RUN", db.GetAllProcsIncodePackage());
            // Columns must come back in declaration order (ZETA, ALPHA, MIDDLE), not
            // alphabetically.
            Assert.Equal(new[] { "ZETA", "ALPHA", "MIDDLE" }, Column(db.GetColumnByTabName("T_SCHEMA_COLS"), 0));
        }

        [Fact]
        public void ReadsProcedureParametersWithDirectionAndType()
        {
            TestDb.Sql("CREATE OR REPLACE PROCEDURE P_PARAMS(p_in numeric, p_name varchar, OUT p_day date, INOUT p_cur refcursor)"
                + " LANGUAGE plpgsql AS $$ BEGIN END $$");
            var expected = new[]
            {
                "P_IN Input Decimal", "P_NAME Input Varchar2", "P_DAY Output Date", "P_CUR InputOutput RefCursor"
            };
            // Each parameter becomes "NAME Direction OracleDbType", so one array comparison checks
            // the name's case, the direction and the type.
            Func<OracleParameter[], string[]> describe = ps => ps.Select(p => p.ParameterName + " " + p.Direction + " " + p.OracleDbType).ToArray();

            // A lower-case procedure name must still find P_PARAMS and yield upper-case parameter
            // names.
            var looked = new DataBaseBuilder(conStr).GetProcedureParameter("p_params").Cast<OracleParameter>().ToArray();
            Assert.Equal(expected, describe(looked));

            OracleParameter[] derived = OracleProviderParameterCache.GetSpParameterSet(conStr, "P_PARAMS", true);
            Assert.Equal(expected, describe(derived));
            OracleParameter[] again = OracleProviderParameterCache.GetSpParameterSet(conStr, "P_PARAMS", true);
            Assert.Equal(expected, describe(again));
            // A second lookup must return new OracleParameter objects, so values set on one set
            // cannot leak into another.
            Assert.NotSame(derived[0], again[0]);
            Assert.Equal(expected, describe(OracleProviderParameterCache.GetSpParameterSet(conStr, "P_PARAMS", false)));
            TestDb.Sql("CREATE OR REPLACE PROCEDURE P_NO_ARGS() LANGUAGE plpgsql AS $$ BEGIN END $$");
            // A procedure without arguments gives an empty array, not null.
            Assert.Empty(OracleProviderParameterCache.GetSpParameterSet(conStr, "P_NO_ARGS", false));

            OracleProviderParameterCache.CacheParameterSet(conStr, "P_CACHED", derived);
            Assert.Equal(expected, describe(OracleProviderParameterCache.GetCachedParameterSet(conStr, "P_CACHED")));
            // A name never cached gives null rather than deriving the parameters.
            Assert.Null(OracleProviderParameterCache.GetCachedParameterSet(conStr, "P_NOT_CACHED"));
        }
    }
}
