using System;
using System.Collections.Generic;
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

        /// <summary>
        /// The third agent's updated is no date on purpose: the agents test expects the two agents
        /// before it to be kept and the error to be reported.
        /// </summary>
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
last_name:O'Ray
address:2 Office Park", @"
id:8803
updated:garbage
first_name:Cy
last_name:Doe
address:3 Office Park");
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

    /// <summary>
    /// Every test class in this collection shares one InProcessStandIns, and xUnit runs a
    /// collection's tests one at a time, so they never write the shared feed files or database at
    /// once.
    /// </summary>
    [CollectionDefinition("in-process")]
    public class InProcessCollection : ICollectionFixture<InProcessStandIns>
    {
    }

    [Collection("in-process")]
    public class InProcessTests
    {
        readonly string feed;

        public InProcessTests(InProcessStandIns standIns)
        {
            feed = Path.Combine(standIns.Dir, "feed");
        }

        [Fact]
        public void AgentsUpdateInsertsAgentsAndHandsOnTheAnswer()
        {
            // a sync state that is no date ends the call, and is reported
            StringBuilder answer = new StringBuilder();
            // Off Windows the backslash is part of the file name, not a separator, so this is a
            // file named "\syncstateagents.txt" in the base directory.
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagents.txt", "never\r\n");
            Assert.True(StandIns.WritesToConsole("'never'", () => FromMySQLAgents.Update(ref answer)));
            // Removed so the next call does not stop on the 'never' state again.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagents.txt");
            // the third agent's updated is no date: the two before it are kept, the error is reported
            Assert.True(StandIns.WritesToConsole("'garbage'", () => FromMySQLAgents.Update(ref answer)));

            Assert.Single(StandIns.Rows("select * from ent where MySQLID='a_8801'", Program.connectionStringRE));
            Assert.Equal("O'Ray", StandIns.Rows("select last_name from ent where MySQLID='a_8802'", Program.connectionStringRE)[0][0]);
            Assert.Contains("id:8802\r\n", answer.ToString());
        }

        [Fact]
        public void OfficesUpdateInsertsAndUpdatesOffices()
        {
            // a sync state that is no date ends the call, and is reported
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt", "never\r\n");
            Assert.True(StandIns.WritesToConsole("'never'", FromMySQLOffices.Update));
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt");

            // a held office that comes as the 17th of a batch is updated
            Program.GetDataTable("insert into ents (MySQLID, abbreviated, office_name) values('o_90', 'TX', 'Old Name')", Program.connectionStringRE);
            // Office 71 plus the 15 offices 72..86 make 16 records, so office 90 is the 17th.
            // Their updated times run from 13:12 to 13:26 (minute i - 60), which falls between the
            // times of 71 and 90.
            List<string> offices = new List<string> { "id:71\nupdated:2026-10-30 12:00:00\nabbreviated:TX\noffice_name:Lone Star Realty" };
            for (int i = 72; i <= 86; i++)
                offices.Add("id:" + i + "\nupdated:2026-10-30 13:" + (i - 60) + ":00\nabbreviated:CO\noffice_name:Office " + i);
            offices.Add("id:90\nupdated:2026-10-30 14:00:00\nabbreviated:TX\noffice_name:New Name");
            StandIns.WriteFeed(feed, "office", offices.ToArray());
            // Update never returns. A background thread keeps it from holding the test process
            // open, and it keeps fetching for the rest of this test.
            new Thread(FromMySQLOffices.Update) { IsBackground = true }.Start();

            Assert.True(StandIns.WaitFor(() => StandIns.Rows("select * from ents where enttypeid=2 and MySQLID in ('o_71','o_86')", Program.connectionStringRE).Count == 2, 30));
            Assert.True(StandIns.WaitFor(() => StandIns.Rows("select * from ents where MySQLID='o_90' and office_name='New Name'", Program.connectionStringRE).Count == 1, 10));

            // an office whose updated is no date stops the batch each time; the error is reported
            Assert.True(StandIns.WritesToConsole("'garbage'", () => StandIns.WriteFeed(feed, "office", "id:91\nupdated:garbage\nabbreviated:TX")));
            // Puts the valid offices back, so the Update thread that is still running no longer
            // meets the garbage office.
            StandIns.WriteFeed(feed, "office", offices.ToArray());
        }

        [Fact]
        public void GetDataTableAnswersNullOnADuplicateKey()
        {
            // This holds only while no 'dup' row exists. The database is shared by the whole
            // collection and lives as long as the fixture.
            Assert.NotNull(Program.GetDataTable("insert into ent (MySQLID) values('dup')", Program.connectionStringRE));
            // A duplicate key answers null instead of throwing, and the single row below shows
            // that nothing was added.
            Assert.Null(Program.GetDataTable("insert into ent (MySQLID) values('dup')", Program.connectionStringRE));
            Assert.Single(StandIns.Rows("select * from ent where MySQLID='dup'", Program.connectionStringRE));
        }
    }
}
