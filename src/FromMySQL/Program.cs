/*
 * Holds the configuration values and the SQL Server helpers the sync code calls. Both helpers
 * retry a failing statement without limit, running "re_seed" after each failure and waiting two
 * seconds between attempts.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace FromMySQL
{
    class Program
    {
        /// <summary>
        /// These values are read once when Program is first used. A missing RE or Master entry
        /// makes the .ConnectionString access throw during type initialization, while a missing
        /// ExportService setting is simply null.
        /// </summary>
        public static string connectionStringRE = ConfigurationManager.ConnectionStrings["RE"].ConnectionString;
        public static string connectionStringMaster = ConfigurationManager.ConnectionStrings["Master"].ConnectionString;
        public static string exportServiceUrl = ConfigurationManager.AppSettings["ExportService"];
        static void Main(string[] args)
        {
            // Runs the Update of FromMySQL with no arguments and exits when it returns.
            FromMySQL.Update();
        }



        /// <summary>
        /// Runs a non-query and returns only once it succeeds. On each failure it prints the
        /// message, runs "re_seed" on the same connection string, and waits two seconds before
        /// trying again.
        /// </summary>
        public static void ExecuteSQL(string sql, string cs)
        {
            while (true)
            {
                try
                {

                    using (SqlConnection conn = new SqlConnection(cs))
                    {

                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            conn.Open();
                            cmd.ExecuteNonQuery();
                            return;
                        }

                    }




                }
                catch (Exception ex)
                {

                    Console.WriteLine(ex.Message);

                    // The guard keeps "re_seed" from calling itself when it is the statement that
                    // is failing; in that case the loop just sleeps and retries.
                    if (sql != "re_seed") ExecuteSQL("re_seed", cs);
                    Thread.Sleep(2000);
                }
            }
        }
        /// <summary>
        /// Runs sql with a 20-second command timeout and returns its result set as a DataTable.
        /// Insert, update and delete statements come back as an empty table.
        /// </summary>
        public static DataTable GetDataTable(string sql, string cs)
        {
            while (true)
            {
                try
                {

                    using (SqlConnection conn = new SqlConnection(cs))
                    {

                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            conn.Open();
                            cmd.CommandTimeout = 20;
                            using (SqlDataReader myReader = cmd.ExecuteReader())
                            {
                                var dt = new DataTable();

                                dt.Load(myReader);


                                conn.Close();


                                return dt;

                            }

                        }




                    }




                }
                catch (Exception ex)
                {
                    // Every failure first runs "re_seed", which blocks until it succeeds.
                    ExecuteSQL("re_seed", cs);
                    // Truncation and varchar conversion errors are logged with the full SQL to
                    // truncated.txt and return null. Duplicate-key errors also return null, and a
                    // caller reading .Rows on that null gets a NullReferenceException.
                    if (ex.Message.Contains("String or binary data would be truncated") || ex.Message.Contains("The conversion of a varchar data type"))
                    {
                        Console.WriteLine("!!! truncated");
                        File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "\\truncated.txt", sql + "\r\n\r\n");
                        return null;
                    }
                    if (ex.Message.Contains("Cannot insert duplicate key"))
                    {
                        Console.WriteLine("* updated");
                        return null;
                    }
                    // Any other error is printed and retried after two seconds, with no limit on
                    // attempts.
                    Console.WriteLine(ex.Message);
                    Thread.Sleep(2000);
                }
            }
        }

    }
}
