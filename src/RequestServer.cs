/*
 * Serves a flight simulator's state to remote clients over a small HTTP-style protocol on TCP. A
 * background listener thread accepts connections and gives each one its own thread, which reads a
 * single request line, takes an action name and comma-separated parameters from its query, applies
 * any setter to the simulator while holding FSUIPCProvider.Sync, writes one reply and closes.
 * Replies are semicolon-separated data lines ending in "ok" and a keyed hash, HTML pages for the
 * greeting and ATC keypad, or flight plan text. Requested autopilot heading and OBS values are
 * kept in fields so replies echo them, and CheckHSIValues resends them after each request until
 * the simulator reports them or retries run out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RemoteFlightServer
{
    /// <summary>
    /// Owns the listener, the network announcement and the set of open client connections; Start
    /// begins serving and Stop tears all three down.
    /// </summary>
    public class RequestServer
    {
        /// <summary>
        /// Supplies the simulator data object, the status text display, the server stop action and
        /// the port error report.
        /// </summary>
        private readonly IServerHost host;
        private readonly string currentVersion;

        private TcpListener tcpListener;
        private Thread listenThread;
        private int serverPort;
        /// <summary>
        /// Set only when the network announcement started; Stop checks it for null before stopping
        /// it.
        /// </summary>
        private Bonjour bonjour = null;
        /// <summary>
        /// Caps how many times CheckHSIValues resends each pending value during one request.
        /// </summary>
        private const int MaxRetries = 10;
        /// <summary>
        /// Shared by the listener thread, every client thread and Stop, so each access is done
        /// under a lock on the list itself.
        /// </summary>
        private List<TcpClient> clientList = new List<TcpClient>();
        /// <summary>
        /// Appended to each data reply before hashing, so a client needs the same value to check
        /// the hash at the end of a reply.
        /// </summary>
        private string secret = "YOUR_SHARED_SECRET";
        /// <summary>
        /// Pending autopilot heading from SET_AP_HDG; -1 means none pending, otherwise 0 to 360
        /// until CheckHSIValues clears it.
        /// </summary>
        private int required_ap_heading = -1;
        /// <summary>
        /// Pending OBS course for VOR1 (and on the next line VOR2); -1 means none, otherwise 1 to
        /// 360 as accepted by SET_OBS.
        /// </summary>
        private int required_obs_1 = -1;
        private int required_obs_2 = -1;

        public RequestServer(IServerHost host, string currentVersion)
        {
            this.host = host;
            this.currentVersion = currentVersion;
        }

        /// <summary>
        /// Read through the host on every access, so the data object is not cached here.
        /// </summary>
        private FSData fs { get { return host.fs; } }
        private void displayText(string msg) { host.displayText(msg); }
        private void stopServerSafe() { host.stopServerSafe(); }

        /// <summary>
        /// The listener is created here but started on the new thread, so a failure to bind the
        /// port is reported from ListenForClients rather than thrown to the caller.
        /// </summary>
        public void Start(IPAddress address, int port)
        {
            this.serverPort = port;
            tcpListener = new TcpListener(address, port);
            listenThread = new Thread(this.ListenForClients);
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        /// <summary>
        /// Stopping the listener makes the blocked accept call throw, which ends the loop in
        /// ListenForClients; closing each client makes its thread fail on I/O, and its finally
        /// block removes it from the list.
        /// </summary>
        public void Stop()
        {
            if(bonjour != null)
            {
                this.bonjour.Stop();
                this.bonjour = null;
            }

            if(tcpListener != null)
            {
                tcpListener.Stop();
            }

            lock(this.clientList)
            {
                foreach(TcpClient client in this.clientList)
                {
                    client.Close();
                }

                this.clientList.Clear();
            }
        }

        /// <summary>
        /// Asks the provider to refresh its data, passing null for both event arguments.
        /// </summary>
        private void update()
        {
            FSUIPCProvider.updateData(null, null);
        }

        /// <summary>
        /// Builds a data reply: the action name and ";", one base block chosen by action, then
        /// extra groups added by each action list below, then ";ok" and a hash. Fields carry no
        /// names, so their position is all that tells them apart and the order of these blocks must
        /// stay as it is. For example UPDCOCKPIT gets its cockpit block, then the NAV, HSI and
        /// engine groups in that order.
        /// </summary>
        private string renderData(string action)
        {
            // Fixes number text regardless of the machine's culture: with "." as decimal separator
            // and no group separator, 12345.678 formatted as "N2" gives "12345.68" instead of
            // "12,345.68".
            NumberFormatInfo numberFormat = new NumberFormatInfo();
            numberFormat.NumberDecimalSeparator = ".";
            numberFormat.NumberGroupSeparator = "";

            // An empty action becomes "null", which also routes it to the generic block further
            // down.
            if (action == "")
            {
                action = "null";
            }
            string resp = action+";";

            // Pending requested values replace the simulator readings, so a client sees the
            // heading or course it just set even if the simulator has not yet reported it.
            int ap_heading = fs.ap_heading;
            if(required_ap_heading>-1)
            {
                ap_heading = required_ap_heading;
            }

            int obs1 = (int)fs.vor1_obs;
            if(required_obs_1>-1)
            {
                obs1 = required_obs_1;
            }
            int obs2 = (int)fs.vor2_obs;
            if(required_obs_2>-1)
            {
                obs2 = required_obs_2;
            }

            // Pushback status: push active, left and right turn flags, parking brake, on ground
            // and moving (more than 1 in absolute ground speed), each as 1 or 0, then rounded push
            // distance and angle.
            if (action == "PUSH")
            {
                resp += (FSUIPCProvider.pushing ? "1" : "0") + ";";
                resp += (FSUIPCProvider.pushLeft ? "1" : "0") + ";";
                resp += (FSUIPCProvider.pushRight ? "1" : "0") + ";";
                resp += (fs.parkingBrake ? "1" : "0") + ";";
                resp += (fs.onGround ? "1" : "0") + ";";
                resp += (Math.Abs(fs.groundSpeed) > 1 ? "1" : "0") + ";";
                resp += Math.Round(FSUIPCProvider.getPushDistance()) + ";";
                resp += Math.Round(FSUIPCProvider.getPushAngle());
            }
            else if (action == "UPDRADIOHD")
            {
                resp += fs.com1 + ";" + fs.com1standby + ";" + fs.com2 + ";" + fs.com2standby ;
                resp += ";" + fs.transponder;
                resp += ";" + fs.vor1_id + ";" + fs.vor2_id + ";" + fs.adf1_id + ";" + fs.adf2_id;
            }
            else if (action == "UPDTEST")
            {
                resp += fs.aircraftName + ";" + Math.Round(fs.altitude) + ";" + Math.Round(fs.airSpeed);
            }
            else if (action == "UPDCOCKPIT")
            {
                resp += fs.altitude.ToString("N2", numberFormat) + ";" + fs.airSpeed.ToString("N2", numberFormat)
                    + ";" + fs.verticalSpeed.ToString("N2", numberFormat) + ";" + fs.pitch.ToString("N2", numberFormat)
                    + ";" + fs.bank.ToString("N2", numberFormat) + ";" + fs.heading.ToString("N2", numberFormat)
                    + ";" + fs.turnBallPos.ToString("N2", numberFormat) + ";" + fs.turnRate.ToString("N2", numberFormat)
                    + ";" + fs.altimeterSetting.ToString("N2", numberFormat) + ";" + fs.pressure.ToString("N2", numberFormat)
                    + ";" + fs.altimeterReading.ToString() + ";" + fs.altimeterUnits.ToString()
                    + ";" + ap_heading.ToString("N2", numberFormat)
                    ;
            }
            else
            {
                // Generic position block for every action not matched above, such as UPDATE,
                // UPDMAP and UPDNAV; the "####.#######" format keeps up to seven decimals with no
                // forced leading zero, so 0.5 is written as ".5".
                resp += fs.latitude.ToString("####.#######", numberFormat) + ";" + fs.longitude.ToString("####.#######", numberFormat) + ";"
                 + Math.Round(fs.altitude) + ";" + Math.Round(fs.airSpeed) + ";"
                 + Math.Round(fs.groundSpeed) + ";"
                 + Math.Round(fs.verticalSpeed)
                 + ";" + Math.Round(fs.pitch) + ";" + Math.Round(fs.bank) + ";" + Math.Round(fs.heading)
                 + ";" + fs.flapsPosition.ToString()
                 + ";" + fs.com1 + ";" + fs.com1standby
                 + ";" + Math.Round(fs.windSpeed) + ";" + Math.Round(fs.windDirection)
                 ;
            }

            // These two map extras format magnetic variation with the current culture rather than
            // numberFormat.
            if (action == "UPDMAP")
            {
                resp += ";" + fs.magVariation.ToString("N0");
            }

            if (action == "UPDMAPHD")
            {
                resp += ";" + fs.magVariation.ToString("N0") + ";" + Math.Round(fs.groundAltitude);
            }

            // NAV radio and DME group; it is also added to UPDRADIOHD and UPDCOCKPIT replies,
            // after their own base blocks.
            if (action == "UPDNAV" || action == "SET_NAV1" || action == "SET_NAV2" || action == "SET_ADF" || action == "NAVCONN" || action == "UPDHSI" || action == "SET_OBS" || action == "SET_AP_HDG" || action == "UPDRADIOHD" || action == "UPDCOCKPIT")
            {
                resp += ";" + fs.nav1 + ";" + fs.nav1standby + ";" + fs.nav2 + ";" + fs.nav2standby
                   + ";" + fs.adf1 + ";" + fs.adf2;

                // Each DME gives distance and speed to one decimal and time to go rounded to a
                // whole number.
                resp += ";" + fs.vor1dme_dist.ToString("####.#", numberFormat) + ";" + fs.vor1dme_speed.ToString("####.#", numberFormat) + ";" + Math.Round(fs.vor1dme_ttg);
                resp += ";" + fs.vor2dme_dist.ToString("####.#", numberFormat) + ";" + fs.vor2dme_speed.ToString("####.#", numberFormat) + ";" + Math.Round(fs.vor2dme_ttg);
            }

            // HSI group for both VORs, using the possibly overridden obs1, obs2 and ap_heading
            // values so pending settings are echoed.
            if (action == "UPDHSI" || action == "SET_OBS" || action == "SET_AP_HDG" || action == "UPDCOCKPIT")
            {
                resp += ";" + fs.adf1_relative_bearing + ";" + fs.adf2_relative_bearing + ";" + fs.vor1_relative_bearing + ";" + fs.vor1_localizer_needle + ";" + fs.vor1_glideslope_needle + ";" + (fs.vor1_glideslope_alive ? "1" : "0") + ";" + obs1 + ";" + (fs.vor1_to ? "1" : "0") + ";" + fs.vor1_radial;
                resp += ";" + fs.vor2_relative_bearing + ";" + fs.vor2_localizer_needle + ";" + fs.vor2_glideslope_needle + ";" + (fs.vor2_glideslope_alive ? "1" : "0") + ";" + obs2 + ";" + (fs.vor2_to ? "1" : "0") + ";" + fs.vor2_radial;
                resp += ";" + (fs.vor1_signal_strength > 0 ? "1" : "0") + ";" + (fs.vor2_signal_strength > 0 ? "1" : "0") + ";" + ap_heading;
                resp += ";" + fs.vor1_id + ";" + fs.vor2_id + ";" + fs.adf1_id + ";" + fs.adf2_id;
            }

            // COM2 active and standby, added for COM-related actions after the generic block that
            // already holds COM1.
            if (action == "UPDCOM" || action == "SET_COM1" || action == "SET_COM2" || action == "USRCONN")
            {
                resp += ";" + fs.com2 + ";" + fs.com2standby;
            }

            // Autopilot group of mode flags and values; it also repeats ap_heading, overridden
            // when a heading is pending.
            if (action == "APCONN" || action == "UPDAP" || action == "SET_AP_HDG2" || action == "SET_AP_MASTER" || action == "SET_AP_NAV_HOLD" || action == "SET_AP_VS_HOLD" || action == "SET_AP_VS" || action == "SET_AP_REV_HOLD" || action == "SET_AP_APP_HOLD" || action == "SET_AP_ALT" || action == "SET_AP_ALT_HOLD" || action == "SET_AP_HDG_HOLD" || action == "SET_AP_NAV_SWITCH" || action == "UPDRADIOHD")
            {
                resp += ";" + (fs.ap_available ? "1" : "0") + ";" + (fs.ap_master ? "1" : "0") + ";" + (fs.ap_alt_lock ? "1" : "0") + ";" + fs.ap_alt_value + ";" + (fs.ap_vs_lock ? "1" : "0") + ";" + fs.ap_vs_value + ";" + (fs.ap_heading_lock ? "1" : "0") + ";" + ap_heading;
                resp += ";" + (fs.ap_app_hold ? "1" : "0") + ";" + (fs.ap_gs_hold ? "1" : "0") + ";" + (fs.ap_rev_hold ? "1" : "0") + ";" + (fs.ap_nav_lock ? "1" : "0") + ";" + (fs.ap_nav_switch ? "1" : "0");
            }

            // Engine group: engineType 0 sends rounded RPM, any other type sends N1 instead, and
            // engine count and type follow so the client can tell which it got; unrounded figures
            // for both follow.
            if (action =="UPDCOCKPIT" || action == "RESET_DRIFT")
            {
                if (fs.engineType == 0)
                    resp += ";" + Math.Round(fs.engine1RPM) + ";" + fs.engine1ET.ToString("N2", numberFormat) + ";" + Math.Round(fs.engine2RPM) + ";" + fs.engine2ET.ToString("N2", numberFormat) + ";" + fs.engineCount.ToString() + ";" + fs.engineType.ToString();
                else
                    resp += ";" + Math.Round(fs.engine1N1) + ";" + fs.engine1ET.ToString("N2", numberFormat) + ";" + Math.Round(fs.engine2N1) + ";" + fs.engine2ET.ToString("N2", numberFormat) + ";" + fs.engineCount.ToString() + ";" + fs.engineType.ToString();

                resp += ";" + fs.engine1RPM.ToString("N2", numberFormat) + ";" + fs.engine1N1.ToString("N2", numberFormat) + ";" + fs.eng1_manifold_pressure.ToString("N2", numberFormat) + ";" + fs.eng1_torque_pct.ToString("N2", numberFormat) + ";" + fs.eng1_rotor_rpm_pct.ToString("N2", numberFormat) + ";" + fs.engine1CalculatedRPM.ToString("N2", numberFormat);
                resp += ";" + fs.eng1_prop_rpm_pct.ToString("N2", numberFormat);
                resp += ";" + fs.flight_director_mode + ";" + fs.flight_director_pitch.ToString("N2", numberFormat) + ";" + fs.flight_director_bank.ToString("N2", numberFormat);
            }

            // Assignment rather than append discards everything built so far, so the reply becomes
            // "GETVERSION;" plus the version, then ";ok" and the hash.
            if(action == "GETVERSION")
            {
                resp = "GETVERSION;" + currentVersion;
            }

            // Also replaces the whole reply, here with GPS cross-track error, next waypoint name,
            // distance and bearing, and required heading.
            if (action == "UPDGPS")
            {
                resp = "UPDGPS;"
                    + fs.gps_cross_track_error.ToString("N2", numberFormat) + ";"
                    + fs.gps_next_wpt_id + ";"
                    + fs.gps_next_wpt_distance.ToString("N2", numberFormat) + ";"
                    + fs.gps_next_wpt_mag_heading.ToString("N2", numberFormat) + ";"
                    + fs.gps_req_heading.ToString("N2", numberFormat);
            }

            // 8.33 kHz COM values padded to six digits by "D6", so 1180 is written as "001180",
            // followed by the channel spacing; for UPDRADIOHD this comes after the autopilot
            // group.
            if (action == "UPDCOM" || action == "SET_COM1" || action == "SET_COM2" || action == "USRCONN" || action=="UPDRADIOHD")
            {
                resp += ";" + fs.com1_833.ToString("D6") + ";" + fs.com1standby_833.ToString("D6") + ";" + fs.com2_833.ToString("D6") + ";" + fs.com2standby_833.ToString("D6") +
                    ";" + fs.comSpacing.ToString();
            }

            // Added before hashing so the hash also covers the "ok" marker.
            resp += ";" + "ok";

            // The hash is over the reply text plus the secret, and goes after one more ";" as the
            // last field.
            string hash = HashString(resp, true);

            return resp + ";" + hash;
        }

        /// <summary>
        /// Page shown when the request carries no parsable action, for example a browser opening
        /// the server address; it includes the caller's endpoint and the loaded aircraft name.
        /// </summary>
        private string renderGreeting(string fromClient)
        {
            return "" +
                "<html lang=\"en\">" +
                "<head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\"><title>RemoteFlight Server</title>" +
                "<style type=\"text/css\">" +
                "body {background: #202020; color:#cccccc;font-family:Arial, Helvetica, sans-serif;font-size: 2.0em}" +
                "h1 {color:white;font-size: 3.0em}" +
                ".green {color:#44ff12; font-weight: bold}" +
                "</style>" +
                "</head><body>" +
                "<h1>Hello from RemoteFlight Server!</h1>" +
                "If you see this message it means that:" +
                "<ul>" +
                    "<li>RemoteFlight Server is <span class=\"green\">running</span></li>" +
                    "<li>RemoteFlight Server did successfully connect to a flight simulator</li>" +
                    "<li>RemoteFlight Server is <span class=\"green\">accessible</span> from " + fromClient + "</li>" +
                    "<li>Loaded aircraft is " + fs.aircraftName + "</li>" +
                "</ul>" +
                "</body></html>";
            }

        /// <summary>
        /// Keypad page: each button links to "?SEND_KEY(n);", which HandleRequest parses, and the
        /// reply to SEND_KEY and ATC is this page again, so the keypad stays on screen; the page
        /// also reloads itself every 90 seconds.
        /// </summary>
        private string renderATCControls()
        {
            return "" +
                "<html lang=\"en\">" +
                "<head><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\">" +
                "<META HTTP-EQUIV=\"Refresh\" CONTENT=\"90\">" +
                "<title>RemoteFlight Server ATC</title>" +
                "<style type=text/css>" +
                "body {background: #202020; color: #cccccc; font-family:Arial, Helvetica, sans-serif;font-size: 2.0em; text-align: center}" +
                "a button {font-size: 3.0em; color: #000000; text-decoration: none}" +
                "a button.a {font-size: 5em}" +
                "h1 {color:white;font-size: 2.0em; font-weight: normal; padding: 0.4em}" +
                "table {margin-left: auto; margin-right: auto;}" +
                "td {padding: 1em}" +
                ".green {color:#44ff12; font-weight: bold}" +
                "</style>" +
                "</head><body>" +
                "<h1>RemoteFlight Server ATC</h1>" +
                "<a href=\"?SEND_KEY(11);\"><button>ATC menu</button></a>" +
                "<table>" +
                    "<tr>" +
                        "<td><a href=\"?SEND_KEY(1);\"><button class=\"a\">1</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(2);\"><button class=\"a\">2</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(3);\"><button class=\"a\">3</button></a></td>" +
                    "</tr>" +
                    "<tr>" +
                        "<td><a href=\"?SEND_KEY(4);\"><button class=\"a\">4</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(5);\"><button class=\"a\">5</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(6);\"><button class=\"a\">6</button></a></td>" +
                    "</tr>" +
                    "<tr>" +
                        "<td><a href=\"?SEND_KEY(7);\"><button class=\"a\">7</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(8);\"><button class=\"a\">8</button></a></td>" +
                        "<td><a href=\"?SEND_KEY(9);\"><button class=\"a\">9</button></a></td>" +
                    "</tr>" +
                    "<tr>" +
                        "<td></td>" +
                        "<td><a href=\"?SEND_KEY(0);\"><button class=\"a\">0</button></a></td>" +
                        "<td></td>" +
                    "</tr>" +
                "</table>" +
                "</body></html>";
        }

        /// <summary>
        /// Returns a 32-character lowercase hex MD5 of the ASCII bytes of the value, with the
        /// secret appended when asked; characters outside ASCII are encoded as "?" before hashing,
        /// so a client must hash the same way to match.
        /// </summary>
        private string HashString(string Value, bool useSecret = false)
        {
            MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
            string valueToHash = Value;
            if (useSecret)
            {
                valueToHash += this.secret;
            }

            Byte[] valueBytes = Encoding.ASCII.GetBytes(valueToHash);
            valueBytes = hasher.ComputeHash(valueBytes);

            string hashResult = "";
            for (int i = 0; i < valueBytes.Length; i++)
            {
                hashResult += valueBytes[i].ToString("x2").ToLower();
            }
            return (hashResult);
        }

        /// <summary>
        /// Runs on the listener thread. If the port cannot be bound, it stops the server through
        /// the host, logs the error, reports the port and returns without announcing; otherwise it
        /// announces the service and accepts clients until the listener is stopped.
        /// </summary>
        private void ListenForClients()
        {
            try
            {
                this.tcpListener.Start();
            }
            catch (SocketException exception)
            {
                this.stopServerSafe();

                Logger.Log(exception.ToString());

                host.showPortError(serverPort);
                return;
            }

            // The announcement is made only after the listener is running, and is kept for Stop
            // only when it started.
            Bonjour bonjourService = new Bonjour();

            if (bonjourService.Start(serverPort, currentVersion))
            {
                bonjour = bonjourService;

                Logger.Log("Announced on the network as \"" + bonjourService.Name + "\"");
            }

            // Socket, disposed-object and invalid-operation errors, which are what accepting
            // throws once Stop has closed the listener, end the loop; any other error is logged
            // and retried after a 100 ms pause so a repeating failure does not spin the CPU.
            while (true)
            {
                // blocks until a client has connected to the server
                try
                {
                    TcpClient client;
                    client = this.tcpListener.AcceptTcpClient();

                    //create a thread to handle communication with connected client
                    Thread clientThread = new Thread(new ParameterizedThreadStart(this.HandleClientComm));
                    clientThread.IsBackground = true;

                    // The client is listed before its thread starts, so Stop can close it even if
                    // the thread has not run yet; the thread removes it again when done.
                    lock (this.clientList)
                    {
                        this.clientList.Add(client);
                    }

                    clientThread.Start(client);
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    Logger.Log("ListenForClients: " + exception);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// True only when a third parameter exists and is "1" once trimmed:
        /// SET_COM1(118000,121500,1) gives true, and two parameters give false.
        /// </summary>
        private static bool ExactComParam(string[] requestParams) =>
            requestParams.Length > 2 && requestParams[2].Trim() == "1";

        private bool ValidateRequest(string action, string[] requestParams)
        {
            return true;
        }

        /// <summary>
        /// Serves exactly one request per connection. The 10 second receive timeout makes a silent
        /// client's read throw, which ends the thread quietly. The reply has only a status line and
        /// a few headers separated by "\n", with no length header, so the body ends when the
        /// connection closes.
        /// </summary>
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            try
            {
                tcpClient.ReceiveTimeout = 10000;
                NetworkStream clientStream = tcpClient.GetStream();

                string req = ReadRequest(clientStream);
                // Null means the client closed the connection before sending any bytes.
                if (req == null) return;

                byte[] bytesToSend;
                // Only one request at a time touches the simulator and the pending heading and OBS
                // fields, including the resends in CheckHSIValues.
                lock (FSUIPCProvider.Sync)
                {
                    bytesToSend = HandleRequest(req, tcpClient.Client.RemoteEndPoint.ToString());
                }

                string httpResponse = "HTTP/1.1 200 OK\n";
                httpResponse += "Server: RemoteFlight Server\n";
                // The "r" format writes the time in RFC 1123 form, as HTTP date headers expect.
                httpResponse += "Date: " + System.DateTime.UtcNow.ToString("r") + "\n";
                httpResponse += "\n";

                byte[] tosend = System.Text.Encoding.ASCII.GetBytes(httpResponse);
                clientStream.Write(tosend, 0, tosend.Length);
                clientStream.Write(bytesToSend, 0, bytesToSend.Length);
                clientStream.Flush();
            }
            catch (Exception exception)
            {
                // Network errors are expected when clients drop or time out, so only other errors
                // are logged.
                if (!(exception is System.IO.IOException
                   || exception is SocketException
                   || exception is ObjectDisposedException))
                {
                    Logger.Log("ClientComm: " + exception);
                }
            }
            finally
            {
                // Runs on success and on error alike, so every accepted client is closed and
                // dropped from the list.
                tcpClient.Close();
                lock (this.clientList)
                {
                    this.clientList.Remove(tcpClient);
                }
            }
        }

        /// <summary>
        /// Reads until a newline byte has arrived, the stream ends or 4096 bytes are buffered, so a
        /// request line split across packets, such as "GET /?UPD" then "ATE() HTTP/1.1\r\n", is
        /// joined; only the first line is used later, so the rest of the headers may stay unread.
        /// </summary>
        private static string ReadRequest(NetworkStream stream)
        {
            byte[] bytes = new byte[4096];
            int totalRead = 0;
            while (totalRead < bytes.Length)
            {
                int read = stream.Read(bytes, totalRead, bytes.Length - totalRead);
                if (read == 0) break;
                totalRead += read;
                if (Array.IndexOf<byte>(bytes, (byte)10, 0, totalRead) >= 0) break;
            }
            if (totalRead == 0) return null;
            return new UTF8Encoding().GetString(bytes, 0, totalRead);
        }

        /// <summary>
        /// Refreshes simulator data, keeps only the first line, then takes the action between "?"
        /// and the next "(" and the parameters up to ")", a space or the end. For "GET
        /// /?SET_COM1(118000,121500) HTTP/1.1" the action is SET_COM1 and the parameters
        /// "118000,121500". Without a "(" after "?", as in "GET /?UPDATE HTTP/1.1", the action
        /// stays empty and the greeting is returned.
        /// </summary>
        private byte[] HandleRequest(string msg, string remoteEndPoint)
        {
            update();
            fs.update();

            UTF8Encoding encoding = new UTF8Encoding();

            int firstLineBreak = msg.IndexOfAny(new[] { '\r', '\n' });
            if (firstLineBreak >= 0) msg = msg.Substring(0, firstLineBreak);

            int queryStart = msg.IndexOf("?");
            int paramStart = queryStart < 0 ? -1 : msg.IndexOf("(", queryStart);
            string action = "";
            string requestParams = "";

            // The "?" must not be the first character of the line, which a normal request line
            // starting with a method never has.
            if (queryStart > 0 && paramStart > queryStart)
            {
                action = msg.Substring(queryStart + 1, paramStart - queryStart - 1);
                int paramEnd = msg.IndexOf(")", paramStart);
                if (paramEnd < 0) paramEnd = msg.IndexOf(" ", paramStart);
                if (paramEnd < 0) paramEnd = msg.Length;
                requestParams = msg.Substring(paramStart + 1, paramEnd - paramStart - 1);
            }

            // Splitting an empty string gives one empty element, so index 0 always exists; a
            // missing later index throws, and that is caught below.
            string[] splittedParams = requestParams.Split(new[] { ',' });

            if (this.ValidateRequest(action, splittedParams))
            {
                // Any parse failure or missing parameter in a case is logged and skipped, and the
                // reply is still rendered for the action, so the client still gets current data.
                try
                {
                    string strHeading;
                    int i;

                    switch (action)
                    {
                        // Connection and test actions change nothing in the simulator; they only
                        // refresh data and, for the connect actions, show who connected.
                        case "USRCONN":
                        case "NAVCONN":
                        case "USRCON":
                        case "APCONN":
                            displayText("Client connected from " + remoteEndPoint);
                            update();
                            break;

                        case "TESTCON":
                        case "UPDTEST":
                        case "TESTCONN":
                            update();
                            break;

                        case "UPDATE":
                        case "UPDNAV":
                        case "UPDHSI":
                        case "UPDMAP":
                        case "UPDCOCKPIT":
                        case "UPDAP":
                            update();
                            break;

                        case "UPDMAPHD":
                            update();
                            break;

                        // The frequencies are applied only when both have exactly six characters;
                        // otherwise only a refresh happens, though the message is shown either
                        // way.
                        case "SET_COM1":
                            string com1active = splittedParams[0];
                            string com1standby = splittedParams[1];
                            if (com1active.Length == 6 && com1standby.Length == 6)
                            {
                                FSUIPCProvider.setCom(com1active, com1standby, 1, ExactComParam(splittedParams));
                            }
                            update();
                            displayText("COM1 change to " + com1active);
                            break;

                        case "SET_COM2":
                            string com2active = splittedParams[0];
                            string com2standby = splittedParams[1];
                            if (com2active.Length == 6 && com2standby.Length == 6)
                            {
                                FSUIPCProvider.setCom(com2active, com2standby, 2, ExactComParam(splittedParams));
                            }
                            update();
                            displayText("COM2 change to " + com2active);
                            break;

                        case "SET_NAV1":
                            string nav1active = splittedParams[0];
                            string nav1standby = splittedParams[1];
                            if (nav1active.Length == 6 && nav1standby.Length == 6)
                            {
                                FSUIPCProvider.setNav1(nav1active, nav1standby);
                            }
                            update();
                            displayText("NAV1 change to " + nav1active);
                            break;

                        case "SET_NAV2":
                            string nav2active = splittedParams[0];
                            string nav2standby = splittedParams[1];
                            if (nav2active.Length == 6 && nav2standby.Length == 6)
                            {
                                FSUIPCProvider.setNav2(nav2active, nav2standby);
                            }
                            update();
                            displayText("NAV2 change to " + nav2active);
                            break;

                        // The first parameter is the five-character frequency and the second
                        // selects the ADF; a non-numeric selector throws before the length check
                        // and is logged.
                        case "SET_ADF":
                            string newADF = splittedParams[0];
                            int adf = Convert.ToInt16(splittedParams[1]);
                            if (newADF.Length == 5)
                            {
                                FSUIPCProvider.setADF(adf, newADF);
                            }
                            update();
                            displayText("ADF change to " + newADF);
                            break;

                        // Accepts 1 to 360, so 0 is rejected here although SET_AP_HDG accepts it;
                        // any VOR number other than 1 sets OBS2. The requested course is stored
                        // before sending, so CheckHSIValues can resend it and replies echo it.
                        case "SET_OBS":
                            strHeading = splittedParams[0];
                            string strVOR = splittedParams[1];
                            int heading = Convert.ToInt16(strHeading);
                            int vor = Convert.ToInt16(strVOR);
                            if (heading <= 360 && heading > 0)
                            {
                                if (vor == 1)
                                {
                                    required_obs_1 = heading;
                                }
                                else
                                {
                                    required_obs_2 = heading;
                                }
                                FSUIPCProvider.setOBS(heading, vor);
                            }
                            update();

                            displayText("OBS" + vor.ToString() + " change to " + heading.ToString());
                            break;
                        // Both heading actions share this path and accept 0 to 360; the value is
                        // stored as pending before it is sent.
                        case "SET_AP_HDG":
                        case "SET_AP_HDG2":
                            strHeading = splittedParams[0]; // 0-360
                            heading = Convert.ToInt16(strHeading);
                            if (heading <= 360 && heading >= 0)
                            {
                                required_ap_heading = heading;
                                FSUIPCProvider.setAP_HDG(heading);
                            }
                            update();

                            displayText("AP HDG change to " + heading.ToString());
                            break;
                        // Convert.ToInt16 throws for non-numeric text or values outside the short
                        // range, and the catch below logs it.
                        case "SET_AP_MASTER":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.SetAPMasterSwitch(i);
                            update();
                            displayText("AP MASTER switch");
                            break;
                        case "SET_AP_NAV_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_NAV_HOLD(i);
                            update();
                            displayText("AP NAV HOLD switch");
                            break;
                        case "SET_AP_VS_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_VS_HOLD(i);
                            update();
                            displayText("AP VS HOLD switch");
                            break;
                        case "SET_AP_VS":
                            i = Convert.ToInt16(splittedParams[0]);
                            FSUIPCProvider.setAP_VS_VALUE(i);
                            update();
                            displayText("AP VS SET to " + i.ToString());
                            break;
                        case "SET_AP_APP_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            // The current glideslope flag of VOR1 is passed along with the switch
                            // value.
                            FSUIPCProvider.setAP_APP_HOLD(i, fs.vor1_glideslope_alive);
                            update();
                            displayText("AP APP HOLD switch");
                            break;
                        case "SET_AP_REV_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_REV_HOLD(i);
                            update();
                            displayText("AP REV HOLD switch");
                            break;
                        case "SET_AP_ALT":
                            string strAltitude = splittedParams[0];
                            // The parameter is multiplied by 19975.3728 and truncated, so 1
                            // becomes 19975 and 2 becomes 39950.
                            int altitude = (int)(Convert.ToInt32(strAltitude) * 19975.3728);
                            FSUIPCProvider.setAP_ALT(altitude);
                            update();
                            displayText("AP ALT SET to " + altitude.ToString());
                            break;
                        case "SET_AP_ALT_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_ALT_HOLD(i);

                            update();
                            displayText("AP ALT HOLD switch");
                            break;
                        case "SET_AP_HDG_HOLD":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_HDG_LOCK(i);
                            update();
                            displayText("AP HDG HOLD switch");
                            break;
                        case "SET_AP_NAV_SWITCH":
                            i = Convert.ToInt16(splittedParams[0]); // 1|0
                            FSUIPCProvider.setAP_NAV_SWITCH(i);
                            update();
                            displayText("AP NAV/GPS switch");
                            break;

                        // The key code is parsed as an integer, and the reply to this action is
                        // the ATC keypad page.
                        case "SEND_KEY":
                            string key = splittedParams[0];
                            FSUIPCProvider.sendKeyPress(Convert.ToInt32(key));
                            update();
                            displayText("Press " + key);
                            break;

                        // These actions only show status text here; their reply content is
                        // produced after the switch.
                        case "ATC":
                            displayText("ATC menu requested");
                            break;

                        case "GET_FPL_LIST":
                            displayText("FPL list requested");
                            break;

                        case "GET_FPL_DEMO_LIST":
                            displayText("FPL list requested");
                            break;

                        case "GET_FPL_DEMO":
                            displayText("FPL detail requested");
                            break;

                        case "GET_FPL":
                            displayText("FPL detail requested");
                            break;

                        // These setters receive the raw parameter text as sent by the client.
                        case "SET_PB":
                            FSUIPCProvider.setParkingBrake(splittedParams[0]);
                            displayText("Parking brake set to " + splittedParams[0]);
                            break;

                        case "SET_SQUAWK":
                            FSUIPCProvider.setTransponder(splittedParams[0]);
                            displayText("Setting squawk " + splittedParams[0]);
                            break;

                        case "SET_ALTIMETER":
                            FSUIPCProvider.setAltimeter(splittedParams[0]);
                            displayText("Setting altimeter " + splittedParams[0]);
                            break;

                        // Always sends 0, whatever parameters came with the request.
                        case "RESET_DRIFT":
                            i = 0;
                            FSUIPCProvider.setDrift(i);
                            displayText("Setting drift " + i.ToString());
                            break;

                        case "SET_FD_MODE":
                            FSUIPCProvider.SetFlightDirector(splittedParams[0]);
                            displayText("Setting FD mode " + splittedParams[0]);
                            break;

                        // Subcommands: START clears both turn flags and then sets one from an
                        // optional LEFT or RIGHT second parameter before starting; STRAIGHT, LEFT
                        // and RIGHT refresh and then set the turn flags; STOP ends the push; PBON
                        // and PBOFF set the parking brake. An unknown subcommand does nothing, and
                        // the reply still carries the pushback status.
                        case "PUSH":
                            {
                                if (splittedParams[0] == "START")
                                {
                                    FSUIPCProvider.pushLeft = false;
                                    FSUIPCProvider.pushRight = false;
                                    if (splittedParams.Length > 1)
                                    {
                                        if (splittedParams[1] == "LEFT") FSUIPCProvider.pushLeft = true;
                                        else if (splittedParams[1] == "RIGHT") FSUIPCProvider.pushRight = true;
                                    }
                                    FSUIPCProvider.startPushback();
                                }
                                else if (splittedParams[0] == "STRAIGHT")
                                {
                                    FSUIPCProvider.refreshPush();

                                    FSUIPCProvider.pushLeft = false;
                                    FSUIPCProvider.pushRight = false;
                                }
                                else if (splittedParams[0] == "LEFT")
                                {
                                    FSUIPCProvider.refreshPush();

                                    FSUIPCProvider.pushLeft = true;
                                    FSUIPCProvider.pushRight = false;
                                }
                                else if (splittedParams[0] == "RIGHT")
                                {
                                    FSUIPCProvider.refreshPush();

                                    FSUIPCProvider.pushLeft = false;
                                    FSUIPCProvider.pushRight = true;
                                }
                                else if (splittedParams[0] == "STOP")
                                {
                                    FSUIPCProvider.stopPushback();
                                }
                                else if (splittedParams[0] == "AUTO")
                                {
                                    // Needs three more parameters; fewer throw, and the catch logs
                                    // the request.
                                    this.displayText(splittedParams[1] + " / " + splittedParams[2] + " / " + splittedParams[3]);
                                }
                                else if (splittedParams[0] == "STATUS")
                                {
                                    FSUIPCProvider.refreshPush();
                                }
                                else if(splittedParams[0] == "PBON")
                                {
                                    FSUIPCProvider.setParkingBrake("ON");
                                }
                                else if(splittedParams[0] == "PBOFF")
                                {
                                    FSUIPCProvider.setParkingBrake("OFF");
                                }


                            }
                            break;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Log("Ignored bad request " + action + "(" + requestParams + "): " + exception.Message);
                }
                // Runs after every request with an action or none, even one whose case failed,
                // still inside the Sync lock held by the caller.
                this.CheckHSIValues();

                if (action.Length > 0)
                {
                    // HTML and flight plan actions get their own bodies; every other non-empty
                    // action gets the hashed data line.
                    if (action == "SEND_KEY" || action == "ATC")
                    {
                        return encoding.GetBytes(this.renderATCControls());
                    }

                    if (action == "GET_FPL_LIST")
                    {
                        return encoding.GetBytes(FPLFactory.renderFPLList(false));
                    }
                    if (action == "GET_FPL_DEMO_LIST")
                    {
                        return encoding.GetBytes(FPLFactory.renderDemoList());
                    }
                    if (action=="GET_FPL_DEMO")
                    {
                        return encoding.GetBytes(FPLFactory.renderDemoFPL());
                    }
                    if (action=="GET_FPL")
                    {
                        int result;
                        // A missing or non-numeric index becomes -1 before the plan is requested.
                        if (!int.TryParse(splittedParams[0], out result))
                        {
                            result = -1;
                        }
                        return encoding.GetBytes(FPLFactory.parseFPL(result));
                    }

                    return encoding.GetBytes(this.renderData(action));
                }
            }

            // Reached when no action was parsed.
            return encoding.GetBytes(this.renderGreeting(remoteEndPoint));
        }

        /// <summary>
        /// Truncates b and compares both angles modulo 360, adding 360 so negative differences
        /// still work: 10 and 370.9 give (10-370) = -360, which is 0 and so a match, while 5 and 7
        /// give -2, then 358, so no match.
        /// </summary>
        private static bool SameAngle(int a, double b) => (((a - (int)b) % 360) + 360) % 360 == 0;

        /// <summary>
        /// For each pending value in turn, checks whether the simulator already reports it and, if
        /// not, resends it and refreshes, up to MaxRetries times. A value is cleared to -1 once it
        /// matches, the retries are used up or the provider is disconnected, which also stops
        /// renderData from overriding the readings with it. A value that already matches costs no
        /// resend.
        /// </summary>
        private void CheckHSIValues()
        {
            int retry = 0;
            while (required_ap_heading >= 0)
            {
                if (SameAngle(required_ap_heading, fs.ap_heading) || retry >= RequestServer.MaxRetries || !FSUIPCProvider.connected)
                {
                    // Only the retry limit is logged; a match or a disconnect clears the value
                    // silently.
                    if (retry >= RequestServer.MaxRetries)
                    {
                        Logger.Log("AP HDG " + required_ap_heading.ToString() + " not taken by the sim");
                    }
                    required_ap_heading = -1;
                    break;
                }
                FSUIPCProvider.setAP_HDG(required_ap_heading);
                this.update();
                retry++;
            }
            retry = 0;
            while (required_obs_1 >= 0)
            {
                if (SameAngle(required_obs_1, fs.vor1_obs) || retry >= RequestServer.MaxRetries || !FSUIPCProvider.connected)
                {
                    if (retry >= RequestServer.MaxRetries)
                    {
                        Logger.Log("OBS1 " + required_obs_1.ToString() + " not taken by the sim");
                    }
                    required_obs_1 = -1;
                    break;
                }
                // Each resend is logged with the requested and the reported course.
                Logger.Log("RETRY SET OBS 1: " + required_obs_1.ToString() + ", sim has " + fs.vor1_obs.ToString());
                FSUIPCProvider.setOBS(required_obs_1, 1);
                this.update();
                retry++;
            }
            retry = 0;
            while (required_obs_2 >= 0)
            {
                if (SameAngle(required_obs_2, fs.vor2_obs) || retry >= RequestServer.MaxRetries || !FSUIPCProvider.connected)
                {
                    if (retry >= RequestServer.MaxRetries)
                    {
                        Logger.Log("OBS2 " + required_obs_2.ToString() + " not taken by the sim");
                    }
                    required_obs_2 = -1;
                    break;
                }
                Logger.Log("RETRY SET OBS 2: " + required_obs_2.ToString() + ", sim has " + fs.vor2_obs.ToString());
                FSUIPCProvider.setOBS(required_obs_2, 2);
                this.update();
                retry++;
            }
        }

    }
}
