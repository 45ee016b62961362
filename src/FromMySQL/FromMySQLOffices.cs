using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Net;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace FromMySQL
{
    public class FromMySQLOffices
    {

        public static void Update()
        {
            DateTime updated = new DateTime();
            StringBuilder CurrentRows = new StringBuilder();
            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt"))
                {
                    string[] parts = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt").Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    updated = DateTime.Parse(parts[0]);
                    string editado = parts[1];
                    CurrentRows.Append(parts[1]);
                }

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
                            downloadedString = new WebClient().DownloadString(Program.exportServiceUrl + "?t=office&zmysql=" + updated.ToString("yyyy-MM-dd HH:mm:ss") + "&lastids=" + CurrentRows.ToString());
                        }
                        catch(Exception)
                        {
                            CurrentRows.Clear();
                            downloadedString = new WebClient().DownloadString(Program.exportServiceUrl + "?t=office&zmysql=" + updated.ToString("yyyy-MM-dd HH:mm:ss") + "&lastids=" + CurrentRows.ToString());
                        }
                        
                        Console.WriteLine("==============");
                        List<Dictionary<string, string>> projects = new List<Dictionary<string, string>>();
                        string[] rows = downloadedString.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        Dictionary<string, string> project = new Dictionary<string, string>();
                        projects.Add(project);
                        int rowcount = 0;
                        bool skipdelete = false;
                        foreach (string row in rows)
                        {
                            if (row == "[itemend]")
                            {
                                project = new Dictionary<string, string>();
                                projects.Add(project);
                                continue;
                            }
                            string key = row.Substring(0, row.IndexOf(':'));
                            string value = row.Substring(row.IndexOf(':') + 1);

                            if (!project.ContainsKey(key))
                                project.Add(key, value);
                        }
                        foreach (var project1 in projects)
                        {
                            if (project1.Count == 0)
                                continue;
                            rowcount++;
                            Dictionary<string, string> fields = new Dictionary<string, string>();
                            StringBuilder editado = new StringBuilder();
                            string keyG = "";
                            string stateL = "";
                            string activo = "";
                            foreach (KeyValuePair<string, string> kv in project1)
                            {
                                string insertedKey = kv.Key.ToLower();
                                if (!fields.ContainsKey(insertedKey))
                                {
                                    fields.Add(insertedKey, kv.Value);
                                    if (insertedKey == "id")
                                    {
                                        keyG = "o_" + kv.Value;
                                    }
                                    if (insertedKey == "updated")
                                    {
                                        updated = DateTime.Parse(kv.Value);
                                    }
                                    if (insertedKey == "abbreviated")
                                    {
                                        stateL = kv.Value;
                                    }
                                    if (insertedKey == "active")
                                    {
                                        string valu = kv.Value.ToLower();
                                        activo = (valu == "1" || valu == "true") ? "active" : "inactive";
                                    }
                                    if (publicFields.Contains(insertedKey))
                                    {
                                        editado.Append(kv.Value + ". ");
                                    }
                                }
                            }
                            if (keyG != "" && stateL != "")
                            {

                                if (rowcount > projects.Count - 5)
                                    CurrentRows.Append(", " + keyG);

                                string md5 = CalculateMD5Hash(editado.ToString());
                                fields.Add("hash", md5);
                                string query = "select * from ents where MySQLID='" + keyG.Replace("'", "''") + "'";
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
                                            column = "MySQLID";
                                            value = keyG.Replace("'", "''");
                                        }
                                        columns.Append("[" + column.Replace("]", "]]") + "],");
                                        values.Append("'" + value + "',");
                                    }
                                    query = "insert into ents (" + columns.ToString() + " textindex,enttypeid) values(" + values.ToString() + " '" + editado.ToString().Replace("'", "''") + "',2)";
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
                                        values.Append("[" + column.Replace("]", "]]") + "]='" + kv.Value.Replace("'", "''") + "',");
                                    }
                                    values.Append("textindex='" + editado.ToString().Replace("'", "''") + "'");
                                    query = "update ents set " + values.ToString() + " where MySQLID='" + keyG.Replace("'", "''") + "'";
                                    Program.GetDataTable(query, Program.connectionStringRE);
                                    Log(DateTime.Now.Second + " updated");
                                }

                            }
                        }
                        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\syncstateoffices.txt", updated + "\r\n" + CurrentRows.ToString() + "\r\n\r\n" + "" + "\r\n\r\nRowcount:" + rowcount);
                    }
                    catch (Exception ex)
                    {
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
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
