/*
 * Checks that a registered table reports an insert, an update and a delete in that order, each
 * with a table-qualified name, a row ID and the data source. After unregistration the table must
 * fall silent. Events go into a BlockingCollection so the test thread can wait up to 10 seconds
 * for each one.
 */
using System;
using System.Collections.Concurrent;
using QWPlatform.DataIntface.Builders;
using QWPlatform.DataIntface.Entity;
using QWPlatform.OraDataAccess.Builders;
using Xunit;

namespace QWPlatform.OraDataAccess.Tests
{
    public class NotificationTests
    {
        [Fact]
        public void RegisteredTableReportsEveryRowChangeUntilUnregistered()
        {
            string t = TestDb.Table("T_NOTIFY", 1);
            var events = new BlockingCollection<DependencyEventArgs>();
            IDataBaseBuilder db = new DataBaseBuilder(TestDb.ConStr);
            db.OnTableChangeEvent += (sender, e) => events.Add(e);

            Assert.True(db.RegisterDependencyTable(t));
            // Registering the same table a second time returns false instead of registering again.
            Assert.False(db.RegisterDependencyTable(t));
            TestDb.Sql("INSERT INTO " + t + "(ID) VALUES (2)");
            TestDb.Sql("UPDATE " + t + " SET NAME = 'x' WHERE ID = 1");
            TestDb.Sql("DELETE FROM " + t + " WHERE ID = 2");
            foreach (DependencyType expected in new[] { DependencyType.Insert, DependencyType.Update, DependencyType.Delete })
            {
                DependencyEventArgs e;
                Assert.True(events.TryTake(out e, TimeSpan.FromSeconds(10)));
                Assert.Equal(expected, e.DoType);
                Assert.EndsWith("." + t, e.ResourceName);
                Assert.False(string.IsNullOrEmpty(e.RowId));
                Assert.Contains("ora", e.DataSource);
            }

            Assert.True(db.UnRegisterDependencyTable(t));
            TestDb.Sql("INSERT INTO " + t + "(ID) VALUES (3)");
            // After unregistration, a further insert must raise no event within 2 seconds.
            Assert.False(events.TryTake(out _, TimeSpan.FromSeconds(2)));
        }
    }
}
