using System.IO;
using Xunit;

using Drarivan.C.Core;

namespace DBManager.Tests
{
    public class SqliteJobTests
    {
        [Fact]
        public void OpensAndTestsTheConfiguredDatabase()
        {
            string file = Host.Start(Global.Config.eDBType.SQLite);
            Assert.True(Global.newDB.TestConnectDB());
            Assert.True(Global.newDB.TestConnectDB(file));
            Assert.True(Global.newDB.Disconnect());
        }
    }
}
