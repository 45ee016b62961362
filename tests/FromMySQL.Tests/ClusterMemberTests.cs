/*
 * Runs the built program under unshare with its host name set to LIVE-NC-1, against two SqlServer
 * processes: one as its local database and one as the master. The master holds three ent rows, and
 * a bank file for LIVE-NC-1 carries two listings after a lastentid line. The test waits until the
 * program deletes that file, then checks that local ent ids 1 to 3 follow the master's rows in
 * order, and that the banked values are the ones kept.
 */
using System.IO;
using Xunit;

namespace FromMySQL.Tests
{
    // The program on a cluster member: run under its own UTS namespace with the host name LIVE-NC-1.
    public class ClusterMemberTests
    {
        [Fact]
        public void CopiesMissingRowsFromMasterAndAppliesTheBank()
        {
            string dir = StandIns.NewFolder("member");
            int localPort = StandIns.FreePort(), masterPort = StandIns.FreePort();
            string local = StandIns.ConnectionString(localPort), master = StandIns.ConnectionString(masterPort);

            using (StandIns.SqlServer(localPort, Path.Combine(dir, "local.db")))
            using (StandIns.SqlServer(masterPort, Path.Combine(dir, "master.db")))
            {
                foreach (string id in new[] { "3101", "3102", "3103" })
                    Program.GetDataTable("insert into ent (MySQLID, abbreviated, address, active, samplegroup) values('" + id + "', 'TX', 'master " + id + "', '1', 1)", master);

                // the master banked a listing answer after its ent reached id 3; the member holds nothing yet
                string bank = Path.Combine(dir, "Z:", "LIVE-NC-1", "202611020900000000_listing0.txt");
                // On Linux "Z:" is an ordinary folder name, so the bank lands inside dir, which is
                // also the working directory the program is started in.
                Directory.CreateDirectory(Path.GetDirectoryName(bank));
                // 3104 is only in the bank, so its local row can come from nowhere else; 3102 is
                // in both places with different addresses, which shows which source is applied
                // last.
                File.WriteAllText(bank, "lastentid:\t3\r\n"
                    + "id:3102\r\nupdated:2026-11-02 09:00:00\r\nactive:1\r\nabbreviated:TX\r\naddress:banked 3102\r\n[itemend]\r\n"
                    + "id:3104\r\nupdated:2026-11-02 09:01:00\r\nactive:1\r\nabbreviated:TX\r\naddress:banked 3104\r\n[itemend]\r\n");

                // The export port is a fresh free port with nothing behind it, so this run gets no
                // answers from an export service.
                string program = StandIns.CopyProgram(dir, localPort, masterPort, StandIns.FreePort());
                // unshare -u gives the shell its own UTS namespace, so the host name it writes
                // changes only inside that namespace. sh -c takes the program path as $0, and exec
                // replaces the shell with dotnet. Port 0 tells Start not to wait for a listener.
                Run run = StandIns.Start(0, dir, "unshare", "-u", "sh", "-c",
                    "echo LIVE-NC-1 > /proc/sys/kernel/hostname && exec dotnet \"$0\"", program);
                // a bank file is read once it is 30 s old, then deleted
                bool read = StandIns.WaitFor(() => !File.Exists(bank), 90);
                // The program is killed before the asserts so it can't change rows while they run.
                // Its Output is still available for the failure message.
                run.Dispose();
                Assert.True(read, "bank file not taken:\n" + run.Output);

                // Local ids 1, 2 and 3 must hold 3101, 3102 and 3103, the master's rows in the
                // order they were inserted.
                for (int id = 1; id <= 3; id++)
                    Assert.Equal("310" + id, StandIns.Rows("select MySQLID from ent where id=" + id, local)[0][0].ToString());
                Assert.Equal("master 3101", StandIns.Rows("select address from ent where MySQLID='3101'", local)[0][0].ToString());
                Assert.Equal("banked 3102", StandIns.Rows("select address from ent where MySQLID='3102'", local)[0][0].ToString());
                Assert.Equal("banked 3104", StandIns.Rows("select address from ent where MySQLID='3104'", local)[0][0].ToString());
            }
            StandIns.Delete(dir);
        }
    }
}
