/*
 * Runs a copy of the built program as a separate process, against SqlServer and ExportServer
 * processes that serve two agents and eight listings. The program starts before its database is
 * up, so the test first measures its retry rate. It then starts the servers, seeds rows that the
 * listings will change, and waits for the listing sync state file. The checks cover inserted
 * agents and listings, their sample tables, listings that are skipped or deleted, the date in the
 * state file, and the answers banked in each member folder. A second test checks that a value that
 * is no date stops a sync and is reported on the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FromMySQL.Tests
{
    // The program as the README starts it (its Main, its App.config), on a machine that is no cluster member.
    public class MasterSyncTests
    {
        [Fact]
        public void SyncsAgentsThenListingsAndBanksEachAnswer()
        {
            string dir = StandIns.NewFolder("master");
            int sqlPort = StandIns.FreePort(), exportPort = StandIns.FreePort();
            string re = StandIns.ConnectionString(sqlPort);
            string feed = Path.Combine(dir, "feed");
            // Backslash is no separator on Linux, so this is the file "\syncstate.txt" inside
            // dir/app. CopyProgram skips files with such names when it copies a build.
            string state = Path.Combine(dir, "app", "\\syncstate.txt");
            StandIns.WriteFeed(feed, "agent", @"
id:7701
updated:2026-11-01 08:00:00
first_name:Ann
last_name:Lee
address:1 Office Park", @"
id:7790
updated:2026-11-01 08:05:00
first_name:Bob
last_name:Ray
address:5 Office Park");
            StandIns.WriteFeed(feed, "listing", @"
id:2110
updated:2026-11-02 09:00:00
active:1
abbreviated:TX
address:10 New Rd", @"
id:2190
updated:2026-11-02 09:01:00
active:0
abbreviated:TX
address:90 Gone Rd", @"
id:2205
updated:2026-11-02 09:02:00
active:1
abbreviated:TX
city:Austin
address:5 Congress Ave", @"
id:2290
updated:2026-11-02 09:03:00
active:1
abbreviated:TX
address:90 Elm St", @"
id:2302
updated:2026-11-02 09:04:00
active:true
abbreviated:CO
address:2 Larimer St", @"
id:2345
updated:2026-11-02 09:05:00
active:0
abbreviated:TX
address:45 Main St", @"
id:2350
updated:2026-11-02 09:06:00
active:1
address:50 Unknown Rd", @"
id:2333
updated:2026-11-02 09:07:00
active:1
abbreviated:CO
address:33 Pearl St
sold_on:pending");

            // The master port gets a free port that nothing listens on; only the local database
            // and the export service are started.
            string program = StandIns.CopyProgram(dir, sqlPort, StandIns.FreePort(), exportPort);
            Run run = StandIns.Start(0, dir, "dotnet", program);
            // the local database is not up yet: the program waits for it, trying again every 2 s
            Assert.True(StandIns.WaitFor(() => run.Output.Contains("Could not open a connection"), 30), run.Output);
            // The first failure has already been seen. Over the next 4 s, tries every 2 s add at
            // most two more (at 2 s and 4 s), so a count above 3 means the program retries too
            // fast.
            Thread.Sleep(4000);
            // Splitting on the message gives one piece more than it has occurrences.
            int tries = run.Output.Split("Could not open a connection").Length - 1;

            using (StandIns.SqlServer(sqlPort, Path.Combine(dir, "nc.db")))
            using (StandIns.ExportServer(exportPort, feed))
            {
                // rows that the local database already holds: 2110 comes changed, 2190 comes inactive
                Program.GetDataTable("insert into ent (MySQLID, abbreviated, address, active, samplegroup) values('2110', 'TX', '10 Old Rd', '1', 1)", re);
                // 2190 is held in samplegroup 2 with a copy in ent_sample. Its feed record comes
                // with active:0, so both rows are expected to be gone afterwards.
                Program.GetDataTable("insert into ent (MySQLID, abbreviated, address, active, samplegroup) values('2190', 'TX', '90 Gone Rd', '1', 2)", re);
                Program.GetDataTable("insert into ent_sample (MySQLID, abbreviated, address, active) values('2190', 'TX', '90 Gone Rd', '1')", re);

                // agents come on the first fetch, listings on the next, after a 30 s sleep
                bool synced = StandIns.WaitFor(() => File.Exists(state), 90);
                // The program is killed before the asserts, so no later fetch can change the rows
                // they read.
                run.Dispose();
                Assert.True(tries <= 3, tries + " tries in 4 s");
                Assert.True(synced, "no listing sync state:\n" + run.Output);
                Assert.Contains("==============", run.Output);
                Assert.Contains("inserted", run.Output);

                Assert.Single(StandIns.Rows("select * from ent where MySQLID='a_7701'", re));
                Assert.Single(StandIns.Rows("select * from ent where MySQLID='a_7790'", re));
                Assert.Single(StandIns.Rows("select * from ent_sample where MySQLID='a_7790'", re));

                // Each new listing must have exactly one ent row with the given samplegroup, a
                // textindex that holds its id followed by ". ", and a 32-character hash. 2302
                // counts as active even though its active field is "true", not "1". The asserts
                // after the loop show the placement: group 2 rows also go to ent_sample, group 3
                // rows to ent_sample_2, and group 1 rows to neither.
                foreach (var listing in new[] { ("2205", "1"), ("2290", "2"), ("2302", "3"), ("2333", "1") })
                {
                    var rows = StandIns.Rows("select * from ent where MySQLID='" + listing.Item1 + "'", re);
                    Assert.Single(rows);
                    Assert.Equal(listing.Item2, rows[0]["samplegroup"].ToString());
                    Assert.Contains(listing.Item1 + ". ", rows[0]["textindex"].ToString());
                    Assert.Equal(32, rows[0]["hash"].ToString().Length);
                }
                Assert.Single(StandIns.Rows("select * from ent_sample where MySQLID='2290'", re));
                Assert.Single(StandIns.Rows("select * from ent_sample_2 where MySQLID='2302'", re));
                Assert.Empty(StandIns.Rows("select * from ent_sample where MySQLID in ('2205','2302','2333')", re));
                Assert.Empty(StandIns.Rows("select * from ent_sample_2 where MySQLID in ('2205','2290','2333')", re));

                // a sold_on that is no date is left out; new inactive and unabbreviated listings are not inserted
                Assert.Equal("", StandIns.Rows("select sold_on from ent where MySQLID='2333'", re)[0][0].ToString());
                Assert.Empty(StandIns.Rows("select * from ent where MySQLID in ('2345','2350')", re));

                // a held listing is updated, not added again; a held one that comes inactive is deleted
                var updated = StandIns.Rows("select * from ent where MySQLID='2110'", re);
                Assert.Single(updated);
                Assert.Equal("10 New Rd", updated[0]["address"].ToString());
                Assert.Empty(StandIns.Rows("select * from ent where MySQLID='2190'", re));
                Assert.Empty(StandIns.Rows("select * from ent_sample where MySQLID='2190'", re));
            }

            string[] listingState = File.ReadAllText(state).Split("\r\n");
            // 09:07 is the updated value of 2333, the latest in the listing feed, which
            // ExportServer serves in updated order.
            Assert.Equal(new DateTime(2026, 11, 2, 9, 7, 0), DateTime.Parse(listingState[0]));
            // The agent sync state uses the same backslash-leading file name in the app folder.
            Assert.True(File.Exists(Path.Combine(dir, "app", "\\syncstateagent.txt")));

            foreach (string member in new[] { "LIVE-NC-1", "LIVE-NC-2", "BU-UNCLAIMED" })
            {
                // Each of the three member folders under the "D:" folder must get its own copy of
                // both answers, each copy starting with a lastentid line.
                string[] banked = Directory.GetFiles(Path.Combine(dir, "D:", "RepData", member));
                string agents = File.ReadAllText(banked.Single(f => f.EndsWith("_agent0.txt")));
                string listings = File.ReadAllText(banked.Single(f => f.EndsWith("_listing0.txt")));
                Assert.StartsWith("lastentid:\t", agents);
                Assert.Contains("id:7701\r\n", agents);
                Assert.Contains("id:2205\r\n", listings);
            }
            StandIns.Delete(dir);
        }

        [Fact]
        public void ReportsWhatStopsASync()
        {
            string dir = StandIns.NewFolder("report");
            int sqlPort = StandIns.FreePort(), exportPort = StandIns.FreePort();
            string program = StandIns.CopyProgram(dir, sqlPort, StandIns.FreePort(), exportPort);

            // a sync state that is no date stops the program at its start
            File.WriteAllText(Path.Combine(dir, "app", "\\syncstate.txt"), "never\r\n\r\n\r\n0");
            using (Run run = StandIns.Start(0, dir, "dotnet", program))
            {
                // The first wait bounds the test at 30 s. The second call, without a timeout, also
                // waits for the redirected output to be fully read, so Output holds the program's
                // last lines.
                Assert.True(run.Process.WaitForExit(30000));
                run.Process.WaitForExit();
                Assert.Contains("'never'", run.Output);
            }

            // an agent whose updated is no date stops its batch each time
            File.Delete(Path.Combine(dir, "app", "\\syncstate.txt"));
            // ExportServer answers for agents with this record only. Its updated value is compared
            // as a string, and "garbage" sorts after any date, so the record is served whatever
            // the requested date.
            StandIns.WriteFeed(Path.Combine(dir, "feed"), "agent", "id:7701\nupdated:garbage");
            using (StandIns.SqlServer(sqlPort, Path.Combine(dir, "nc.db")))
            using (StandIns.ExportServer(exportPort, Path.Combine(dir, "feed")))
            using (Run run = StandIns.Start(0, dir, "dotnet", program))
                Assert.True(StandIns.WaitFor(() => run.Output.Contains("'garbage'"), 30), run.Output);
            StandIns.Delete(dir);
        }
    }
}
