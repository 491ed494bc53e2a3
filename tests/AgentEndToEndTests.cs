using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using DorroliaUtils;
using Xunit;

/// <summary>
/// Runs the built agent as its own process against the filter-service fixture, then checks its
/// answers, its reports and its shutdown.
/// </summary>
public class AgentEndToEndTests : IClassFixture<FilterServiceFixture>
{
    private readonly FilterServiceFixture m_service;

    public AgentEndToEndTests(FilterServiceFixture service)
    {
        m_service = service;
    }

    /// <summary>
    /// Sends one request to the proxy and reads the answer until the proxy closes; "" when it
    /// closes without one.
    /// </summary>
    static string Exchange(int port, string request)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", port))
        {
            // A proxy that keeps the connection open without answering makes Read throw an
            // IOException after 20 s; it is caught below and the exchange ends with what arrived.
            client.ReceiveTimeout = 20000;
            NetworkStream stream = client.GetStream();
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            StringBuilder answer = new StringBuilder();
            byte[] buffer = new byte[4096];
            try
            {
                int read;
                // Reading stops only when Read returns 0, so the far end must close; the tunnelled
                // request asks for that with "Connection: close".
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    answer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                }
            }
            catch (IOException)
            {
            }
            return answer.ToString();
        }
    }

    [Fact]
    public void AgentFiltersRequestsAndStopsOnTheShutdownValue()
    {
        // The space and ampersand in the token check its escaping in the service queries: "ACC
        // 1&2" must appear as "ACC%201%262".
        LocalInfo.RegWriteMachine("accttoken", "ACC 1&2");
        int port = 8080;
        // The agent takes a pair of ports: port for plain HTTP and port + 1 for CONNECT.
        Assert.True(LocalInfo.GetPortNumber(ref port));

        string appdata = Path.Combine(AgentEnvironment.Root, "agent-appdata");
        // These variables are meant only for the agent. The child copies this process's
        // environment when it starts, so the finally block restores them right after Start.
        Environment.SetEnvironmentVariable("APPDATA", appdata);
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + m_service.Port);
        Process agent;
        try
        {
            // xvfb-run gives the agent a virtual display, and -a picks a free display number.
            agent = AgentEnvironment.Start("xvfb-run", "-a mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorreRel.exe") + "\"");
        }
        finally
        {
            // Puts APPDATA back on the private test directory rather than clearing it, because
            // later tests in this process read it.
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(AgentEnvironment.Root, "appdata"));
            Environment.SetEnvironmentVariable("MONO_IOMAP", null);
            Environment.SetEnvironmentVariable("http_proxy", null);
        }

        try
        {
            AgentEnvironment.WaitForListener(port + 1);

            // A blocked host gets no answer: the proxy closes and Exchange returns "".
            Assert.Equal("", Exchange(port, "GET http://blocked.example/ HTTP/1.1\r\nHost: blocked.example\r\n\r\n"));
            Assert.Equal("", Exchange(port, "GET http://gambling.example/ HTTP/1.1\r\nHost: gambling.example\r\n\r\n"));
            string allowed = Exchange(port, String.Format("GET http://localhost:{0}/?shared-sites=ACC123 HTTP/1.1\r\nHost: localhost\r\n\r\n", m_service.Port));
            Assert.StartsWith("HTTP/1.1 200", allowed);
            Assert.Contains("[\"shared.example\"]", allowed);
            Assert.StartsWith("HTTP/1.1 403", Exchange(port + 1, "CONNECT blocked.example:443 HTTP/1.1\r\nHost: blocked.example:443\r\n\r\n"));
            string tunnel = Exchange(port + 1, String.Format("CONNECT localhost:{0} HTTP/1.1\r\n\r\nGET /?shared-sites=ACC123 HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n", m_service.Port));
            Assert.StartsWith("HTTP/1.1 200", tunnel);
            Assert.Contains("[\"shared.example\"]", tunnel);
            // This shared site is visited only so the reports can be checked to leave it out.
            Exchange(port, "GET http://shared.example/ HTTP/1.1\r\nHost: shared.example\r\n\r\n");

            // the reports of the first minute
            string record = Path.Combine(AgentEnvironment.Root, "record.jsonl");
            Stopwatch waited = Stopwatch.StartNew();
            // Polls once a second for up to 90 s until a "logs" report has been recorded.
            while (!(File.Exists(record) && File.ReadAllText(record).Contains("\"key\":\"logs\"")) && waited.Elapsed.TotalSeconds < 90)
            {
                System.Threading.Thread.Sleep(1000);
            }
            string reports = File.ReadAllText(record);
            // Each report's body is JSON held inside a JSON string, hence the escaped quotes.
            Assert.Contains("{\\\"Url\\\":\\\"blocked.example\\\",\\\"Filtered\\\":true", reports);
            Assert.Contains("{\\\"Url\\\":\\\"localhost\\\",\\\"Filtered\\\":false", reports);
            Assert.DoesNotContain("shared.example\\\",", reports);
            Assert.Contains("\"key\":\"bandwidth\"", reports);
            Assert.Contains("\"query\":\"get-policies-ex=ACC%201%262&uid=", reports);
            Assert.Contains("\"query\":\"logs=ACC%201%262&uid=", reports);
            Assert.DoesNotContain("\"tls\":false", reports);

            // The agent stops on this value and deletes it, which the next two asserts check.
            LocalInfo.RegWriteMachine("shutdown", 1);
            Assert.True(agent.WaitForExit(30000), "the agent did not stop");
            Assert.Null(LocalInfo.RegReadMachine("shutdown"));
            // The lookup cache saved on exit must hold the category that the service returned for
            // gambling.example.
            Assert.Contains("\"gambling.example\":[7]", File.ReadAllText(Path.Combine(appdata, "Dorrolia", "Agent", "lut.bin")));
        }
        finally
        {
            // The agent is killed only if it is still running, so a failed assert does not leave
            // it behind.
            if (!agent.HasExited)
            {
                agent.Kill();
            }
        }
    }
}
