/*
 * Turns .PLN flight plans into semicolon-separated replies that end in ";ok". Plans come from the
 * folder field, or only demo.PLN next to the executable in demo mode. Each file is parsed as XML
 * through its FlightPlan.FlightPlan element. A file that fails to parse is logged: the list shows
 * it by file name with empty airports, and a single-plan request answers FPL_ERROR;ok.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RemoteFlightServer
{
    // Reads the simulator's saved flight plans (.PLN) and renders them for the client.
    public static class FPLFactory
    {
        public static string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Flight Simulator X Files");
        private static readonly string demoFile = Path.Combine(AppContext.BaseDirectory, "demo.PLN");
        /// <summary>
        /// Matches one coordinate such as N47° 30' 36.00" as hemisphere, whole degrees, whole
        /// minutes and decimal seconds.
        /// </summary>
        private static readonly Regex position = new Regex("([NSEW])(\\d+)° (\\d+)' ([\\d.]+)\"");

        private static string[] planFiles(bool demo)
        {
            if (demo)
            {
                return new string[] { demoFile };
            }
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            // Files are sorted case-insensitively, so an index taken from renderFPLList picks the
            // same file in parseFPL while the folder is unchanged.
            return Directory.GetFiles(folder)
                .Where(file => file.EndsWith(".pln", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private static XElement loadPlan(string file)
        {
            // If the root has no FlightPlan.FlightPlan child this returns null, and the callers'
            // next Element call throws inside their try blocks.
            return XDocument.Load(file).Root.Element("FlightPlan.FlightPlan");
        }

        public static string renderFPLList(bool demo)
        {
            string[] files = planFiles(demo);
            StringBuilder resp = new StringBuilder("FPL_LIST;" + files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    XElement plan = loadPlan(files[i]);
                    // A missing element casts to a null string and shows up as an empty field. A
                    // list reply looks like FPL_LIST;2;0;title;dep;dest;1;title;dep;dest;ok.
                    resp.Append(";" + i + ";" + (string)plan.Element("Title") + ";" + (string)plan.Element("DepartureID") + ";" + (string)plan.Element("DestinationID"));
                }
                catch (Exception exception)
                {
                    Logger.Log("FPL " + files[i] + ": " + exception.Message);
                    resp.Append(";" + i + ";" + Path.GetFileNameWithoutExtension(files[i]) + ";;");
                }
            }
            return resp + ";ok";
        }

        public static string renderDemoList()
        {
            return renderFPLList(true);
        }

        public static string renderDemoFPL()
        {
            return renderFPL(demoFile);
        }

        public static string parseFPL(int n)
        {
            string[] files = planFiles(false);
            // Out-of-range indexes, including any index while the folder is absent or empty, get
            // the same error reply as an unreadable file.
            if (n < 0 || n >= files.Length)
            {
                return "FPL_ERROR;ok";
            }
            return renderFPL(files[n]);
        }

        private static string renderFPL(string file)
        {
            try
            {
                XElement plan = loadPlan(file);
                XElement[] waypoints = plan.Elements("ATCWaypoint").ToArray();
                // Header is title, departure, destination, cruising altitude and waypoint count,
                // followed by four fields per waypoint.
                StringBuilder resp = new StringBuilder("FPL;" + (string)plan.Element("Title") + ";" + (string)plan.Element("DepartureID") + ";" + (string)plan.Element("DestinationID") + ";" + (string)plan.Element("CruisingAlt") + ";" + waypoints.Length);
                foreach (XElement waypoint in waypoints)
                {
                    // Only the first two comma-separated parts, latitude and longitude, are used.
                    // A missing part or a missing WorldPosition throws and is caught below as
                    // FPL_ERROR.
                    string[] world = ((string)waypoint.Element("WorldPosition")).Split(',');
                    resp.Append(";" + (string)waypoint.Attribute("id") + ";" + (string)waypoint.Element("ATCWaypointType") + ";" + toDegrees(world[0]) + ";" + toDegrees(world[1]));
                }
                return resp + ";ok";
            }
            catch (Exception exception)
            {
                Logger.Log("FPL " + file + ": " + exception.Message);
                return "FPL_ERROR;ok";
            }
        }

        private static string toDegrees(string text)
        {
            Match match = position.Match(text);
            if (!match.Success)
            {
                throw new FormatException("Bad position " + text);
            }
            // For N47° 30' 36.00": 47 + 30/60 + 36/3600 = 47.51. Seconds are parsed with the
            // invariant culture, so the dot is the decimal separator on any locale.
            double degrees = int.Parse(match.Groups[2].Value) + int.Parse(match.Groups[3].Value) / 60.0 + double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) / 3600.0;
            if (match.Groups[1].Value == "S" || match.Groups[1].Value == "W")
            {
                degrees = -degrees;
            }
            // South and west come out negative. Up to six decimals are kept, and trailing zeros
            // are dropped, so 47.51 prints as "47.51".
            return degrees.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
