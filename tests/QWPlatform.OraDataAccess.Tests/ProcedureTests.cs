/*
 * Integration tests that drive ProcedureBuilder against procedures the constructor creates in the
 * test database. They cover in and out parameters, a ref cursor out parameter read through its own
 * data reader, and a raised database error. xUnit builds a new ProcedureTests instance for each
 * test, so the CREATE OR REPLACE statements rerun and T_PROC_ROWS is rebuilt with IDs 1 to 5 every
 * time. Calls run either on the builder's own connection or inside a Transaction, and
 * ParameterValue reads the out values back by name after Execute.
 */
using System.Collections.Generic;
using System.Data;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;
using QWPlatform.DataIntface;
using QWPlatform.OraDataAccess.Builders;
using QWPlatform.OraDataAccess.Database;
using QWPlatform.SystemLibrary;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class ProcedureTests
    {
        private readonly string conStr = TestDb.ConStr;

        public ProcedureTests()
        {
            // P_TEST_CALC adds its three numbers into p_total and prefixes p_name with "hello " in
            // p_msg, so inputs 1, 2.5 and 3 with name 世界 give 6.5 and "hello 世界".
            TestDb.Sql("CREATE OR REPLACE PROCEDURE P_TEST_CALC(p_a numeric, p_b numeric, p_c numeric, p_name varchar, OUT p_total numeric, OUT p_msg varchar)"
                + " LANGUAGE plpgsql AS $$ BEGIN p_total := p_a + p_b + p_c; p_msg := 'hello ' || p_name; END $$");
            TestDb.Sql("CREATE OR REPLACE PROCEDURE P_TEST_FAIL(p_a numeric) LANGUAGE plpgsql AS $$ BEGIN RAISE EXCEPTION 'failed %', p_a; END $$");
            // The five rows feed the cursor procedure below, and rebuilding them here keeps each
            // test's row set fixed.
            TestDb.Table("T_PROC_ROWS", 5);
            TestDb.Sql("CREATE SCHEMA IF NOT EXISTS PKG_TEST");
            // The procedure sits in schema PKG_TEST, so the builder calls it by a dotted name; it
            // opens p_cur over the rows with ID at least p_min, ordered by ID.
            TestDb.Sql("CREATE OR REPLACE PROCEDURE PKG_TEST.OPEN_ROWS(p_min int, OUT p_cur refcursor) LANGUAGE plpgsql"
                + " AS $$ BEGIN OPEN p_cur FOR SELECT ID, NAME FROM T_PROC_ROWS WHERE ID >= p_min ORDER BY ID; END $$");
        }

        [Fact]
        public void ProcedureTakesInParametersAndHandsBackOutValues()
        {
            var builder = new ProcedureBuilder(conStr).Procedure("P_TEST_CALC");
            // Each Paramter overload is used once: name and value, name with DbType, a ready
            // OracleParameter, and an array of parameters; the out parameters carry a size for the
            // value that comes back.
            builder.Paramter("p_a", 1).Paramter("p_b", DbType.Decimal, 2.5m).Paramter(new OracleParameter("p_c", 3))
                .Paramter(new IDataParameter[] { new OracleParameter("p_name", "世界") })
                .ParamterOut("p_total", DbType.Decimal, 10).ParamterOut("p_msg", DbType.String, 50);
            builder.Execute();
            Assert.Equal(6.5m, builder.ParameterValue<decimal>("p_total"));
            Assert.Equal("hello 世界", builder.ParameterValue<string>("p_msg"));
            // p_a was sent in as 1, yet the test expects 0 when it is read back, and an unknown
            // name gives null instead of throwing.
            Assert.Equal(0m, builder.ParameterValue<decimal>("p_a"));
            Assert.Null(builder.ParameterValue<string>("unknown"));

            ITransaction trans = new Transaction(conStr).BeginTrans();
            // The same builder is reused, and the test adds every parameter again after Procedure;
            // inputs of 1, 1 and 1 give a total of 3.
            builder.Procedure("P_TEST_CALC").Paramter("p_a", 1).Paramter("p_b", 1).Paramter("p_c", 1).Paramter("p_name", "x")
                .ParamterOut("p_total", DbType.Decimal, 10).ParamterOut("p_msg", DbType.String, 50);
            builder.Execute(trans);
            trans.CommitTrans();
            // The out value is read after CommitTrans, so it stays on the builder once the
            // transaction has ended.
            Assert.Equal(3m, builder.ParameterValue<decimal>("p_total"));
        }

        [Fact]
        public void PackageProcedureHandsBackRefCursorRows()
        {
            var builder = new ProcedureBuilder(conStr).Procedure("PKG_TEST.OPEN_ROWS");
            builder.Paramter("p_min", 3).ParamterOut("p_cur");
            ITransaction trans = new Transaction(conStr).BeginTrans();
            // With a transaction, ExecuteDataReader hands back the transaction's own connection,
            // and the cursor is read before CommitTrans while that connection is still open.
            IDbConnection connection = builder.ExecuteDataReader(trans);
            Assert.Same(trans.TransObject.Connection, connection);
            var ids = new List<int>();
            // With p_min 3 the cursor yields IDs 3, 4 and 5 in that order.
            using (IDataReader reader = builder.ParameterValue<OracleRefCursor>("p_cur").GetDataReader())
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
            }
            trans.CommitTrans();
            Assert.Equal(new[] { 3, 4, 5 }, ids);

            builder.Procedure("PKG_TEST.OPEN_ROWS").Paramter("p_min", 5).ParamterOut("p_cur");
            // Passing null makes the builder open a connection of its own, which the caller
            // disposes; with p_min 5 only the row named N5 is left.
            using (IDbConnection own = builder.ExecuteDataReader(null))
            using (IDataReader reader = builder.ParameterValue<OracleRefCursor>("p_cur").GetDataReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("N5", reader["NAME"]);
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public void FailingProcedureRaisesDataAccessException()
        {
            // P_TEST_FAIL raises "failed" followed by p_a, so p_a 7 must show up as "failed 7" in
            // the DataAccessException, which keeps the OracleException as its inner exception.
            var ex = Assert.Throws<DataAccessException>(() => new ProcedureBuilder(conStr).Procedure("P_TEST_FAIL").Paramter("p_a", 7).Execute());
            Assert.IsType<OracleException>(ex.InnerException);
            Assert.Contains("failed 7", ex.Message);
        }
    }
}
