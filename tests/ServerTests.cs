using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpeedTestDll;
using Xunit;

namespace SpeedTestTests
{
    public class ServerTests : ConfigTest
    {
        [Fact]
        public void FixedDownloadsSendTheLengthThenThatManyZeros()
        {
            int port = TestServer.FreePort();
            TestServer.Start(port);

            TestServer.AssertDownload(TestServer.Request(port, "1??"), 1024);
            TestServer.AssertDownload(TestServer.Request(port, "2??"), 100 * 1024);
            TestServer.AssertDownload(TestServer.Request(port, "4??"), 50 * 1024);
            TestServer.AssertDownload(TestServer.Request(port, "5??"), 10 * 1024);
            TestServer.AssertDownload(TestServer.Request(port, "6??"), 1024 * 1024);
            TestServer.AssertDownload(TestServer.Request(port, "7??"), 5 * 1024 * 1024);
        }

        [Fact]
        public void ChunkedDownloadsSendExactlyTheAnnouncedTotal()
        {
            int port = TestServer.FreePort();
            // 3000000 divides none of the totals, so every download ends on a short chunk.
            TestServer.Start(port, "out_buffer_size=3000000\n");

            string[] codes = { "8??", "9??", "10?", "11?", "12?", "13?", "14?", "15?", "16?" };
            for (int i = 0; i < codes.Length; i++)
            {
                TestServer.AssertDownload(TestServer.Request(port, codes[i]), (10 + 5 * i) * 1024 * 1024);
            }
        }

        private static byte[] UploadHeader(int length)
        {
            byte[] header = new byte[7];
            Encoding.ASCII.GetBytes("0??", 0, 3, header, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(length)).CopyTo(header, 3);
            return header;
        }

        [Fact]
        public void UploadIsReadToItsAnnouncedLengthThenClosed()
        {
            int port = TestServer.FreePort();
            TestServer.Start(port);
            int length = 3 * 1024 * 1024 + 123;

            using (Socket s = TestServer.Connect("127.0.0.1", port))
            {
                s.Send(UploadHeader(length));
                byte[] chunk = new byte[1024 * 1024];
                int sent = 0;
                while (sent < length - 10)
                {
                    sent += s.Send(chunk, Math.Min(chunk.Length, length - 10 - sent), SocketFlags.None);
                }
                // Ten bytes short, the server still waits for the rest.
                Assert.False(s.Poll(1000000, SelectMode.SelectRead));

                s.Send(chunk, 10, SocketFlags.None);
                Assert.Empty(TestServer.ReadToClose(s));
            }
        }

        [Fact]
        public void UploadLengthOutOfBoundsDropsTheConnection()
        {
            int port = TestServer.FreePort();
            TestServer.Start(port);

            Assert.Empty(TestServer.Request("127.0.0.1", port, UploadHeader(0)));
            Assert.Empty(TestServer.Request("127.0.0.1", port, UploadHeader(104857601)));
        }

        [Fact]
        public void TimeoutCodeSendsNothingAndUnknownCodeComesBackAsText()
        {
            int port = TestServer.FreePort();
            TestServer.Start(port);

            Assert.Empty(TestServer.Request(port, "3??"));
            Assert.Equal("XYZ", Encoding.UTF8.GetString(TestServer.Request(port, "XYZ")));
        }

        [Fact]
        public void ConfigValuesOutOfBoundsOrUnparseableFallBackToDefaults()
        {
            int port = TestServer.FreePort();
            TestServer.WriteConfig(port, "max_sockets=2\nconnection_timeout_ms=abc\nin_buffer_size=3000000\nlocal_ip_address=not-an-address\n");
            string printed = TestServer.Printed(() => new SpeedTest(port, "test"));

            Assert.Contains("Found max_sockets: 10" + Environment.NewLine, printed);
            Assert.Contains("Found connection_timeout_ms: 15000 ms", printed);
            Assert.Contains("Found in_buffer_size: 3000000 bytes", printed);
            Assert.Contains("Found local_ip_address: 0.0.0.0", printed);
        }

        [Fact]
        public void ListensOnlyOnTheConfiguredLocalAddress()
        {
            int port = TestServer.FreePort();
            TestServer.Start(port, "local_ip_address=127.0.0.2\n");

            TestServer.AssertDownload(TestServer.Request("127.0.0.2", port, Encoding.ASCII.GetBytes("1??")), 1024);
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                SocketException refused = Assert.Throws<SocketException>(() => s.Connect(IPAddress.Loopback, port));
                Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
            }
        }

        private const string RegistrationPath = "/vbsvc/Service1.asmx/SetSpeedTestServer2?expireDate={expireDate}&port={port}&inBufferBytes={inBufferBytes}&outBufferBytes={outBufferBytes}&maxXferBytes={maxXferBytes}&timeout={timeout}&code1={code1}&code2={code2}";

        /// <summary>
        /// Starts the test's own registrar, then constructs a server whose config.txt points at it.
        /// </summary>
        private static IAsyncResult Registrar(int port, int registrarPort, string publicOn)
        {
            HttpListener registrar = new HttpListener();
            registrar.Prefixes.Add("http://127.0.0.1:" + registrarPort + "/vbsvc/");
            registrar.Start();
            IAsyncResult call = registrar.BeginGetContext(null, registrar);
            TestServer.WriteConfig(port, "public=" + publicOn + "\nin_buffer_size=3000000\nspeed_test_registration_url=http://127.0.0.1:" + registrarPort + RegistrationPath + "\n");
            new SpeedTest(port, "test");
            return call;
        }

        [Fact]
        public void PublicServerRegistersItsSettingsUntilTomorrow()
        {
            int port = TestServer.FreePort();
            IAsyncResult call = Registrar(port, TestServer.FreePort(), "1");

            Assert.True(call.AsyncWaitHandle.WaitOne(10000));
            HttpListenerContext context = ((HttpListener)call.AsyncState).EndGetContext(call);
            Assert.Equal("GET", context.Request.HttpMethod);
            Assert.Equal("" + port, context.Request.QueryString["port"]);
            Assert.Equal("3000000", context.Request.QueryString["inBufferBytes"]);
            Assert.Equal(DateTime.Now.AddDays(1).ToString("MM-dd-yyyy"), context.Request.QueryString["expireDate"]);
            context.Response.Close();
        }

        [Fact]
        public void PrivateServerDoesNotRegister()
        {
            IAsyncResult call = Registrar(TestServer.FreePort(), TestServer.FreePort(), "0");

            Assert.False(call.AsyncWaitHandle.WaitOne(3000));
        }

        [Fact]
        public void ConnectionsOverMaxSocketsAreClosedAndClientsThatCloseFreeTheirSlots()
        {
            int port = TestServer.FreePort();
            SpeedTest server = TestServer.Start(port, "max_sockets=5\n");
            Socket[] idle = new Socket[5];
            for (int i = 0; i < idle.Length; i++)
            {
                idle[i] = TestServer.Connect("127.0.0.1", port);
            }
            TestServer.WaitFor(() => server.GetSocketCount() == 5);

            using (Socket over = TestServer.Connect("127.0.0.1", port))
            {
                Assert.Empty(TestServer.ReadToClose(over));
            }

            foreach (Socket s in idle)
            {
                s.Close();
            }
            TestServer.WaitFor(() => server.GetSocketCount() == 0);
            Assert.Equal(0, server.GetSocketCount());
            TestServer.AssertDownload(TestServer.Request(port, "1??"), 1024);
        }

        [Fact]
        public void DebugLogStaysWholeWhileClientsAreServedAtOnce()
        {
            int port = TestServer.FreePort();
            string home = TestServer.WriteConfig(port, "debug=1\n");
            new SpeedTest(port, "test").Start();

            Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 8 },
                i => TestServer.AssertDownload(TestServer.Request(port, "1??"), 1024));

            using (FileStream log = new FileStream(Path.Combine(home, "NorvotecSpeedTest", "debug.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int b;
                while ((b = log.ReadByte()) != -1)
                {
                    Assert.NotEqual(0, b);
                }
            }
        }

        [Fact]
        public void PortInUseIsShownAndStopClosesOpenConnectionsAndTheListener()
        {
            int port = TestServer.FreePort();
            SpeedTest server = TestServer.Start(port);

            using (Socket idle = TestServer.Connect("127.0.0.1", port))
            {
                TestServer.WaitFor(() => server.GetSocketCount() == 1);
                Assert.Equal(1, server.GetSocketCount());

                string printed = TestServer.Printed(() =>
                {
                    new SpeedTest(port, "second").Start();
                    Thread.Sleep(2000);
                });
                Assert.Contains("Could not listen on 127.0.0.1:" + port + ": ", printed);

                server.Stop();
                idle.ReceiveTimeout = 5000;
                Assert.Empty(TestServer.ReadToClose(idle));
            }

            TestServer.WaitFor(() => TestServer.PortFree(port));
            Assert.True(TestServer.PortFree(port));
        }
    }
}
