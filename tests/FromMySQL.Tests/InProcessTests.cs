using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FromMySQL.Tests
{
    // The stand-ins that Program's settings point at in this process (see StandIns.PointSettings).
    public class InProcessStandIns : IDisposable
    {
        public readonly string Dir = StandIns.NewFolder("inprocess");
        Run sql, export;

        public InProcessStandIns()
        {
            StandIns.WriteFeed(Path.Combine(Dir, "feed"), "agent", @"
id:8801
updated:2026-11-01 08:00:00
first_name:Ann
last_name:Lee
address:1 Office Park", @"
id:8802
updated:2026-11-01 08:05:00
first_name:Bob
last_name:Ray
address:2 Office Park");
            StandIns.WriteFeed(Path.Combine(Dir, "feed"), "office", @"
id:71
updated:2026-10-30 12:00:00
abbreviated:TX
office_name:Lone Star Realty", @"
id:72
updated:2026-10-30 12:30:00
abbreviated:CO
office_name:Front Range Homes");
            sql = StandIns.SqlServer(StandIns.InProcessSqlPort, Path.Combine(Dir, "nc.db"));
            export = StandIns.ExportServer(StandIns.InProcessExportPort, Path.Combine(Dir, "feed"));
        }

        public void Dispose()
        {
            // FromMySQLOffices.Update never returns and asks again at once: a stopped export stand-in holds
            // its thread in a pending request until the test process ends.
            Process.Start("kill", "-STOP " + export.Process.Id).WaitForExit();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => export.Dispose();
            sql.Dispose();
            StandIns.Delete(Dir);
        }
    }

    [CollectionDefinition("in-process")]
    public class InProcessCollection : ICollectionFixture<InProcessStandIns>
    {
    }

    [Collection("in-process")]
    public class InProcessTests
    {
        [Fact]
        public void AgentsUpdateInsertsAgentsAndHandsOnTheAnswer()
        {
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagents.txt");
            StringBuilder answer = new StringBuilder();
            FromMySQLAgents.Update(ref answer);

            Assert.Single(StandIns.Rows("select * from ent where MySQLID='a_8801'", Program.connectionStringRE));
            Assert.Single(StandIns.Rows("select * from ent where MySQLID='a_8802'", Program.connectionStringRE));
            Assert.Contains("id:8802\r\n", answer.ToString());
        }

        [Fact]
        public void OfficesUpdateInsertsOffices()
        {
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt");
            new Thread(FromMySQLOffices.Update) { IsBackground = true }.Start();

            Assert.True(StandIns.WaitFor(() => StandIns.Rows("select * from ents where enttypeid=2 and MySQLID in ('o_71','o_72')", Program.connectionStringRE).Count == 2, 30));
        }

        [Fact]
        public void GetDataTableAnswersNullOnADuplicateKey()
        {
            Assert.NotNull(Program.GetDataTable("insert into ent (MySQLID) values('dup')", Program.connectionStringRE));
            Assert.Null(Program.GetDataTable("insert into ent (MySQLID) values('dup')", Program.connectionStringRE));
            Assert.Single(StandIns.Rows("select * from ent where MySQLID='dup'", Program.connectionStringRE));
        }
    }
}
