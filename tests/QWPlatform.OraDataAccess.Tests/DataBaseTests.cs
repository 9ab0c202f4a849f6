using System;
using QWPlatform.OraDataAccess.Builders;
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
            Assert.False(new DataBaseBuilder("Host=localhost;Port=1;Username=ora;Password=ora;Database=ora;Timeout=2").OpenDataBase());
            DateTime sysdate = new SqlBuilder(conStr).SqlText("select sysdate from dual").Select<DateTime>();
            Assert.InRange((db.GetDateTime - sysdate).TotalSeconds, -3, 3);
        }
    }
}
