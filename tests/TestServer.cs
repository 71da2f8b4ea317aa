using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SpeedTestDll;
using Xunit;

// Every test writes its own config.txt under XDG_CONFIG_HOME, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpeedTestTests
{
    /// <summary>
    /// Deletes the config folder of the test that just ran.
    /// </summary>
    public abstract class ConfigTest : IDisposable
    {
        public void Dispose()
        {
            Directory.Delete(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), true);
        }
    }

    /// <summary>
    /// Writes a test's own config.txt and talks to the server over loopback.
    /// </summary>
    public static class TestServer
    {
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Points XDG_CONFIG_HOME at a new folder whose config.txt sets the port, 127.0.0.1,
        /// public=0 and an unused loopback registration URL; extra lines come after and win.
        /// </summary>
        public static string WriteConfig(int port, string extra = "")
        {
            string home = Path.Combine(Path.GetTempPath(), "speedtest-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(home, "NorvotecSpeedTest"));
            File.WriteAllText(Path.Combine(home, "NorvotecSpeedTest", "config.txt"),
                "port=" + port + "\nlocal_ip_address=127.0.0.1\npublic=0\nspeed_test_registration_url=http://127.0.0.1:" + FreePort() + "/\n" + extra);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            return home;
        }

        /// <summary>
        /// Starts a server as the programs do, with its own config.txt.
        /// </summary>
        public static SpeedTest Start(int port, string extra = "")
        {
            WriteConfig(port, extra);
            SpeedTest server = new SpeedTest(port, "test");
            server.Start();
            return server;
        }

        /// <summary>
        /// Runs the code with the given standard input and returns what it printed.
        /// </summary>
        public static string Printed(Action run, string input = "")
        {
            TextWriter console = Console.Out;
            TextReader keyboard = Console.In;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                run();
            }
            finally
            {
                Console.SetOut(console);
                Console.SetIn(keyboard);
            }
            return output.ToString();
        }

        /// <summary>
        /// Connects, waiting while the listener thread is still starting.
        /// </summary>
        public static Socket Connect(string host, int port)
        {
            for (int i = 0; ; i++)
            {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Connect(IPAddress.Parse(host), port);
                    s.ReceiveTimeout = 10000;
                    return s;
                }
                catch (SocketException) when (i < 50)
                {
                    s.Close();
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Waits up to 5 s for the condition, which the server meets on its own threads.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Whether the port on 127.0.0.1 can be bound, so no listener holds it.
        /// </summary>
        public static bool PortFree(int port)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            try
            {
                l.Start();
                l.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the request and returns all that comes back until the server closes.
        /// </summary>
        public static byte[] Request(string host, int port, byte[] request)
        {
            using (Socket s = Connect(host, port))
            {
                s.Send(request);
                return ReadToClose(s);
            }
        }

        public static byte[] Request(int port, string code)
        {
            return Request("127.0.0.1", port, System.Text.Encoding.ASCII.GetBytes(code));
        }

        public static byte[] ReadToClose(Socket s)
        {
            MemoryStream all = new MemoryStream();
            byte[] buffer = new byte[65536];
            int n;
            while ((n = s.Receive(buffer)) > 0)
            {
                all.Write(buffer, 0, n);
            }
            return all.ToArray();
        }

        /// <summary>
        /// A download is the 4-byte big-endian length, then exactly that many zero bytes.
        /// </summary>
        public static void AssertDownload(byte[] reply, int length)
        {
            Assert.Equal(length + 4, reply.Length);
            Assert.Equal(length, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(reply, 0)));
            Assert.Equal(-1, Array.FindIndex(reply, 4, b => b != 0));
        }
    }
}
