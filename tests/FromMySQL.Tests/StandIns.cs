/*
 * Builds the environment the tests run the program in: free loopback ports, temporary folders,
 * copies of the built program with its App.config pointed at chosen ports, feed files, and child
 * processes for the SqlServer and ExportServer stubs and for the program itself. Before any test
 * runs, a module initializer writes a config for the in-process calls to Program and points the
 * AppDomain at it. Each child process is wrapped in a Run, which collects its stdout and stderr
 * lines and kills its whole process tree on Dispose. Start can wait for a port to accept
 * connections, and WaitFor polls a condition every half second until a deadline.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FromMySQL;

namespace FromMySQL.Tests
{
    // Starts the stand-ins (stubs/) and the program for the tests, each on a free port of 127.0.0.1, in folders of its own.
    static class StandIns
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// BaseDirectory ends in bin/&lt;configuration&gt;/net10.0/. Trimming the last slash and
        /// taking Parent gives the configuration folder: for .../bin/Debug/net10.0/ it gives Debug.
        /// Stubs and program copies are then taken from that same build configuration.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;

        // Ports of the stand-ins that the in-process calls reach through Program's settings.
        public static readonly int InProcessSqlPort = FreePort();
        public static readonly int InProcessExportPort = FreePort();

        // Program reads its settings once: point them, before any test touches it, at the in-process stand-ins.
        [ModuleInitializer]
        internal static void PointSettings()
        {
            // The config is written next to the test assembly, from the program's source
            // App.config.
            string config = Path.Combine(AppContext.BaseDirectory, "inprocess.config");
            File.WriteAllText(config, Settings(File.ReadAllText(Path.Combine(Root, "src", "FromMySQL", "App.config")),
                InProcessSqlPort, FreePort(), InProcessExportPort));
            // This runs before any test code, so the settings Program reads use the in-process
            // ports; the master port is a fresh free port with nothing behind it.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
        }

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The loop walks up until a folder holds "stubs"; if no ancestor does, Parent becomes
            // null and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static string Settings(string config, int rePort, int masterPort, int exportPort)
        {
            config = config.Replace("127.0.0.1,1433", "127.0.0.1," + rePort).Replace("127.0.0.1,1434", "127.0.0.1," + masterPort);
            return Regex.Replace(config, @"http://127\.0\.0\.1:\d+/", "http://127.0.0.1:" + exportPort + "/");
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped right away, so
            // the port is free again for the caller to hand out.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string ConnectionString(int port)
        {
            return "Data Source=127.0.0.1," + port + ";Initial Catalog=NC;user=sa;password=x";
        }

        public static string NewFolder(string name)
        {
            // The "N" format gives 32 hex digits without hyphens, so every call gets a folder of
            // its own, even across parallel tests.
            string dir = Path.Combine(Path.GetTempPath(), "fromsql-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Run SqlServer(int port, string databaseFile)
        {
            // The stub gets its port, its database file and the NC.sql script, and runs in the
            // database file's folder. Start returns only once it accepts connections.
            return Start(port, Path.GetDirectoryName(databaseFile), "dotnet", Stub("SqlServer"), port.ToString(), databaseFile,
                Path.Combine(Root, "src", "FromMySQL", "NC.sql"));
        }

        public static Run ExportServer(int port, string feedFolder)
        {
            return Start(port, feedFolder, "dotnet", Stub("ExportServer"), port.ToString(), feedFolder);
        }

        static string Stub(string name)
        {
            return Path.Combine(Root, "stubs", name, "bin", Configuration, "net10.0", name + ".dll");
        }

        // A copy of the program's build in dir/app, without state files, its App.config pointed at the given ports.
        public static string CopyProgram(string dir, int rePort, int masterPort, int exportPort)
        {
            string from = Path.Combine(Root, "src", "FromMySQL", "bin", Configuration, "net10.0");
            string app = Path.Combine(dir, "app");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // On Linux these names start with a literal backslash; skipping them keeps one
                // run's sync state out of the next.
                if (Path.GetFileName(file).StartsWith("\\"))
                    continue; // state files ("\\syncstate.txt", ...) of earlier runs
                string to = Path.Combine(app, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // File.Copy without overwrite throws if the target exists, so each dir can take
                // only one copy of the program.
                File.Copy(file, to);
            }
            string config = Path.Combine(app, "FromMySQL.dll.config");
            // The built FromMySQL.dll.config is rewritten with Settings, the same way
            // PointSettings rewrites the in-process config.
            File.WriteAllText(config, Settings(File.ReadAllText(config), rePort, masterPort, exportPort));
            return Path.Combine(app, "FromMySQL.dll");
        }

        // Writes a feed file of the export stand-in: one record per string, its fields as `name:value` lines.
        public static void WriteFeed(string folder, string type, params string[] records)
        {
            Directory.CreateDirectory(folder);
            StringBuilder text = new StringBuilder();
            foreach (string record in records)
                text.Append(record.Trim().Replace("\n", "\r\n") + "\r\n[itemend]\r\n");
            // The file is overwritten, so each call replaces the whole feed of that type.
            File.WriteAllText(Path.Combine(folder, type + ".txt"), text.ToString());
        }

        // Starts a process; where port is not 0, waits until it listens there.
        public static Run Start(int port, string workingDirectory, string fileName, params string[] arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (string argument in arguments)
                info.ArgumentList.Add(argument);
            Run run = new Run { Process = Process.Start(info) };
            // At the end of a stream the handler gets a null line, which adds an empty line to
            // Output.
            run.Process.OutputDataReceived += (s, e) => run.Log(e.Data);
            run.Process.ErrorDataReceived += (s, e) => run.Log(e.Data);
            run.Process.BeginOutputReadLine();
            run.Process.BeginErrorReadLine();
            if (port != 0 && !WaitFor(() => Listens(port), 30))
            {
                // A process that never listened is killed before the exception, so it doesn't
                // outlive the test.
                run.Dispose();
                throw new Exception(fileName + " did not listen on " + port + ":\n" + run.Output);
            }
            return run;
        }

        static bool Listens(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The deadline is checked only after a failed try, so the condition runs at least
                // once even with 0 seconds.
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(500);
            }
            return true;
        }

        // Runs action with this process's console going to a string; answers whether it holds text within 30 s.
        public static bool WritesToConsole(string text, Action action)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
                // The action may start threads that write later, so the text is polled for up to
                // 30 s. Console.SetOut installs a synchronized writer, and locking on it keeps
                // these reads from running during its writes.
                return WaitFor(() => { lock (Console.Out) return output.ToString().Contains(text); }, 30);
            }
            finally
            {
                // The real console is restored even when the action or the wait throws.
                Console.SetOut(console);
            }
        }

        // Rows of a query, through the program's own Program.GetDataTable.
        public static DataRowCollection Rows(string sql, string connectionString)
        {
            // A query that GetDataTable answers with null, as it does on a duplicate key, makes
            // this line throw.
            return Program.GetDataTable(sql, connectionString).Rows;
        }

        public static void Delete(string dir)
        {
            try
            {
                // An IOException, such as a file still held by a process, is ignored and leaves
                // the folder behind.
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Owns one started process and every line it writes to stdout or stderr, in arrival order.
    /// </summary>
    class Run : IDisposable
    {
        public Process Process;
        StringBuilder output = new StringBuilder();

        public string Output
        {
            // Reads take the same lock as Log, since lines arrive on the process's reader threads.
            get { lock (output) return output.ToString(); }
        }

        public void Log(string line)
        {
            lock (output) output.AppendLine(line);
        }

        public void Dispose()
        {
            try
            {
                // Kill(true) ends child processes too, such as dotnet started by sh. Dispose may
                // run more than once on the same Run, and any InvalidOperationException from Kill
                // or WaitForExit is ignored.
                Process.Kill(true);
                Process.WaitForExit();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
