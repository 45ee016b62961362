/*
 * Pulls agent records from the export web service and mirrors each one into the ent table, with a
 * copy in ent_sample or ent_sample_2 for some ids. Update first reads a start timestamp and an id
 * list from syncstateagents.txt and requests the items that follow them. It copies every response
 * line into sbres and groups the lines into one dictionary per item. For each item it checks ent
 * for the item's MySQLID and then inserts, updates or deletes the row. All SQL goes through
 * Program.GetDataTable against connectionStringRE, and errors inside Update are printed rather
 * than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace FromMySQL
{
    /// <summary>
    /// A static class with no fields: everything Update uses is either local or read from Program's
    /// static configuration.
    /// </summary>
    public class FromMySQLAgents
    {
        /// <summary>
        /// Every response line is appended to sbres with a trailing CRLF. The method returns
        /// normally even when a step fails, because both catch blocks only print the message.
        /// </summary>
        public static void Update(ref StringBuilder sbres)
        {
            // Counts the rows inserted into ent during this call.
            long cnt = 0;

            // Ticks zero, which is DateTime.MinValue, is sent as the zmysql value when no state
            // file exists.
            DateTime lastDate = new DateTime(0);
            // A comma-separated list of ids sent as lastids. It starts from the state file and
            // grows by ", a_<id>" entries for the last items of the batch.
            StringBuilder sbLastIds = new StringBuilder();

            // Holds the a_-prefixed ids already handled during this call. It is used to skip
            // repeats within the response and is capped at 3000 entries.
            List<string> recents = new List<string>();
            try
            {

                // The state file holds a DateTime-parsable timestamp on its first line and the id
                // list on its second. A file with fewer than two non-empty lines makes lines[1]
                // throw, which ends the call in the outer catch before any request is made.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagents.txt"))
                {
                    var c = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagents.txt");
                    string[] lines =
                        c.Split(new string[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);

                    lastDate = DateTime.Parse(lines[0]);
                    sbLastIds.Append(lines[1]);

                }

                // These lower-case field names select which values are concatenated, each followed
                // by ". ", into the textindex column and hashed into the hash column. Fields not
                // listed are still stored but are not indexed.
                List<string> fldstr = new List<string>();


                fldstr.Add("state");
                fldstr.Add("abbreviated");
                fldstr.Add("zip");
                fldstr.Add("city");
                fldstr.Add("neighborhood");
                fldstr.Add("region");
                fldstr.Add("listing_type");
                fldstr.Add("listing_parent_type");
                fldstr.Add("agent_name");
                fldstr.Add("agent_phone");
                fldstr.Add("agent_phone_office");
                fldstr.Add("agent1_name");
                fldstr.Add("office_name");
                fldstr.Add("id");
                fldstr.Add("mls_id");
                fldstr.Add("county");
                fldstr.Add("subdivision");
                fldstr.Add("school_district");
                fldstr.Add("elementary_school");
                fldstr.Add("middle_school");
                fldstr.Add("high_school");
                fldstr.Add("junior_high_school");
                fldstr.Add("address");
                fldstr.Add("address_normalized");
                fldstr.Add("area");
                fldstr.Add("type");
                fldstr.Add("construction");
                fldstr.Add("roof");
                fldstr.Add("exterior_features");
                fldstr.Add("interior_features");
                fldstr.Add("fireplace_features");
                fldstr.Add("garage_type");
                fldstr.Add("heating_cooling");
                fldstr.Add("heating");
                fldstr.Add("cooling");
                fldstr.Add("water_sewage");
                fldstr.Add("views");
                fldstr.Add("style");
                fldstr.Add("public_remarks");
                fldstr.Add("public_remarks_summary");
                fldstr.Add("property_features");
                fldstr.Add("apn");

                fldstr.Add("first_name");
                fldstr.Add("last_name");
                fldstr.Add("agent_points");
                try
                {

                    var res = "";
                    // Machines listed in FromMySQL.ClusterMembers return at this point without
                    // making any request.
                    if (FromMySQL.ClusterMembers.Contains(Environment.MachineName))
                    {
                        return;
                    }
                    try
                    {
                        // The query string carries t=agent, the timestamp as yyyy-MM-dd HH:mm:ss
                        // with its space encoded as %20, and lastids with all spaces removed. For
                        // example, ", a_12, a_15" is sent as ",a_12,a_15".
                        res =
                            new WebClient().DownloadString(
                                Program.exportServiceUrl + "?t=agent&zmysql=" + lastDate.ToString("yyyy-MM-dd HH:mm:ss").Replace(" ", "%20") + "&lastids=" + sbLastIds.ToString().Replace(" ", ""));
                    }
                    catch (Exception ex)
                    {
                        // After any failure the request is retried once with an empty lastids. A
                        // second failure propagates to the inner catch and ends the call.
                        sbLastIds.Length = 0;
                        res =
                        new WebClient().DownloadString(
                            Program.exportServiceUrl + "?t=agent&zmysql=" + lastDate.ToString("yyyy-MM-dd HH:mm:ss").Replace(" ", "%20") + "&lastids=" + sbLastIds.ToString().Replace(" ", ""));
                    }

                    Console.WriteLine("==============");


                    List<Dictionary<string, string>> itemlist = new List<Dictionary<string, string>>();


                    // The response is split on CRLF with blank lines dropped. Each remaining line
                    // is either a "key:value" pair or the item terminator "[itemend]".
                    string[] lines = res.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    // The current dictionary is already in itemlist, and every terminator appends
                    // a fresh one. A response ending in "[itemend]" therefore leaves one empty
                    // dictionary at the end, which the Count check below skips.
                    var item = new Dictionary<string, string>();
                    itemlist.Add(item);

                    var cntr = 0;
                    var init = false;

                    var sbprops = new StringBuilder();
                    foreach (var line in lines)
                    {

                        sbres.Append(line + "\r\n");
                        if (line == "[itemend]")
                        {
                            if (item.ContainsKey("id") && !recents.Contains(item["id"]))
                            {
                                sbres.Append(sbprops.ToString());
                            }

                            sbprops = new StringBuilder();
                            item = new Dictionary<string, string>();
                            itemlist.Add(item);

                        }
                        else
                        {
                            // The key is everything before the first colon and the value is
                            // everything after it, so "address:1 Main St: Unit 2" keeps the second
                            // colon in the value. A line with no colon makes Substring throw,
                            // which aborts the rest of the batch through the inner catch.
                            var key = line.Substring(0, line.IndexOf(':'));
                            var val = line.Substring(line.IndexOf(':') + 1);
                            // Within an item the first occurrence of a key wins, and lastentid
                            // lines are never stored.
                            if (!item.ContainsKey(key) && key != "lastentid")
                                item.Add(key, val);
                        }
                    }

                    foreach (var prop in itemlist)
                    {
                        if (prop.Count == 0)
                        {
                            continue;
                        }
                        // cntr counts only non-empty items, numbering them from 1 in response
                        // order. It is compared against itemlist.Count below.
                        cntr++;

                        var props = new Dictionary<string, string>();

                        var sbprop = new StringBuilder();
                        string id = "";
                        string state = "";
                        string active = "";
                        foreach (var c in prop)
                        {
                            // Keys are lower-cased here, so two keys that differ only in case
                            // collapse to the first one. props then holds the column names and
                            // values used in the SQL.
                            var key = c.Key.ToLower();

                            if (!props.ContainsKey(key))
                            {
                                props.Add(key, c.Value);
                                if (key == "id")
                                {
                                    // The a_ prefix is the form stored in MySQLID and used in
                                    // recents, lastids and the log lines.
                                    id = "a_" + c.Value;
                                }
                                if (key == "updated")
                                {
                                    // With several items, lastDate ends up holding the updated
                                    // value of the last item that has one. Below this point it
                                    // appears only in the update log line.
                                    lastDate = DateTime.Parse(c.Value);
                                }

                                if (key == "abbreviated") { state = c.Value; }
                                if (key == "active") { var v = c.Value.ToLower(); active = (v == "1" || v == "true") ? ("active") : ("inactive"); }



                                // Only listed fields contribute to textindex, in the order the
                                // item's keys are enumerated.
                                if (fldstr.Contains(key))
                                {
                                    sbprop.Append(c.Value + ". ");
                                }
                            }
                        }
                        active = "1";




                        if (id != "")
                        {

                            // The final items of the batch are appended to lastids. For example,
                            // 10 items each ending in "[itemend]" give itemlist 11 entries, so
                            // cntr > 6 selects items 7 to 10.
                            if (cntr > itemlist.Count - 5 && !recents.Contains(id))
                                sbLastIds.Append(", " + id);
                            // An id already handled in this call is logged and skipped without
                            // touching the database.
                            if (recents.Contains(id))
                            {
                                Console.WriteLine("skipped: " + id);
                            }
                            else
                            {
                                // Once the list exceeds 3000 entries, the oldest ids are dropped
                                // first.
                                recents.Add(id);
                                while (recents.Count > 3000) recents.RemoveAt(0);
                                // samplegroup comes from the last two digits of the numeric id:
                                // a_1203 gives 3 (below 5), a_1290 gives 2 (above 80), and a_1250
                                // stays 1. A non-numeric id makes long.Parse throw and aborts the
                                // batch.
                                var samplegroup = 1;

                                if (long.Parse(id.Replace("a_", "")) % 100 < 5) samplegroup = 3;
                                else if (long.Parse(id.Replace("a_", "")) % 100 > 80) samplegroup = 2;
                                // The MD5 of the textindex text is stored as an extra "hash"
                                // column. If the item already had a hash key, Add throws and the
                                // batch stops in the inner catch.
                                var hash = CalculateMD5Hash(sbprop.ToString());
                                props.Add("hash", hash);

                                var sql = "select * from ent where MySQLID='" + id + "'";

                                // A missing ent row for this MySQLID selects the insert path;
                                // otherwise the row is updated or deleted.
                                if ((init && cntr > 15) || Program.GetDataTable(sql, Program.connectionStringRE).Rows.Count == 0)
                                {
                                    if (active != "1")
                                    {
                                        continue;
                                    }
                                    // An item without first_name or last_name throws
                                    // KeyNotFoundException here and ends the batch.
                                    Log(" agent: " + prop["first_name"] + " " + prop["last_name"]);

                                    var sbfields = new StringBuilder();
                                    var sbvals = new StringBuilder();
                                    foreach (var c in props)
                                    {
                                        var key = c.Key.ToLower();
                                        var val = c.Value;
                                        // The id column is renamed to MySQLID and given the
                                        // a_-prefixed value, so later lookups by MySQLID find this
                                        // row.
                                        if (key == "id")
                                        {
                                            key = "MySQLID";
                                            val = id;
                                        }
                                        // Column names are bracket-quoted with any "]" doubled.
                                        // Each column and value is followed by a comma so that
                                        // textindex and samplegroup can be appended straight
                                        // after.
                                        sbfields.Append("[" + key.Replace("]", "]]") + "],");

                                        // Values longer than 128 characters are cut to 128 unless
                                        // the key is one of the long-text fields listed, which
                                        // keep their full length. Single quotes are then doubled
                                        // for the SQL literal.
                                        if (val.Length > 128)
                                            if (c.Key != "photo_urls" && c.Key != "public_remarks" && c.Key != "exterior_features" &&
                                                c.Key != "interior_features" && c.Key != "fireplace_features" && c.Key != "public_remarks_summary" &&
                                            c.Key != "property_features")
                                                val = val.Substring(0, 128);
                                        sbvals.Append("'" + val.Replace("'", "''") + "',");



                                    }
                                    cnt++;

                                    // Columns and values line up by position because both builders
                                    // walk props in the same order. The textindex text and the
                                    // numeric samplegroup follow the commas the loop left behind.
                                    sql = "insert into ent (" + sbfields.ToString() + " textindex,samplegroup) values(" + sbvals.ToString() + " '" + sbprop.ToString().Replace("'", "''") + "'," + samplegroup + ")";

                                    Program.GetDataTable(sql, Program.connectionStringRE);
                                    // Group 3 rows are copied into ent_sample_2 and group 2 rows
                                    // into ent_sample. The copies use the same columns and values
                                    // except samplegroup.
                                    if (samplegroup == 3)
                                    {
                                        var sqlsamp = "insert into ent_sample_2 (" + sbfields.ToString() + " textindex) values(" + sbvals.ToString() + " '" + sbprop.ToString().Replace("'", "''") + "')";

                                        Program.GetDataTable(sqlsamp, Program.connectionStringRE);
                                    }
                                    else if (samplegroup == 2)
                                    {
                                        var sqlsamp = "insert into ent_sample (" + sbfields.ToString() + " textindex) values(" + sbvals.ToString() + " '" + sbprop.ToString().Replace("'", "''") + "')";

                                        Program.GetDataTable(sqlsamp, Program.connectionStringRE);
                                    }
                                    Log(cntr + " inserted");
                                    continue;


                                }
                                else
                                {

                                    // The delete path removes the row from ent and from the sample
                                    // table that matches its samplegroup.
                                    if (active != "1")
                                    {
                                        Program.GetDataTable("delete from ent where MySQLID='" + id + "'", Program.connectionStringRE);
                                        if (samplegroup == 3)
                                            Program.GetDataTable("delete from ent_sample_2 where MySQLID='" + id + "'", Program.connectionStringRE);
                                        else if (samplegroup == 2)
                                            Program.GetDataTable("delete from ent_sample where MySQLID='" + id + "'", Program.connectionStringRE);
                                        // The log line needs an address key; an item without one
                                        // throws here and ends the batch.
                                        Log(" deleted: " + prop["address"]);

                                    }
                                    else
                                    {

                                        var sbfields = new StringBuilder();

                                        foreach (var c in props)
                                        {
                                            var key = c.Key.ToLower();
                                            // id is skipped, so an update never rewrites MySQLID.
                                            // The same truncation and quoting rules as the insert
                                            // apply.
                                            if (key == "id")
                                            {
                                                continue;
                                            }


                                            var val = c.Value;
                                            if (val.Length > 128)
                                                if (c.Key != "photo_urls" && c.Key != "public_remarks" && c.Key != "exterior_features" &&
                                                    c.Key != "interior_features" && c.Key != "fireplace_features" && c.Key != "public_remarks_summary" &&
                                                c.Key != "property_features")
                                                    val = val.Substring(0, 128);
                                            sbfields.Append("[" + key.Replace("]", "]]") + "]='" + val.Replace("'", "''") + "',");



                                        }

                                        // textindex is added last without a trailing comma, which
                                        // closes the SET list. The same SET text is reused for the
                                        // sample table that matches samplegroup.
                                        sbfields.Append("textindex='" + sbprop.ToString().Replace("'", "''") + "'");
                                        sql = "update ent set " + sbfields.ToString() + " where MySQLID='" + id + "'";
                                        Program.GetDataTable(sql, Program.connectionStringRE);

                                        if (samplegroup == 3)
                                        {
                                            var sqlsamp = "update ent_sample_2 set " + sbfields.ToString() + " where MySQLID='" + id + "'";
                                            Program.GetDataTable(sqlsamp, Program.connectionStringRE);

                                        }
                                        else if (samplegroup == 2)
                                        {
                                            var sqlsamp = "update ent_sample set " + sbfields.ToString() + " where MySQLID='" + id + "'";
                                            Program.GetDataTable(sqlsamp, Program.connectionStringRE);

                                        }

                                        // This line also needs an address key in the item.
                                        Log(DateTime.Now.Second + " " + lastDate + " updated " + prop["address"]);

                                        continue;
                                    }
                                }
                            }









                        }


                    }
                }
                catch (Exception ex)
                {
                    // Any failure after the request stops processing of the remaining items. Rows
                    // already written stay written, and the method returns normally.
                    Console.WriteLine(ex.Message);
                    sbLastIds.Length = 0;
                    recents.Clear();
                }
            }
            catch (Exception ex)
            {
                // Reached for failures before the request, such as a missing second line or an
                // unparsable timestamp in the state file.
                Console.WriteLine(ex.Message);


                sbLastIds.Length = 0;
                recents.Clear();
            }
        }

        static void Log(string p)
        {
            Console.WriteLine(p);
        }

        /// <summary>
        /// Returns the MD5 of the input as 32 uppercase hex characters. ASCII encoding turns every
        /// non-ASCII character into "?", so texts differing only in such characters get the same
        /// hash.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
