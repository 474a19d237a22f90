/*
 * Runs end-to-end tests against a RequestServer wired as Main wires it, but on loopback, on a free
 * port, with a seeded simulator state file and a temporary flight-plan folder. One ServerFixture
 * is shared by the test class. It redirects Console into a synchronized StringWriter so tests can
 * check messages, and it sends raw HTTP GETs. The data helper checks each reply's MD5 trailer
 * before splitting it. sim<T> reads the stub's offset table directly to see what a request wrote.
 * The port-in-use and mDNS tests start their own ConsoleHost instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FSUIPC;
using Makaretu.Dns;
using RemoteFlightServer;
using Xunit;

namespace RemoteFlightServer.Tests
{
    // Starts the program's own classes as the start joins them, on the FSUIPC stand-in, and talks HTTP to them.
    public class ServerFixture : IDisposable
    {
        public readonly ConsoleHost host = new ConsoleHost();
        public readonly StringWriter console = new StringWriter();
        /// <summary>
        /// freePort binds port 0 so the OS picks an unused port, reads the number back and releases
        /// it for the server to bind.
        /// </summary>
        public readonly int port = freePort();
        /// <summary>
        /// The temporary folder holds the state file as well as the two flight plans.
        /// </summary>
        public readonly string plans = Directory.CreateTempSubdirectory().FullName;

        public ServerFixture()
        {
            // Synchronized, since server threads and the test thread write to Console at the same
            // time.
            Console.SetOut(TextWriter.Synchronized(console));
            string state = Path.Combine(plans, "state.txt");
            // Each line is address, type and value in the stub's state format; the greeting test
            // reads the aircraft name from 0x3D00.
            File.WriteAllLines(state, new[] { "0x3D00 string Cessna 172", "0x0570 long 6553600000000", "0x02BC int 12800",
                "0x034E ushort 6224", "0x0764 int 1", "0x6060 string EGLL", "0x0C4C byte 1", "0x0E90 ushort 12", "0x3000 string SEA", "0x02A0 short 1820" });
            // Set ahead of FSUIPCProvider.open below; the stub's Open reads this variable.
            Environment.SetEnvironmentVariable("FSUIPC_STATE", state);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "demo.PLN"), Path.Combine(plans, "b.PLN"));
            // a.pln is the demo plan retitled "South" with its first latitude moved south: 33 +
            // 56/60 + 47/3600 = 33.946389, which GET_FPL(0) reports as -33.946389.
            File.WriteAllText(Path.Combine(plans, "a.pln"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "demo.PLN"))
                .Replace("KSEA to KPDX", "South").Replace("N47° 26' 59.00\"", "S33° 56' 47.00\""));
            // FPLFactory.folder is static, so every test in the class sees these two plans.
            FPLFactory.folder = plans;
            FSUIPCProvider.open(host.fs);
            host.server = new RequestServer(host, ConsoleHost.Version);
            host.server.Start(IPAddress.Loopback, port);
        }

        public static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string get(string query)
        {
            // Retries while the listener is not yet accepting: attempts 0 to 49 that throw
            // SocketException sleep 100 ms, and the exception from attempt 50 propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using TcpClient client = new TcpClient("127.0.0.1", port);
                    NetworkStream stream = client.GetStream();
                    byte[] request = Encoding.ASCII.GetBytes("GET /" + query + " HTTP/1.1\r\nHost: test\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    // ReadToEnd returns only once the server closes the connection.
                    string response = new StreamReader(stream).ReadToEnd();
                    // Takes the text after the first "\n\n" as the body.
                    return response.Substring(response.IndexOf("\n\n") + 2);
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            host.server.Stop();
            FSUIPCProvider.close();
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        // the reply's fields, after checking that its last one is md5(reply + secret)
        private string[] data(string query)
        {
            string reply = server.get(query);
            // For a reply "A;B;h", h must equal the lowercase hex MD5 of "A;B" plus the secret;
            // the returned fields still include h last and the command name first.
            int last = reply.LastIndexOf(';');
            byte[] hash = MD5.HashData(Encoding.ASCII.GetBytes(reply.Substring(0, last) + "YOUR_SHARED_SECRET"));
            Assert.Equal(Convert.ToHexString(hash).ToLower(), reply.Substring(last + 1));
            return reply.Split(';');
        }

        private static T sim<T>(int address)
        {
            // The new Offset stays registered in the stub's list; Process writes any pending
            // changes and then reads every offset back from the table.
            Offset<T> offset = new Offset<T>(address);
            FSUIPCConnection.Process();
            return offset.Value;
        }

        [Fact]
        public void GreetingAtcAndKeys()
        {
            Assert.Contains("Loaded aircraft is Cessna 172", server.get(""));
            Assert.Contains("?SEND_KEY(11);", server.get("?ATC()"));
            server.get("?SEND_KEY(11)");
            // Each key number sent is checked by the value it leaves at 0x3204; the second send
            // overwrites the first.
            Assert.Equal(0x91, sim<int>(0x3204));
            server.get("?SEND_KEY(7)");
            Assert.Equal(0x37, sim<int>(0x3204));
        }

        [Fact]
        public void VersionConnectAndDataReplies()
        {
            Assert.Equal("1.0", data("?GETVERSION()")[1]);
            data("?USRCONN()");
            // The client address reaches the captured console through the redirected Console.
            Assert.Contains("Client connected from 127.0.0.1", server.console.ToString());
            string[] update = data("?UPDATE()");
            Assert.Equal(new[] { "5006", "100" }, update.Skip(3).Take(2));
            Assert.Equal("12", update[13]);
            Assert.Equal("10", data("?UPDMAP()")[15]);
            Assert.Equal("5006.16", data("?UPDCOCKPIT()")[1]);
            Assert.Equal("1", data("?UPDHSI()")[32]);
            Assert.Equal("1", data("?UPDAP()")[15]);
            Assert.Equal("SEA", data("?UPDRADIOHD()")[6]);
            Assert.Equal("EGLL", data("?UPDGPS()")[2]);
        }

        [Fact]
        public void Radios()
        {
            string[] reply = data("?SET_COM1(121.50,118.00)");
            Assert.Equal(new[] { "121.50", "118.00" }, reply.Skip(11).Take(2));
            // With a third argument of 1 the six-digit form is echoed in fields 17 and 18 instead.
            reply = data("?SET_COM1(121505,118005,1)");
            Assert.Equal(new[] { "121505", "118005" }, reply.Skip(17).Take(2));
            // 122.8 does not replace the earlier value, so field 11 still holds 121.50.
            reply = data("?SET_COM1(122.8,118.00)");
            Assert.Equal("121.50", reply[11]);
            reply = data("?SET_NAV1(110.30,111.70)");
            Assert.Equal(new[] { "110.30", "111.70" }, reply.Skip(15).Take(2));
            Assert.Equal("350.5", data("?SET_ADF(350.5,1)")[19]);
            server.get("?SET_SQUAWK(7000)");
            Assert.Equal("7000", data("?UPDRADIOHD()")[5]);
            server.get("?SET_ALTIMETER(29.92)");
            Assert.Equal("1013.19", data("?UPDCOCKPIT()")[9]);
        }

        [Fact]
        public void Autopilot()
        {
            Assert.Equal("40", data("?SET_AP_HDG2(40)")[22]);
            Assert.Equal("90", data("?SET_OBS(90,1)")[33]);
            Assert.Equal("1", data("?SET_AP_MASTER(1)")[16]);
            Assert.Equal("1", data("?SET_AP_APP_HOLD(1)")[24]);
            // UPDAP confirms that the approach hold set above persists beyond the SET reply.
            Assert.Equal("1", data("?UPDAP()")[24]);
            Assert.Equal("5000", data("?SET_AP_ALT(5000)")[18]);
        }

        [Fact]
        public void Pushback()
        {
            server.get("?SET_PB(ON)");
            Assert.Equal(32767, sim<short>(0x0BC8));
            Assert.Equal(new[] { "1", "1", "0", "1" }, data("?PUSH(START,LEFT)").Skip(1).Take(4));
            // START leaves 1 at 0x31F0; STOP below leaves 3.
            Assert.Equal(1, sim<int>(0x31F0));
            Offset<long> latitude = new Offset<long>(0x0560);
            // Moves the aircraft 10 m north: metres to nautical miles (/1852), to degrees (/60),
            // to FSUIPC latitude units where 90° is 10001750·2^32.
            latitude.Value = (long)(10.0 / 1852 / 60 * 10001750.0 * 65536.0 * 65536.0 / 90);
            Offset<uint> heading = new Offset<uint>(0x0580);
            // Turns it to 20°, with 360° spanning 2^32; PUSH(STATUS) then reports 10 and 20 in
            // fields 7 and 8.
            heading.Value = (uint)(20 * 65536.0 * 65536.0 / 360);
            FSUIPCConnection.Process();
            Assert.Equal(new[] { "10", "20" }, data("?PUSH(STATUS)").Skip(7).Take(2));
            Assert.Equal("0", data("?PUSH(STOP)")[1]);
            Assert.Equal(3, sim<int>(0x31F0));
        }

        [Fact]
        public void FlightPlans()
        {
            // a.pln ("South") is index 0 and b.PLN index 1; each entry gives title, departure and
            // destination, and the list ends with "ok".
            Assert.Equal("FPL_LIST;2;0;South;KSEA;KPDX;1;KSEA to KPDX;KSEA;KPDX;ok", server.get("?GET_FPL_LIST()"));
            Assert.StartsWith("FPL;South;KSEA;KPDX;12000;4;KSEA;Airport;-33.946389;-122.311667;OLM;VOR;46.971667;", server.get("?GET_FPL(0)"));
            Assert.Equal("FPL_LIST;1;0;KSEA to KPDX;KSEA;KPDX;ok", server.get("?GET_FPL_DEMO_LIST()"));
            // The demo request returns the same text as plan 1, the unchanged demo copy.
            Assert.Equal(server.get("?GET_FPL(1)"), server.get("?GET_FPL_DEMO()"));
            Assert.Equal("FPL_ERROR;ok", server.get("?GET_FPL(9)"));
            // An out-of-range index and a non-numeric one both give FPL_ERROR.
            Assert.Equal("FPL_ERROR;ok", server.get("?GET_FPL(x)"));
        }

        [Fact]
        public void MalformedRequestIsLoggedAndAnswered()
        {
            Assert.Equal("SET_ADF", data("?SET_ADF()")[0]);
            // The log file is read from the working directory, and the next request shows the
            // server still answers.
            Assert.Contains("Ignored bad request SET_ADF()", File.ReadAllText("RemoteFlightServer.log"));
            Assert.Equal("1.0", data("?GETVERSION()")[1]);
        }

        [Fact]
        public void PortInUseEndsTheProgram()
        {
            ConsoleHost second = new ConsoleHost();
            second.server = new RequestServer(second, ConsoleHost.Version);
            // The fixture already holds this port, so the second host should take the
            // showPortError path.
            second.server.Start(IPAddress.Loopback, server.port);
            server.get("?GETVERSION()");
            // Waits at most 5 s for the second host's stopped event, which showPortError sets.
            Assert.True(second.stopped.WaitOne(5000));
            Assert.Equal(1, second.exitCode);
            // The message is in the fixture's console because Console is redirected for the whole
            // process.
            Assert.Contains("Port " + server.port + " could not be opened (in use)", server.console.ToString());
        }

        [Fact]
        public void BonjourAnnouncesAndWithdraws()
        {
            ConsoleHost host = new ConsoleHost();
            int port = ServerFixture.freePort();
            host.server = new RequestServer(host, ConsoleHost.Version);
            host.server.Start(IPAddress.Loopback, port);
            Assert.Contains("version=1.0", browse(port));
            host.server.Stop();
            // The pause gives the withdrawal time to go out before browsing again, which must then
            // find no instance.
            Thread.Sleep(500);
            Assert.Null(browse(port));
        }

        // the TXT record of the _remoteflight._tcp instance on the port, or null when none answers
        private static string browse(int port)
        {
            string found = null;
            using ManualResetEvent answered = new ManualResetEvent(false);
            using MulticastService mdns = new MulticastService(nics => nics);
            mdns.AnswerReceived += (sender, e) =>
            {
                var records = e.Message.Answers.Concat(e.Message.AdditionalRecords);
                // Only an answer whose SRV record carries this port and the _remoteflight._tcp
                // name counts, so other instances on the network are ignored.
                if (records.OfType<SRVRecord>().Any(srv => srv.Port == port && srv.Name.ToString().Contains("_remoteflight._tcp")))
                {
                    // found is written on the mDNS event thread; the TXT strings are joined with
                    // commas so "version=1.0" can be matched.
                    found = string.Join(",", records.OfType<TXTRecord>().SelectMany(txt => txt.Strings));
                    answered.Set();
                }
            };
            mdns.Start();
            // Sends up to 10 PTR queries, waiting 300 ms after each, so about 3 s pass before null
            // is returned.
            for (int i = 0; i < 10 && !answered.WaitOne(300); i++)
            {
                mdns.SendQuery("_remoteflight._tcp.local", type: DnsType.PTR);
            }
            mdns.Stop();
            return found;
        }
    }
}
