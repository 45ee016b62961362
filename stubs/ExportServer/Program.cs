// Stand-in for the real-estate export service, for trying and testing FromMySQL where the service can't be had.
// It answers GET /?t=<type>&zmysql=<yyyy-MM-dd HH:mm:ss>&lastids=<id, id, ...> on 127.0.0.1 with the records of
// <feed folder>/<type>.txt (listing where t is absent) whose updated is at or after zmysql, less those in lastids,
// ordered by updated, at most 100: `name:value` lines ended by "\r\n", each record closed by `[itemend]`.
// The auth parameter is not checked.
// Usage: ExportServer <port> <feed folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ExportServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Export service stand-in on http://127.0.0.1:" + args[0] + "/, feeds in " + args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string type = context.Request.QueryString["t"] ?? "listing";
                string since = context.Request.QueryString["zmysql"] ?? "";
                HashSet<string> lastIds = new HashSet<string>();
                foreach (string id in (context.Request.QueryString["lastids"] ?? "").Split(','))
                {
                    string trimmed = id.Trim();
                    lastIds.Add(trimmed.StartsWith("a_") || trimmed.StartsWith("o_") ? trimmed.Substring(2) : trimmed);
                }

                StringBuilder answer = new StringBuilder();
                int count = 0;
                foreach (List<string> record in ReadRecords(Path.Combine(args[1], type + ".txt"))
                    .Where(r => string.CompareOrdinal(Field(r, "updated"), since) >= 0 && !lastIds.Contains(Field(r, "id")))
                    .OrderBy(r => Field(r, "updated"), StringComparer.Ordinal)
                    .Take(100))
                {
                    foreach (string line in record)
                        answer.Append(line + "\r\n");
                    answer.Append("[itemend]\r\n");
                    count++;
                }
                Console.WriteLine(type + " since " + since + ": " + count + " records");

                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static List<List<string>> ReadRecords(string file)
        {
            List<List<string>> records = new List<List<string>>();
            if (!File.Exists(file))
                return records;
            List<string> record = new List<string>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line == "[itemend]")
                {
                    records.Add(record);
                    record = new List<string>();
                }
                else if (line.Contains(':'))
                    record.Add(line);
            }
            return records;
        }

        static string Field(List<string> record, string name)
        {
            string line = record.FirstOrDefault(l => l.StartsWith(name + ":"));
            return line == null ? "" : line.Substring(name.Length + 1);
        }
    }
}
