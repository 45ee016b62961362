/*
 * Repeatedly pulls office records from an HTTP export service and copies each one into the ents
 * table, inserting it if no row with its id exists and updating it otherwise. A state file beside
 * the executable holds the last "updated" timestamp and a list of recently seen ids. Update reads
 * that file once at startup, sends both values with every request, and rewrites the file after
 * each batch that completes. Each stored record also gets a text index built from a fixed set of
 * field names, plus an MD5 hash of that text from CalculateMD5Hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Net;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace FromMySQL
{
    public class FromMySQLOffices
    {

        /// <summary>
        /// Never returns normally, because the polling loop has no exit; only an exception thrown
        /// before the loop, such as while reading the state file, ends the method.
        /// </summary>
        public static void Update()
        {
            // With no state file this stays at the default DateTime, 0001-01-01 00:00:00, so the
            // first request asks for records from the earliest possible time.
            DateTime updated = new DateTime();
            StringBuilder lastIDs = new StringBuilder();
            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt"))
                {
                    // The reader uses only the first two non-empty lines, which are the timestamp
                    // and the id list. The trailing Rowcount line written at the end of each batch
                    // is ignored.
                    string[] parts = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    updated = DateTime.Parse(parts[0]);
                    lastIDs.Append(parts[1]);
                }

                // Lowercased keys in this list contribute their values to the text index, so only
                // these fields affect the stored hash.
                List<string> publicFields = new List<string>();
                publicFields.Add("state");
                publicFields.Add("abbreviated");
                publicFields.Add("zip");
                publicFields.Add("city");
                publicFields.Add("neighborhood");
                publicFields.Add("region");
                publicFields.Add("listing_type");
                publicFields.Add("listing_parent_type");
                publicFields.Add("agent_name");
                publicFields.Add("agent_phone");
                publicFields.Add("agent_phone_office");
                publicFields.Add("agent1_name");
                publicFields.Add("office_name");
                publicFields.Add("id");
                publicFields.Add("mls_id");
                publicFields.Add("county");
                publicFields.Add("subdivision");
                publicFields.Add("school_district");
                publicFields.Add("elementary_school");
                publicFields.Add("middle_school");
                publicFields.Add("high_school");
                publicFields.Add("junior_high_school");
                publicFields.Add("address");
                publicFields.Add("address_normalized");
                publicFields.Add("area");
                publicFields.Add("type");
                publicFields.Add("construction");
                publicFields.Add("roof");
                publicFields.Add("exterior_features");
                publicFields.Add("interior_features");
                publicFields.Add("fireplace_features");
                publicFields.Add("garage_type");
                publicFields.Add("heating_cooling");
                publicFields.Add("heating");
                publicFields.Add("cooling");
                publicFields.Add("water_sewage");
                publicFields.Add("views");
                publicFields.Add("style");
                publicFields.Add("public_remarks");
                publicFields.Add("public_remarks_summary");
                publicFields.Add("property_features");
                publicFields.Add("apn");
                publicFields.Add("first_name");
                publicFields.Add("last_name");
                while (true)
                {
                    try
                    {
                        string downloadedString = "";
                        try
                        {
                            // The zmysql parameter is the timestamp formatted as yyyy-MM-dd
                            // HH:mm:ss, and lastids is the accumulated comma-prefixed id list sent
                            // as is.
                            downloadedString = new WebClient().DownloadString(Program.exportServiceUrl + "?t=office&zmysql=" + updated.ToString("yyyy-MM-dd HH:mm:ss") + "&lastids=" + lastIDs.ToString());
                        }
                        catch(Exception)
                        {
                            // The request is retried once with an empty id list. If that also
                            // throws, the catch below abandons this batch, and lastIDs stays
                            // cleared for later requests.
                            lastIDs.Clear();
                            downloadedString = new WebClient().DownloadString(Program.exportServiceUrl + "?t=office&zmysql=" + updated.ToString("yyyy-MM-dd HH:mm:ss") + "&lastids=" + lastIDs.ToString());
                        }
                        
                        Console.WriteLine("==============");
                        List<Dictionary<string, string>> offices = new List<Dictionary<string, string>>();
                        // Each non-empty line is a key:value pair split at its first colon, so
                        // "zip:12:34" gives key "zip" and value "12:34". A "[itemend]" line closes
                        // the current record. A line with no colon makes Substring throw, which
                        // aborts the whole batch.
                        string[] rows = downloadedString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        Dictionary<string, string> office = new Dictionary<string, string>();
                        // The first record is created before parsing starts, so a response that
                        // ends with "[itemend]" leaves an empty trailing dictionary, which the
                        // loop below skips.
                        offices.Add(office);
                        int rowcount = 0;
                        bool skipdelete = false;
                        foreach (string row in rows)
                        {
                            if (row == "[itemend]")
                            {
                                office = new Dictionary<string, string>();
                                offices.Add(office);
                                continue;
                            }
                            string key = row.Substring(0, row.IndexOf(':'));
                            string value = row.Substring(row.IndexOf(':') + 1);

                            // If a key repeats within one record, the first value is kept.
                            if (!office.ContainsKey(key))
                                office.Add(key, value);
                        }
                        foreach (var entry in offices)
                        {
                            if (entry.Count == 0)
                                continue;
                            // Counts only non-empty records. offices.Count also includes the empty
                            // trailing dictionary.
                            rowcount++;
                            Dictionary<string, string> fields = new Dictionary<string, string>();
                            StringBuilder textindex = new StringBuilder();
                            string id = "";
                            string state = "";
                            string status = "";
                            foreach (KeyValuePair<string, string> kv in entry)
                            {
                                // Keys are lowercased here, so keys that differ only in case keep
                                // the first value seen.
                                string name = kv.Key.ToLower();
                                if (!fields.ContainsKey(name))
                                {
                                    fields.Add(name, kv.Value);
                                    if (name == "id")
                                    {
                                        // The export id 42 becomes "o_42", which is what the
                                        // MySQLID column stores and matches on.
                                        id = "o_" + kv.Value;
                                    }
                                    if (name == "updated")
                                    {
                                        // Ends the batch holding the value from the last record
                                        // that had one, not the largest value. That value is what
                                        // gets saved and sent next time.
                                        updated = DateTime.Parse(kv.Value);
                                    }
                                    if (name == "abbreviated")
                                    {
                                        state = kv.Value;
                                    }
                                    if (name == "active")
                                    {
                                        string act = kv.Value.ToLower();
                                        status = (act == "1" || act == "true") ? "active" : "inactive";
                                    }
                                    if (publicFields.Contains(name))
                                    {
                                        textindex.Append(kv.Value + ". ");
                                    }
                                }
                            }
                            // Records lacking an id or an abbreviated value are skipped entirely
                            // but still counted in rowcount.
                            if (id != "" && state != "")
                            {

                                // Only records near the end of the batch are remembered. With 9
                                // records plus the empty trailing entry, offices.Count is 10, so
                                // rowcount 6 to 9 qualify and the last four ids are appended. The
                                // list is never trimmed, so it grows until a failed download
                                // clears it.
                                if (rowcount > offices.Count - 5)
                                    lastIDs.Append(", " + id);

                                // If the record already carries a "hash" key, fields.Add throws
                                // and the rest of the batch is lost.
                                string hash = CalculateMD5Hash(textindex.ToString());
                                fields.Add("hash", hash);
                                string query = "select * from ents where MySQLID='" + id.Replace("'", "''") + "'";
                                // skipdelete is never set to true, so this comes down to inserting
                                // when no row has this MySQLID and updating otherwise.
                                if ((skipdelete && rowcount > 15) || Program.GetDataTable(query, Program.connectionStringRE).Rows.Count == 0)
                                {
                                    StringBuilder columns = new StringBuilder();
                                    StringBuilder values = new StringBuilder();
                                    foreach (KeyValuePair<string, string> kv in fields)
                                    {
                                        string column = kv.Key.ToLower();
                                        string value = kv.Value.Replace("'", "''");
                                        if (column == "id")
                                        {
                                            // The export's id column is stored under MySQLID with
                                            // the prefixed value, not the raw one.
                                            column = "MySQLID";
                                            value = id.Replace("'", "''");
                                        }
                                        // Column names are bracketed with ] doubled, and values
                                        // are quoted with ' doubled. Every pair ends in a comma,
                                        // which the fixed textindex and enttypeid tail completes.
                                        columns.Append("[" + column.Replace("]", "]]") + "],");
                                        values.Append("'" + value + "',");
                                    }
                                    // Every inserted office row gets textindex and an enttypeid of
                                    // 2.
                                    query = "insert into ents (" + columns.ToString() + " textindex,enttypeid) values(" + values.ToString() + " '" + textindex.ToString().Replace("'", "''") + "',2)";
                                    Program.GetDataTable(query, Program.connectionStringRE);
                                    Log(DateTime.Now.Millisecond + " inserted");
                                }
                                else
                                {
                                    StringBuilder values = new StringBuilder();
                                    foreach (KeyValuePair<string, string> kv in fields)
                                    {
                                        string column = kv.Key.ToLower();
                                        if (column == "id")
                                            continue;
                                        // Sets every field except id, so MySQLID and enttypeid
                                        // keep their existing values.
                                        values.Append("[" + column.Replace("]", "]]") + "]='" + kv.Value.Replace("'", "''") + "',");
                                    }
                                    values.Append("textindex='" + textindex.ToString().Replace("'", "''") + "'");
                                    query = "update ents set " + values.ToString() + " where MySQLID='" + id.Replace("'", "''") + "'";
                                    Program.GetDataTable(query, Program.connectionStringRE);
                                    Log(DateTime.Now.Second + " updated");
                                }

                            }
                        }
                        // Runs only when the whole batch succeeded. The timestamp is written with
                        // the default DateTime format and read back with DateTime.Parse, so both
                        // steps depend on the same culture.
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt", updated + "\r\n" + lastIDs.ToString() + "\r\n\r\n" + "" + "\r\n\r\nRowcount:" + rowcount);
                    }
                    catch (Exception ex)
                    {
                        // The failed batch is not saved to the state file, but updated and lastIDs
                        // in memory may already have moved on partway. The next request uses those
                        // values.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private static void Log(string p)
        {
            Console.WriteLine(p);
        }


        /// <summary>
        /// Returns 32 uppercase hex characters. Encoding.ASCII turns every non-ASCII character into
        /// '?', so texts that differ only in such characters get the same hash.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // The X2 format gives two hex digits per byte, so a 16-byte digest becomes 32
                // characters.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
