// Stand-in for the product's cloud filter service, which the agent (LorreRel) reaches through
// http_proxy. Answers by query key, whatever the host or path, from a JSON data file (data.json
// beside the exe), and records each report, and each policy request's groups, as one JSON line
// {key, query, body, tls, time} on stdout and in a record file. The agent's https calls come as
// CONNECT: they are answered inside TLS with the certificate of the PFX file (made and trusted
// as the README shows). One request a connection.
// Start: mono FilterService.exe PORT [DATAFILE] [RECORDFILE] [PFXFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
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
        static X509Certificate2 certificate;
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
            if (args.Length > 3) certificate = new X509Certificate2(args[3], "");
            data = JObject.Parse(File.ReadAllText(dataFile));
            var listener = new TcpListener(IPAddress.Any, int.Parse(args[0]));
            listener.Start();
            Console.Error.WriteLine("FilterService on port {0}, data {1}, record {2}", args[0], dataFile, recordFile);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    string[] head = ReadHead(stream);
                    if (head[0].StartsWith("CONNECT "))
                    {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                        head = ReadHead(stream);
                    }
                    if (head.Contains("Expect: 100-continue", StringComparer.OrdinalIgnoreCase))
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    string length = head.Select(h => h.Split(new[] { ':' }, 2)).Where(h => h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        .Select(h => h[1].Trim()).FirstOrDefault();
                    byte[] body = new byte[length == null ? 0 : int.Parse(length)];
                    for (int read = 0, n; read < body.Length && (n = stream.Read(body, read, body.Length - read)) > 0; read += n) { }
                    Handle(stream, head[0].Split(' ')[1], Encoding.UTF8.GetString(body));
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        // the request line and header lines, up to the blank line
        static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0; )
                head.Append((char)b);
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        static void Handle(Stream ctx, string target, string body)
        {
            string answer = null, type = "application/json";
            try
            {
                // the target is absolute for proxy requests; some keys have no value (&lut-vrfy)
                string[] raw = target.Split(new[] { '?' }, 2);
                string query = raw.Length > 1 ? raw[1] : "";
                var keys = new Dictionary<string, string>();
                foreach (string part in query.Split('&'))
                {
                    string[] kv = part.Split(new[] { '=' }, 2).Select(s => Uri.UnescapeDataString(s.Replace('+', ' '))).ToArray();
                    if (!keys.ContainsKey(kv[0])) keys[kv[0]] = kv.Length > 1 ? kv[1] : "";
                }
                string key = Reports.Concat(Answers.Keys).Concat(new[] { "lk", "lut-vrfy" }).FirstOrDefault(keys.ContainsKey);
                if (key == "get-policies-ex" || Reports.Contains(key))
                    Record(key, query, body, ctx is SslStream);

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

        static void Reply(Stream ctx, int status, string text, string type)
        {
            Write(ctx, String.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}; charset=utf-8\r\nContent-Length: {3}\r\nConnection: close\r\n\r\n{4}",
                                     status, status == 200 ? "OK" : "Error", type, Encoding.UTF8.GetByteCount(text), text));
        }

        // the host's categories, else its nearest listed parent domain's; null when none
        static int[] Categories(string host)
        {
            for (string h = host.ToLowerInvariant(); h.Contains('.'); h = h.Substring(h.IndexOf('.') + 1))
                if (data["hostCategories"]?[h] is JToken cats) return cats.ToObject<int[]>();
            return null;
        }

        static void Record(string key, string query, string body, bool tls)
        {
            string line = new JObject { ["key"] = key, ["query"] = query, ["body"] = body, ["tls"] = tls, ["time"] = DateTime.Now.ToString("o") }
                .ToString(Formatting.None);
            lock (Reports)
            {
                Console.WriteLine(line);
                File.AppendAllText(recordFile, line + "\n");
            }
        }
    }
}
