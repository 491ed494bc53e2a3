using System;
using System.Net;
using System.Text;
using System.Threading;

namespace LorreRel
{
    /// <summary>
    /// Answers every request on its prefixes with the text of one function.
    /// </summary>
    public class SimpleWebServer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(SimpleWebServer));

        private readonly HttpListener m_listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string> m_responder;

        public SimpleWebServer(Func<HttpListenerRequest, string> responder, string[] prefixes)
        {
            m_responder = responder;
            foreach (string prefix in prefixes)
            {
                m_listener.Prefixes.Add(prefix);
            }
        }

        public void Run()
        {
            m_listener.Start();
            ThreadPool.QueueUserWorkItem(o =>
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = m_listener.GetContext();
                        ThreadPool.QueueUserWorkItem(c => Respond((HttpListenerContext)c), context);
                    }
                    catch (Exception e)
                    {
                        log.DebugFormat("SimpleWebServer stopped listening {0}", e.Message);
                    }
                }
            });
        }

        private void Respond(HttpListenerContext context)
        {
            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(m_responder(context.Request));
                context.Response.ContentLength64 = buffer.Length;
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception e)
            {
                log.ErrorFormat("SimpleWebServer {0}", e);
            }
            finally
            {
                context.Response.OutputStream.Close();
            }
        }

        public void Stop()
        {
            m_listener.Stop();
            m_listener.Close();
        }
    }
}
