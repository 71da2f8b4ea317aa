// Stand-in for the speed test server registrar that SpeedTest.RegisterServerWebCall calls: a
// small HttpListener that keeps the registered servers in memory, for runs on this machine.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace SpeedTestRegistry
{
    public class Program
    {
        private static readonly string[] Fields = { "expireDate", "port", "inBufferBytes", "outBufferBytes", "maxXferBytes", "timeout", "code1", "code2" };

        public static void Main(string[] args)
        {
            Dictionary<string, string> servers = new Dictionary<string, string>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8383/");
            listener.Start();
            Console.WriteLine("Registrar listening on " + string.Join(" ", listener.Prefixes));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string answer;

                if (!request.Url.AbsolutePath.EndsWith("/SetSpeedTestServer2"))
                {
                    context.Response.StatusCode = 404;
                    answer = "unknown call " + request.Url.AbsolutePath;
                }
                else if (request.QueryString["port"] == null || request.QueryString["expireDate"] == null)
                {
                    context.Response.StatusCode = 400;
                    answer = "port and expireDate are required";
                }
                else
                {
                    string server = request.RemoteEndPoint.Address + ":" + request.QueryString["port"];
                    StringBuilder record = new StringBuilder(server);
                    foreach (string field in Fields)
                    {
                        record.Append(" " + field + "=" + request.QueryString[field]);
                    }
                    servers[server] = record.ToString();
                    Console.WriteLine("Registered (" + servers.Count + " known): " + servers[server]);
                    answer = "registered " + server + " until " + request.QueryString["expireDate"];
                }

                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
