/*
 * Keeps a local ent table in step with batches of listing and agent records, in a loop inside
 * Update that never ends on its own. A machine whose name is in ClusterMembers reads batch files
 * through FromBank, which first copies newer ent rows from the master connection; Bank then
 * deletes each file once it is applied. Any other machine downloads agent and listing batches in
 * turn over HTTP and writes a copy of each batch, through Bank, into one folder per cluster
 * member. Each batch is parsed into records, checked against rolling lists of recent ids, then
 * inserted into, updated in or deleted from ent and at most one sample table. Watermarks, recent
 * ids and lastentid are kept in syncstate.txt and syncstateagent.txt between runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Threading;

namespace FromMySQL
{
    /// <summary>
    /// Every member is static, so the lists, watermarks and lastentid below are shared by all calls
    /// in the process.
    /// </summary>
    public class FromMySQL
    {
        /// <summary>
        /// Machine names that take the reading role; Bank also writes one folder per name. Update
        /// adds the defaults only while the list is empty, so names registered beforehand take
        /// their place.
        /// </summary>
        public static List<String> ClusterMembers = new List<string>();

        /// <summary>
        /// Highest ent id known here, held as a string. It is read from the state files, refreshed
        /// from ent after every batch and written as the header of each banked file. FromBank
        /// compares it with the header of a file it reads.
        /// </summary>
        public static string lastentid = "";

        public static int counter = 0;

        /// <summary>
        /// Синхронизация
        /// </summary>
        public static void Update()
        {
            // Defaults go in only when nothing was registered, so repeated calls do not add the
            // names twice.
            if (ClusterMembers.Count == 0)
            {
                ClusterMembers.Add("LIVE-NC-1");
                ClusterMembers.Add("LIVE-NC-2");
                ClusterMembers.Add("BU-UNCLAIMED");
            }

            long maxID = 0;

            // DateTime(0) is the starting watermark for a type that has no state file; the
            // watermark is sent as the zmysql parameter.
            DateTime updated = new DateTime(0);
            DateTime updatedAgent = new DateTime(0);



            // lastIDs holds a comma-prefixed list such as ", 101, 102" of ids from the ends of
            // recent batches. recents holds up to 3000 ids already applied in this run and is used
            // to skip repeats.
            StringBuilder lastIDs = new StringBuilder();
            StringBuilder lastIDsAgent = new StringBuilder();
            List<string> recents = new List<string>();
            List<string> recentsAgent = new List<string>();

            try
            {
                // State file layout, as written at the end of each batch and split on CRLF: [0]
                // watermark, [1] lastIDs, [2] empty, [3] lastentid, [4] empty, [5] "Rowcount:n". A
                // short or malformed file makes the indexing or parsing throw into the outer
                // catch, which ends Update.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\syncstate.txt"))
                {
                    string[] upd = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstate.txt").Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    updated = DateTime.Parse(upd[0]);
                    lastentid = upd[3];
                    lastIDs.Append(upd[1]);
                }
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagent.txt"))
                {
                    string[] upd = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagent.txt").Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    updatedAgent = DateTime.Parse(upd[0]);
                    // The agent file's lastentid is used only when it is larger, so the higher of
                    // the two files wins; e.g. 12000 and 12040 give 12040.
                    if (lastentid == "" || lastentid == "0" || int.Parse(upd[3]) > int.Parse(lastentid))
                        lastentid = upd[3];
                    lastIDsAgent.Append(upd[1]);
                }
                // With no state files, lastentid starts from the current highest id in ent, or 0
                // for an empty table.
                if (lastentid == "")
                    lastentid = Program.GetDataTable("select coalesce(max(id),0) from ent", Program.connectionStringRE).Rows[0][0].ToString();                


                // Values of these fields are joined with ". " into textindex, in the order the
                // record's fields are enumerated. That text is what CalculateMD5Hash hashes. Field
                // names are compared after lowercasing.
                List<string> textindexfields = new List<string>();
                textindexfields.Add("state");
                textindexfields.Add("abbreviated");
                textindexfields.Add("zip");
                textindexfields.Add("city");
                textindexfields.Add("neighborhood");
                textindexfields.Add("region");         
                textindexfields.Add("listing_type");
                textindexfields.Add("listing_parent_type");
                textindexfields.Add("agent_name");
                textindexfields.Add("agent_phone");
                textindexfields.Add("agent_phone_office");
                textindexfields.Add("agent1_name");
                textindexfields.Add("office_name");
                textindexfields.Add("id");
                textindexfields.Add("mls_id");
                textindexfields.Add("county");
                textindexfields.Add("subdivision");
                textindexfields.Add("school_district");
                textindexfields.Add("elementary_school");
                textindexfields.Add("middle_school");
                textindexfields.Add("high_school");
                textindexfields.Add("junior_high_school");
                textindexfields.Add("address");
                textindexfields.Add("address_normalized");
                textindexfields.Add("area");
                textindexfields.Add("type");
                textindexfields.Add("construction");
                textindexfields.Add("roof");
                textindexfields.Add("exterior_features");
                textindexfields.Add("interior_features");
                textindexfields.Add("fireplace_features");
                textindexfields.Add("garage_type");
                textindexfields.Add("heating_cooling");
                textindexfields.Add("heating");
                textindexfields.Add("cooling");
                textindexfields.Add("water_sewage");
                textindexfields.Add("views");
                textindexfields.Add("style");
                textindexfields.Add("public_remarks");
                textindexfields.Add("public_remarks_summary");
                textindexfields.Add("property_features");
                textindexfields.Add("apn");
                textindexfields.Add("first_name");
                textindexfields.Add("last_name");
                textindexfields.Add("agent_points");

                maxID = int.Parse(Program.GetDataTable("select coalesce(max(id),0) from ent", Program.connectionStringRE).Rows[0][0].ToString());                
                maxID++;
                // On non-member machines this local counter picks the request type: even values,
                // starting with 0, fetch agents and odd values fetch listings. It is also
                // incremented on members, where it is not read.
                int counter = 0;

                // Runs until the process stops. Each iteration catches its own exceptions, so a
                // failed batch resets the id lists and the loop goes on.
                while (true)
                {
                    try
                    {
                        string str = "";


                        StringBuilder banktext = new StringBuilder();
                     

                        // If FromBank returns before it reads a file, rectype stays unknown, so
                        // neither state file is written in that iteration.
                        string rectype = "unknown";
                        // The role depends only on the machine name.
                        if (ClusterMembers.Contains(Environment.MachineName))
                        {                            
                            // An empty string from FromBank yields zero records and no writes to
                            // ent, followed by a 3-second sleep. rectype comes back as agent or
                            // listing, judged from the file name.
                            str = FromBank(ref rectype);
                            
                        }
                        else
                        {
                            
                            // The watermark is formatted to whole seconds, and the space between
                            // date and time becomes %20.
                            var url = Program.exportServiceUrl + "?auth=YOUR_AUTH_TOKEN&zmysql=" + updated.ToString("yyyy-MM-dd HH:mm:ss").Replace(" ", "%20");
                            rectype = "listing";
                            // On even counters the listing URL is replaced, so the first request
                            // of a run fetches agents.
                            if (counter % 2 == 0)
                            {
                                url = Program.exportServiceUrl + "?auth=YOUR_AUTH_TOKEN&t=agent&zmysql=" + updatedAgent.ToString("yyyy-MM-dd HH:mm:ss").Replace(" ", "%20");
                                rectype = "agent";
                            }
                            try
                            {
                                // The recent ids of the same type are sent as lastids with spaces
                                // removed, e.g. ", 101, 102" becomes ",101,102".
                                str = new WebClient().DownloadString(url + "&lastids=" + (rectype == "listing" ? lastIDs.ToString().Replace(" ", "") : lastIDsAgent.ToString().Replace(" ", "")));
                            }
                            catch (Exception ex)
                            {

                                // A failed request clears that type's id list and retries once
                                // with an empty lastids. If the retry also fails, the exception
                                // reaches the iteration catch.
                                if (rectype == "listing") lastIDs.Length = 0;
                                else lastIDsAgent.Length = 0;

                                str = new WebClient().DownloadString(url + "&lastids=");
                            }
                        }

                        counter++;

                        Console.WriteLine("==============");
                        List<Dictionary<string, string>> res = new List<Dictionary<string,string>>();
                        // Batch text is line based. Each line is name:value, split at the first
                        // colon, and a line that is exactly [itemend] closes a record. A non-empty
                        // line with no colon makes Substring throw.
                        var rows = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        // h is the record being filled. res starts with it, and each [itemend]
                        // appends a fresh one, so a batch that ends in [itemend] leaves one
                        // trailing empty dictionary.
                        Dictionary<string, string> h = new Dictionary<string, string>();
                        res.Add(h);
                        int u = 0;

                        bool skipdelete = false;

                        StringBuilder applog = new StringBuilder();

                        foreach (var row in rows) //загружаем все записи, синхронизируем
                        {
                            // banktext keeps every non-empty line verbatim, each followed by CRLF,
                            // so Bank can pass the same batch on to other machines.
                            banktext.Append(row + "\r\n");
                            if (row == "[itemend]")
                            {                                
                                
                                
                                
                                if (h.ContainsKey("id")
                                    && ((rectype == "listing" && !recents.Contains(h["id"])
                                    ||
                                    (rectype == "agent" && !recentsAgent.Contains(h["id"])))))
                                {
                                    banktext.Append(applog.ToString());
                                }
                                
                                applog = new StringBuilder();
                                h = new Dictionary<string, string>();
                                res.Add(h);

                            }
                            else
                            {
                                var name = row.Substring(0, row.IndexOf(':'));
                                var value = row.Substring(row.IndexOf(':') + 1);
                                

                                // The first value of a repeated name wins. The lastentid line that
                                // Bank puts at the top of every banked file is dropped here, so it
                                // never becomes a column.
                                if (!h.ContainsKey(name) && name != "lastentid") h.Add(name, value);
                            }
                        }

                        foreach (var r in res) //загружаем все записи, синхронизируем
                        {
                            // Skips the trailing empty dictionary and any record that has no
                            // fields.
                            if (r.Count == 0) continue;

                            // u counts non-empty records starting from 1. It drives the
                            // end-of-batch window below, the logs, the Rowcount in the state file
                            // and the sleep decision.
                            u++;

                            Dictionary<string, string> row = new Dictionary<string, string>();

                            var t = new StringBuilder();
                            string id = "";
                            string state = "";
                            string status = "";

                            // Keys are lowercased and the first occurrence of a name wins, so "ID"
                            // and "id" collapse into one column.
                            foreach (var c in r)
                            {
                                var name = c.Key.ToLower();
                                

                                if (!row.ContainsKey(name))
                                {
                                    row.Add(name, c.Value);

                                    if (name == "id")
                                    {
                                        id = c.Value;

                                        // Agent ids get an a_ prefix in MySQLID, which keeps them
                                        // apart from numeric listing ids. The prefix is removed
                                        // again for recentsAgent, lastIDsAgent and the
                                        // sample-group arithmetic.
                                        if (rectype == "agent")
                                            if (!id.StartsWith("a_")) id = "a_" + c.Value;
                                    }

                                    // The watermark is set from each record's updated value in
                                    // turn, so after the loop it holds the last record's value,
                                    // which is not necessarily the largest. A value that
                                    // DateTime.Parse rejects throws into the iteration catch.
                                    if (name == "updated")
                                    {
                                        if (rectype == "agent") updatedAgent = DateTime.Parse(c.Value);
                                        else updated = DateTime.Parse(c.Value);
                                    }


                                    if (name == "abbreviated")
                                    {
                                        state = c.Value;
                                    }

                                    if (name == "active")
                                    {
                                        var act = c.Value.ToLower();
                                        // Only "1" or "true", in any letter case, count as active;
                                        // any other value, including an empty one, is inactive. A
                                        // listing with no active field keeps status empty and is
                                        // passed over below.
                                        status = act == "1" || act == "true" ? "active" : "inactive";
                                    }

                                    if (textindexfields.Contains(name))
                                    {
                                        t.Append(c.Value + ". ");
                                    }
                                }
                            }

                            // Agents are always treated as active, so this loop never deletes
                            // them.
                            if (rectype == "agent") status = "active";

                            

                            // A record is applied only if it has an id and a status. Listings also
                            // need the abbreviated field; agents do not.
                            if (id != "" && status != ""
                                && (rectype == "agent" || state != "")
                                )               
                            {

                                // Ids from the last records of the batch go into lastIDs. With N
                                // records and a trailing empty dictionary, res.Count is N+1, so u
                                // > N-4 picks the final four, e.g. records 97 to 100 of 100.
                                // recents keeps only the newest 3000 ids and drops the oldest
                                // first.
                                if (rectype == "listing")
                                {
                                    //записываем в лог последниие записи

                                    if (u > res.Count - 5 && !recents.Contains(id))
                                        lastIDs.Append(", " + id);

                                    // An id already applied in this run is skipped entirely, so a
                                    // later batch carrying the same id is not written until
                                    // recents is cleared or the id ages out of it.
                                    if (recents.Contains(id))
                                    {
                                        Console.WriteLine("skipped listing: " + id);
                                        continue;
                                    }
                                    recents.Add(id);

                                    while (recents.Count > 3000)
                                        recents.RemoveAt(0);
                                }
                                // Uses the same four-record window and 3000-id cap as listings,
                                // keyed on the id without a_. Replace removes every a_ in the id,
                                // not only the prefix.
                                if (rectype == "agent")
                                {

                                    if (u > res.Count - 5 && !recentsAgent.Contains(id.Replace("a_", "")))
                                        lastIDsAgent.Append(", " + id.Replace("a_", ""));

                                    if (recentsAgent.Contains(id.Replace("a_", "")))
                                    {
                                        Console.WriteLine("skipped: " + id);
                                        continue;
                                    }


                                    recentsAgent.Add(id.Replace("a_", ""));


                                    while (recentsAgent.Count > 3000)
                                        recentsAgent.RemoveAt(0);
                                }


                                // Splits records by the last two digits of the numeric id: 00 to
                                // 04 give group 3 (ent_sample_2), 81 to 99 give group 2
                                // (ent_sample), and the rest stay in group 1 with no sample copy.
                                // E.g. 1203 gives 3, 1290 gives 2 and 1250 gives 1. A non-numeric
                                // id makes long.Parse throw into the iteration catch.
                                int samplegroup = 1;

                                if (long.Parse(id.Replace("a_", "")) % 100 < 5)
                                    samplegroup = 3;
                                else if (long.Parse(id.Replace("a_", "")) % 100 > 80)
                                    samplegroup = 2;

                                //вычисляем хэш
                                var hash = CalculateMD5Hash(t.ToString());
                                // The hash of textindex becomes a hash column. row.Add throws if
                                // the record already brought a field named hash.
                                row.Add("hash", hash);

                                //проверка на существование записи в ентов
                                //если запись новая - добавляем, если нет - проверяем на изменения

                                var sql = "select * from ent where MySQLID='" + id + "'";
                                // The lookup by MySQLID decides between the insert branch and the
                                // update-or-delete branch.
                                if ((skipdelete && u > 15) || Program.GetDataTable(sql, Program.connectionStringRE).Rows.Count == 0)
                                {
                                    // An inactive record that is not in ent yet is only logged.
                                    // r["address"] uses the raw field name and throws if the
                                    // record has no address field.
                                    if (status != "active")
                                    {                                        
                                        Log(" inactive: " + r["address"]);
                                    }
                                    else
                                    {
                                        //запись новая
                                        StringBuilder fnames = new StringBuilder();
                                        // Column names and values are built side by side, each
                                        // item followed by a comma. The textindex and samplegroup
                                        // added in the insert statement close both lists.
                                        StringBuilder fvalues = new StringBuilder();
                                        foreach (var c in row)
                                        {
                                            var name = c.Key.ToLower();

                                            var value = c.Value;

                                            // The source id goes into MySQLID, with the a_ prefix
                                            // kept for agents; ent's own id column is not set.
                                            if (name == "id")
                                            {
                                                name = "MySQLID";
                                                value = id;
                                            }

                                            //если имя содержит date то проверяем на дату и если не дата, то пропускаем
                                            if (name.ToLower().Contains("date") || name == "sold_on")
                                            {
                                                // For listings, a date-like column (a name that
                                                // contains date, or sold_on) whose value
                                                // DateTime.TryParse rejects is left out of the
                                                // insert instead of failing it. Agent values are
                                                // kept as they are.
                                                if (rectype != "agent")
                                                {
                                                    DateTime d;
                                                    if (!DateTime.TryParse(c.Value, out d))
                                                    {
                                                        continue;
                                                    }
                                                }
                                            }





                                            fnames.Append("[" + name + "],");
                                            // Values longer than 128 characters are cut to 128,
                                            // except photo_urls and the long text fields listed.
                                            // The keys are already lowercase here, so c.Key
                                            // matches name.
                                            if (value.Length > 128)
                                            {
                                                if (c.Key != "photo_urls"
                                                    && c.Key != "public_remarks"
                                                    && c.Key != "exterior_features"
                                                    && c.Key != "interior_features"
                                                    && c.Key != "fireplace_features"
                                                    && c.Key != "public_remarks_summary"
                                                    && c.Key != "property_features")
                                                {
                                                    value = value.Substring(0, 128);
                                                }
                                            }

                                            // Single quotes are doubled, so a value like it's is
                                            // written as 'it''s' and stays one SQL literal.
                                            fvalues.Append("'" + value.Replace("'", "''") + "',");
                                        }
                                        
                                        maxID++;

                                        // textindex is escaped the same way. samplegroup is
                                        // written unquoted as a number.
                                        sql = "insert into ent (" + fnames.ToString() + " textindex,samplegroup) values(" + fvalues.ToString() + " '" + t.ToString().Replace("'", "''") + "'," + samplegroup + ")";


                                        Program.GetDataTable(sql, Program.connectionStringRE);

                                        // The sample tables get the same columns plus textindex,
                                        // but no samplegroup column.
                                        if (samplegroup == 3)
                                        {
                                            sql = "insert into ent_sample_2 (" + fnames.ToString() + " textindex) values(" + fvalues.ToString() + " '" + t.ToString().Replace("'", "''") + "')";
                                            Program.GetDataTable(sql, Program.connectionStringRE);
                                        }
                                        if (samplegroup == 2)
                                        {
                                            sql = "insert into ent_sample (" + fnames.ToString() + " textindex) values(" + fvalues.ToString() + " '" + t.ToString().Replace("'", "''") + "')";
                                            Program.GetDataTable(sql, Program.connectionStringRE);
                                        }

                                        Log(u + " inserted");
                                    }

                                }
                                else
                                {
                                    // An existing record that has turned inactive is removed from
                                    // ent and from the one sample table its id maps to.
                                    if (status != "active")
                                    {
                                        //запись существует и она перешла в ннеактивное состояние, исключаем ее из выдачи
                                        Program.GetDataTable("delete from ent where MySQLID='" + id + "'", Program.connectionStringRE);

                                        if (samplegroup == 3)
                                            Program.GetDataTable("delete from ent_sample_2 where MySQLID='" + id + "'", Program.connectionStringRE);
                                        else if (samplegroup == 2)
                                            Program.GetDataTable("delete from ent_sample where MySQLID='" + id + "'", Program.connectionStringRE);


                                        Log(" deleted: " + r["address"]);
                                    }
                                    else
                                    {
                                        // The SET list skips id, since MySQLID is the match key,
                                        // and also agent_points and agent1_points, so those two
                                        // columns keep their stored values.
                                        StringBuilder fnames = new StringBuilder();
                                        foreach (var c in row)
                                        {
                                            var name = c.Key.ToLower();

                                            if (name == "id")
                                                continue;
                                            if (name == "agent_points")
                                                continue;
                                            if (name == "agent1_points")
                                                continue;


                                            //если имя содержит date то проверяем на дату и если не дата, то пропускаем
                                            if (name.ToLower().Contains("date") || name == "sold_on")
                                            {
                                                // Same date rule as the insert: an unparseable
                                                // date-like value is left out, and the column keeps
                                                // its stored value.
                                                if (rectype != "agent")
                                                {
                                                    DateTime d;
                                                    if (!DateTime.TryParse(c.Value, out d))
                                                    {
                                                        continue;
                                                    }
                                                }
                                            }


                                            
                                            var value = c.Value;


                                            // Same 128-character cut, with the same exempt fields,
                                            // as the insert path.
                                            if (value.Length > 128)
                                            {
                                                if (c.Key != "photo_urls"
                                                    && c.Key != "public_remarks"
                                                    && c.Key != "exterior_features"
                                                    && c.Key != "interior_features"
                                                    && c.Key != "fireplace_features"
                                                    && c.Key != "public_remarks_summary"
                                                    && c.Key != "property_features")
                                                {
                                                    value = value.Substring(0, 128);
                                                }
                                            }




                                            fnames.Append("[" + name + "]='" + value.Replace("'", "''") + "',");
                                        }

                                        // textindex ends the list without a trailing comma, which
                                        // completes the SET clause. The hash column is updated
                                        // along with the rest.
                                        fnames.Append("textindex='" + t.ToString().Replace("'", "''") + "'");
                                        sql = "update ent set " + fnames.ToString() + " where MySQLID='" + id + "'";
                                        Program.GetDataTable(sql, Program.connectionStringRE);

                                        // The same SET text is applied to the matching sample
                                        // table, found by MySQLID.
                                        if (samplegroup == 3)
                                        {
                                            sql = "update ent_sample_2 set " + fnames.ToString() + " where MySQLID='" + id + "'";
                                            Program.GetDataTable(sql, Program.connectionStringRE);
                                        }
                                        if (samplegroup == 2)
                                        {
                                            sql = "update ent_sample set " + fnames.ToString() + " where MySQLID='" + id + "'";
                                            Program.GetDataTable(sql, Program.connectionStringRE);
                                        }

                                        // Logs the current second, the type and that type's
                                        // watermark.
                                        Log(System.DateTime.Now.Second + " " + rectype + " " + (rectype == "listing" ? updated : updatedAgent)
                                            + " updated ");
                                    }
                                }
                            }
                        }

                        //чистим все, пишем в файлы
                        Bank(banktext.ToString(), rectype);                        

                        //пишем дату последнего релевантного объекта                             
                        lastentid = Program.GetDataTable("select coalesce(max(id),0) from ent", Program.connectionStringRE).Rows[0][0].ToString();
                        // lastentid was refreshed from ent just above, after Bank had already
                        // written the earlier value into the banked copies. Only the state file of
                        // the type just processed is written, in the layout read at the start of
                        // Update.
                        if (rectype == "listing")
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstate.txt", updated + "\r\n" + lastIDs.ToString() + "\r\n\r\n" + lastentid + "\r\n\r\nRowcount:" + u);
                        if (rectype == "agent")
                            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateagent.txt", updatedAgent + "\r\n" + lastIDsAgent.ToString() + "\r\n\r\n" + lastentid + "\r\n\r\nRowcount:" + u);


                        //если с сервера пришло меньше 50 записей - спим; иначе - запрашиваем дальше
                        if (u < 50)
                        {
                            // Fewer than 50 records ends a burst: members wait 3 seconds and other
                            // machines wait 30. A batch of 50 or more is followed at once by the
                            // next request.
                            if (ClusterMembers.Contains(Environment.MachineName))
                                Thread.Sleep(3000);
                            else
                                Thread.Sleep(30000);
                        }
                    }

                    catch (Exception ex1)
                    {
                        // Clearing both id lists means the next requests send an empty lastids and
                        // any id can be applied again. Watermarks and lastentid are kept.
                        Console.WriteLine(ex1.Message);
                        lastIDs.Length = 0;
                        lastIDsAgent.Length = 0;
                        recents.Clear();
                        recentsAgent.Clear();
                    }

                }
            }
            catch (Exception ex)
            {
                // Reached only by errors before the loop, such as an unreadable state file or a
                // failed max(id) query; Update then returns.
                Console.WriteLine(ex.Message);
                lastIDs.Length = 0;
                lastIDsAgent.Length = 0;
                recents.Clear();
                recentsAgent.Clear();
            }
        }
        /// <summary>
        /// Path of the file FromBank last returned, which Bank deletes on member machines after the
        /// batch is applied. It keeps the old path when FromBank returns nothing, and File.Delete
        /// does not throw for a file that is already gone.
        /// </summary>
        private static string lastbank = "";
        /// <summary>
        /// The last banked batch shorter than 10000 characters, used to skip writing the same short
        /// batch twice in a row.
        /// </summary>
        private static string lastshortbank = "";
        /// <summary>
        /// Takes the oldest entry in this machine's folder on drive Z and returns its text, or ""
        /// when the folder is empty or that entry is under 30 seconds old. It sets rectype to agent
        /// when the path contains _agent and to listing otherwise. Before returning, it uses the
        /// file's lastentid header to bring local ent ids up to that value from the master
        /// connection.
        /// </summary>
        private static string FromBank(ref string rectype)
        {
            var root = "Z://" + Environment.MachineName;
            FileSystemInfo[] files = new DirectoryInfo(root).GetFileSystemInfos();
            if (files.Length == 0)
                return "";

            // Oldest creation time first, so files are used in the order they were written, one
            // file per call.
            var file = files.OrderBy(fi => fi.CreationTime).First();
            // This is the oldest entry, so every other entry is younger too, and the call returns
            // with nothing.
            if (DateTime.Now.Subtract(file.CreationTime).TotalSeconds < 30)
                return "";

            var t = File.ReadAllText(file.FullName);

            if (file.FullName.Contains("_agent")) rectype = "agent"; else rectype = "listing";

            // Only the first 100 characters are split to find the header line, which Bank writes
            // as lastentid, a tab and the value.
            var firstrow = t.Substring(0, Math.Min(100, t.Length)).Split(new string[] {"\r\n"}, StringSplitOptions.None)[0];
            if (firstrow.Contains("lastentid:\t"))
            {
                firstrow = firstrow.Split(new string[] {":\t"}, StringSplitOptions.None)[1];
                // The copy runs only when the header value is numerically above the local
                // lastentid. int.Parse throws on a non-numeric value.
                if (firstrow != lastentid)
                    if (int.Parse(firstrow) > int.Parse(lastentid))
                    {
                        //формируем update или insert, выполняем
                        
                        for (var i = int.Parse(lastentid) - 5000; i <= int.Parse(firstrow); i++)
                        {
                            // The scan starts 5000 ids below the local lastentid and runs up to
                            // the header value inclusive, one query per id. E.g. a local 12000 and
                            // a header of 12010 check ids 7000 to 12010, which is 5011 queries
                            // against the master.
                            var sql = "select * from ent where id=" + i;

                            var dt = Program.GetDataTable(sql, Program.connectionStringMaster);
                            // Ids missing on the master are passed over.
                            if (dt.Rows.Count == 1)
                            {
                                var fnames = "";
                                var fvalues = "";
                                var fupdate = "";
                                var mysqlid = "";
                                foreach (DataColumn dataColumn in dt.Columns)
                                {
                                    if (dataColumn.ColumnName.ToLower() == "mysqlid")
                                    {
                                        mysqlid = dt.Rows[0][dataColumn].ToString().Replace("'", "''");
                                    }
                                    
                                    // Every column is copied except id, calc_price and geo, and
                                    // empty or null values are left out, so those columns are not
                                    // set by the write. mysqlid is read with its quotes already
                                    // doubled.
                                    if (dataColumn.ColumnName != "id"
                                        && dataColumn.ColumnName != "calc_price"
                                        && dataColumn.ColumnName != "geo"
                                        && !string.IsNullOrEmpty(dt.Rows[0][dataColumn].ToString()))
                                    {
                                        fupdate += "[" + dataColumn.ColumnName + "]='" +
                                                   dt.Rows[0][dataColumn].ToString().Replace("'", "''") + "',";

                                        fnames += "[" + dataColumn.ColumnName + "],";
                                        fvalues += "'" + dt.Rows[0][dataColumn].ToString().Replace("'", "''") + "',";
                                    }
                                }


                                // Compares with the local row that has the same numeric id. If its
                                // MySQLID matches, the row is taken as in step and nothing is
                                // written.
                                var existing = Program.GetDataTable("select * from ent where id=" + i, Program.connectionStringRE);
                                if (existing.Rows.Count > 0)
                                {
                                    if (existing.Rows[0]["MySQLID"].ToString() == mysqlid)
                                    {
                                        Console.WriteLine("verified: " + mysqlid);
                                        continue;
                                    }  

                                    // A different record under that id is overwritten column by
                                    // column. When the id is absent locally, the insert has no id
                                    // column.
                                    sql = "update ent set " + fupdate.TrimEnd(new[] {','}) + " where id=" + i;
                                }
                                else
                                {
                                    sql = "insert into ent (" + fnames.TrimEnd(new[] {','}) + ") values(" + fvalues.TrimEnd(new[] {','}) +
                                      ")";
                                }

                                // Before the write, other local rows with the same MySQLID are
                                // renamed to d_<mysqlid>_<ticks>_<n>, with n counting from 1, so
                                // afterwards only the copied row holds that MySQLID.
                                var d = Program.GetDataTable("select * from ent where mysqlid='" + mysqlid + "' and id!=" + i, Program.connectionStringRE);
                                if (d.Rows.Count > 0) //дубли переименовываем на время синка
                                {

                                    var n = 0;
                                    foreach (DataRow row in d.Rows)
                                    {

                                        n++;
                                        Program.ExecuteSQL("update ent set mysqlid='d_" + mysqlid + "_" + DateTime.Now.Ticks + "_" + n + "' where id=" + row["id"].ToString(), Program.connectionStringRE);
                                    }
                                }                                

                                
                                // Runs through ExecuteSQL, unlike the lookups, and the statement
                                // is echoed to the console.
                                Program.ExecuteSQL(sql, Program.connectionStringRE);
                                Console.WriteLine(sql);


                            }
                        }
                    }
            }
            // Remembered so Bank can delete this file once its records are applied.
            lastbank = file.FullName;
            return t;
        }

        /// <summary>
        /// Finishes a batch. On members it deletes the file that was just applied; on other
        /// machines it writes the batch text into a new file for each cluster member, headed with
        /// lastentid.
        /// </summary>
        private static void Bank(string res, string rectype)
        {
            // Members only consume files: the applied file is deleted and nothing is written for
            // other machines.
            if (ClusterMembers.Contains(Environment.MachineName))
            {
                if (lastbank != "") File.Delete(lastbank);
            }
            else
            {
                // Non-members skip an empty batch, and also a batch identical to the last short
                // one.
                if (string.IsNullOrEmpty(res)) return;
                if (res == lastshortbank) return;
                // Writes one copy for each cluster member in its own folder on drive D, so each
                // member reads its own copy.
                foreach (var dir in ClusterMembers)
                {

                    // Each copy is retried with no limit and no delay, and exceptions are
                    // swallowed; the loop exits only after a successful write.
                    while (true)
                    {
                        try
                        {
                            if (!Directory.Exists("D://RepData//" + dir)) Directory.CreateDirectory("D://RepData//" + dir);
                            var counter = 0;
                            // The name is the current time to ten-thousandths of a second, then
                            // _agent or _listing, then the first unused counter from 0; e.g. a
                            // second write in the same tick gets 1 instead of 0. FromBank reads
                            // the type back from _agent.
                            var filename = "D://RepData//" + dir + "//" + System.DateTime.Now.ToString("yyyyMMddHHmmssffff") + "_" + rectype;
                            while (File.Exists(filename + counter + ".txt")) counter++;
                            // The header line carries lastentid, so the reader can copy ent rows
                            // up to that id before applying the batch. The batch parser drops the
                            // lastentid field.
                            File.WriteAllText(filename + counter + ".txt", "lastentid:\t" + lastentid + "\r\n" + res);
                            // Only batches under 10000 characters are remembered. A longer batch
                            // clears the stored one, so the next batch is always written.
                            if (res.Length < 10000)
                                lastshortbank = res;
                            else
                                lastshortbank = "";
                            break;

                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sends the sync messages to the console.
        /// </summary>
        private static void Log(string p)
        {
            Console.WriteLine(p);
        }
        /// <summary>
        /// Returns the 16-byte MD5 digest of the text as 32 uppercase hex characters.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // Encoding.ASCII turns each non-ASCII character into '?', so texts that differ only in
            // such characters get the same hash.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // X2 gives two uppercase digits per byte, with a leading zero, e.g. 10 becomes 0A.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
