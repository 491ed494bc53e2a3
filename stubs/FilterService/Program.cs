// Stand-in for the product's cloud filter service, which the agent (LorreRel) reaches through
// http_proxy. Answers by query key, whatever the host or path, from a JSON data file (data.json
// beside the exe), and records each report, and each policy request's groups, as one JSON line
// {key, query, body, time} on stdout and in a record file.
// Start: mono FilterService.exe PORT [DATAFILE] [RECORDFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FilterService
{
    public static class Program
    {
        static JObject data;
        static string recordFile;
        static readonly string[] Reports = { "logs", "foreground-logs", "bandwidth", "remote-ips", "apm", "skyhook", "device-info" };
        static readonly Dictionary<string, string> Answers = new Dictionary<string, string>
        {
            { "get-policies-ex", "policies" }, { "shared-sites", "sharedSites" }, { "shared-active-window", "activeWindow" },
            { "user-block-page", "blockPage" }, { "errata", "errata" }, { "get-contentpolicies", "contentPolicies" },
        };

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            recordFile = args.Length > 2 ? args[2] : "filterservice-record.jsonl";
            data = JObject.Parse(File.ReadAllText(dataFile));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.Error.WriteLine("FilterService on port {0}, data {1}, record {2}", args[0], dataFile, recordFile);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            string answer = null, type = "application/json";
            try
            {
                // RawUrl is absolute for proxy requests; some keys have no value (&lut-vrfy)
                string[] raw = ctx.Request.RawUrl.Split(new[] { '?' }, 2);
                string query = raw.Length > 1 ? raw[1] : "";
                var keys = new Dictionary<string, string>();
                foreach (string part in query.Split('&'))
                {
                    string[] kv = part.Split(new[] { '=' }, 2).Select(s => Uri.UnescapeDataString(s.Replace('+', ' '))).ToArray();
                    if (!keys.ContainsKey(kv[0])) keys[kv[0]] = kv.Length > 1 ? kv[1] : "";
                }
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string key = Reports.Concat(Answers.Keys).Concat(new[] { "lk", "lut-vrfy" }).FirstOrDefault(keys.ContainsKey);
                if (key == "get-policies-ex" || Reports.Contains(key))
                    Record(key, query, body);

                if (raw[0].EndsWith("/loopbackexempt.txt"))
                    answer = string.Join("\r\n", data["loopbackExempt"].Values<string>());
                else if (Reports.Contains(key))
                    answer = "OK";
                else if (key == "lk")
                    answer = JsonConvert.SerializeObject(Categories(keys["lk"]) ?? new[] { 0 });
                else if (key == "lut-vrfy")
                    answer = JsonConvert.SerializeObject(body.Split(',').Select(h => h.Trim()).Distinct()
                        .Where(h => Categories(h) != null).ToDictionary(h => h, Categories));
                else if (key != null && data[Answers[key]] is JToken token)
                    answer = token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
                if (answer == null || !answer.StartsWith("[") && !answer.StartsWith("{"))
                    type = key == "user-block-page" ? "text/html" : "text/plain";
                Reply(ctx, answer == null ? 404 : 200, answer ?? "not found", type);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                Reply(ctx, 500, ex.Message, "text/plain");
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string text, string type)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // the host's categories, else its nearest listed parent domain's; null when none
        static int[] Categories(string host)
        {
            for (string h = host.ToLowerInvariant(); h.Contains('.'); h = h.Substring(h.IndexOf('.') + 1))
                if (data["hostCategories"]?[h] is JToken cats) return cats.ToObject<int[]>();
            return null;
        }

        static void Record(string key, string query, string body)
        {
            string line = new JObject { ["key"] = key, ["query"] = query, ["body"] = body, ["time"] = DateTime.Now.ToString("o") }
                .ToString(Formatting.None);
            lock (Reports)
            {
                Console.WriteLine(line);
                File.AppendAllText(recordFile, line + "\n");
            }
        }
    }
}
