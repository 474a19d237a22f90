/*
 * Maps simulator values at fixed FSUIPC offsets onto the FSData passed to open, and writes client
 * settings back. Each Offset field registers with the FSUIPC client when the class initialises. A
 * single Process call reads all of them and sends any values assigned since the last call, which
 * is why every setter assigns its offsets and then calls process. updateData converts the raw
 * integer and fixed-point readings into degrees, feet, knots and display text. The pushback
 * methods keep a small state in the static pushing, pushLeft and pushRight flags.
 */
using System;
using System.Globalization;
using FSUIPC;

namespace RemoteFlightServer
{
    // Reads the simulator through FSUIPC offsets into FSData and writes the settings back.
    public static class FSUIPCProvider
    {
        public static readonly object Sync = new object();
        /// <summary>
        /// Set only by open and close. While it is false, process never calls the library, so
        /// assigned values wait unsent.
        /// </summary>
        public static bool connected = false;
        /// <summary>
        /// True from startPushback until stopPushback, or until refreshPush sees the finished
        /// state. While it is false, getPushDistance and getPushAngle return 0.
        /// </summary>
        public static bool pushing = false;
        /// <summary>
        /// sendPushCommand reads these on every refresh, so changing them during a pushback steers
        /// on the next refreshPush.
        /// </summary>
        public static bool pushLeft = false;
        public static bool pushRight = false;

        private static FSData fs;
        /// <summary>
        /// Captured from fs by startPushback as the reference point for distance and angle.
        /// </summary>
        private static double pushStartLatitude, pushStartLongitude, pushStartHeading;

        /// <summary>
        /// 2^32, the scale of the 64-bit fixed-point readings. A raw altitude of 1000 × 2^32 is
        /// 1000 metres.
        /// </summary>
        private const double Fixed32 = 65536.0 * 65536.0;
        private const double FeetPerMetre = 3.28084;
        private const double KnotsPerMetreSecond = 3600.0 / 1852.0;

        private static readonly Offset<string> aircraftName = new Offset<string>(0x3D00, 256);
        private static readonly Offset<long> latitude = new Offset<long>(0x0560);
        private static readonly Offset<long> longitude = new Offset<long>(0x0568);
        private static readonly Offset<long> altitude = new Offset<long>(0x0570);
        private static readonly Offset<int> pitch = new Offset<int>(0x0578);
        private static readonly Offset<int> bank = new Offset<int>(0x057C);
        private static readonly Offset<uint> heading = new Offset<uint>(0x0580);
        private static readonly Offset<int> groundAltitude = new Offset<int>(0x0020);
        private static readonly Offset<short> magVariation = new Offset<short>(0x02A0);
        private static readonly Offset<int> groundSpeed = new Offset<int>(0x02B4);
        private static readonly Offset<int> airSpeed = new Offset<int>(0x02BC);
        private static readonly Offset<int> verticalSpeed = new Offset<int>(0x02C8);
        private static readonly Offset<ushort> windSpeed = new Offset<ushort>(0x0E90);
        private static readonly Offset<ushort> windDirection = new Offset<ushort>(0x0E92);
        private static readonly Offset<short> onGround = new Offset<short>(0x0366);
        private static readonly Offset<sbyte> turnBall = new Offset<sbyte>(0x036E);
        private static readonly Offset<short> turnRate = new Offset<short>(0x037C);
        private static readonly Offset<int> flaps = new Offset<int>(0x0BDC);
        private static readonly Offset<short> parkingBrake = new Offset<short>(0x0BC8);
        private static readonly Offset<ushort> altimeter = new Offset<ushort>(0x0330);
        private static readonly Offset<ushort> pressure = new Offset<ushort>(0x0EC6);
        private static readonly Offset<int> altimeterReading = new Offset<int>(0x3324);
        private static readonly Offset<byte> altimeterUnits = new Offset<byte>(0x0C18);
        private static readonly Offset<short> drift = new Offset<short>(0x0C3E);

        private static readonly Offset<ushort> com1 = new Offset<ushort>(0x034E);
        private static readonly Offset<ushort> com2 = new Offset<ushort>(0x3118);
        private static readonly Offset<ushort> com1standby = new Offset<ushort>(0x311A);
        private static readonly Offset<ushort> com2standby = new Offset<ushort>(0x311C);
        private static readonly Offset<int> com1Hz = new Offset<int>(0x05C4);
        private static readonly Offset<int> com2Hz = new Offset<int>(0x05C8);
        private static readonly Offset<int> com1standbyHz = new Offset<int>(0x05CC);
        private static readonly Offset<int> com2standbyHz = new Offset<int>(0x05D0);
        private static readonly Offset<byte> comSpacing = new Offset<byte>(0x0B46);
        private static readonly Offset<ushort> nav1 = new Offset<ushort>(0x0350);
        private static readonly Offset<ushort> nav2 = new Offset<ushort>(0x0352);
        private static readonly Offset<ushort> nav1standby = new Offset<ushort>(0x311E);
        private static readonly Offset<ushort> nav2standby = new Offset<ushort>(0x3120);
        private static readonly Offset<ushort> adf1 = new Offset<ushort>(0x034C);
        private static readonly Offset<ushort> adf1Extended = new Offset<ushort>(0x0356);
        private static readonly Offset<ushort> adf2 = new Offset<ushort>(0x02D4);
        private static readonly Offset<ushort> adf2Extended = new Offset<ushort>(0x02D6);
        private static readonly Offset<ushort> transponder = new Offset<ushort>(0x0354);
        private static readonly Offset<string> vor1Id = new Offset<string>(0x3000, 6);
        private static readonly Offset<string> vor2Id = new Offset<string>(0x301F, 6);
        private static readonly Offset<string> adf1Id = new Offset<string>(0x3046, 6);
        private static readonly Offset<string> adf2Id = new Offset<string>(0x3052, 6);
        private static readonly Offset<short> adf1Bearing = new Offset<short>(0x0C6A);
        private static readonly Offset<short> adf2Bearing = new Offset<short>(0x02D8);

        private static readonly Offset<ushort> dme1Distance = new Offset<ushort>(0x0300);
        private static readonly Offset<ushort> dme1Speed = new Offset<ushort>(0x0302);
        private static readonly Offset<ushort> dme2Distance = new Offset<ushort>(0x0306);
        private static readonly Offset<ushort> dme2Speed = new Offset<ushort>(0x0308);
        private static readonly Offset<sbyte> nav1Localizer = new Offset<sbyte>(0x0C48);
        private static readonly Offset<sbyte> nav1Glideslope = new Offset<sbyte>(0x0C49);
        private static readonly Offset<byte> nav1ToFrom = new Offset<byte>(0x0C4B);
        private static readonly Offset<byte> nav1GlideslopeAlive = new Offset<byte>(0x0C4C);
        private static readonly Offset<short> nav1Obs = new Offset<short>(0x0C4E);
        private static readonly Offset<short> nav1Radial = new Offset<short>(0x0C50);
        private static readonly Offset<int> nav1Signal = new Offset<int>(0x0C52);
        private static readonly Offset<sbyte> nav2Localizer = new Offset<sbyte>(0x0C59);
        private static readonly Offset<byte> nav2ToFrom = new Offset<byte>(0x0C5B);
        private static readonly Offset<short> nav2Obs = new Offset<short>(0x0C5E);
        private static readonly Offset<short> nav2Radial = new Offset<short>(0x0C60);
        private static readonly Offset<int> nav2Signal = new Offset<int>(0x0C62);
        private static readonly Offset<sbyte> nav2Glideslope = new Offset<sbyte>(0x0C6E);
        private static readonly Offset<byte> nav2GlideslopeAlive = new Offset<byte>(0x0C6F);

        private static readonly Offset<int> apAvailable = new Offset<int>(0x0764);
        private static readonly Offset<int> apMaster = new Offset<int>(0x07BC);
        private static readonly Offset<int> apNavLock = new Offset<int>(0x07C4);
        private static readonly Offset<int> apHeadingLock = new Offset<int>(0x07C8);
        private static readonly Offset<ushort> apHeading = new Offset<ushort>(0x07CC);
        private static readonly Offset<int> apAltLock = new Offset<int>(0x07D0);
        private static readonly Offset<int> apAltitude = new Offset<int>(0x07D4);
        private static readonly Offset<int> apVsLock = new Offset<int>(0x07EC);
        private static readonly Offset<short> apVerticalSpeed = new Offset<short>(0x07F2);
        private static readonly Offset<int> apGlideslopeHold = new Offset<int>(0x07FC);
        private static readonly Offset<int> apApproachHold = new Offset<int>(0x0800);
        private static readonly Offset<int> apBackCourseHold = new Offset<int>(0x0804);
        private static readonly Offset<int> apNavGpsSwitch = new Offset<int>(0x132C);
        private static readonly Offset<int> flightDirector = new Offset<int>(0x2EE0);
        private static readonly Offset<double> flightDirectorPitch = new Offset<double>(0x2EE8);
        private static readonly Offset<double> flightDirectorBank = new Offset<double>(0x2EF0);

        private static readonly Offset<byte> engineType = new Offset<byte>(0x0609);
        private static readonly Offset<short> engineCount = new Offset<short>(0x0AEC);
        private static readonly Offset<double> engine1PropRPM = new Offset<double>(0x2400);
        private static readonly Offset<double> engine2PropRPM = new Offset<double>(0x2500);
        private static readonly Offset<double> engine1N1 = new Offset<double>(0x2010);
        private static readonly Offset<double> engine2N1 = new Offset<double>(0x2110);
        private static readonly Offset<short> engine1EGT = new Offset<short>(0x08BE);
        private static readonly Offset<short> engine2EGT = new Offset<short>(0x0956);
        private static readonly Offset<short> engine1Manifold = new Offset<short>(0x08C0);
        private static readonly Offset<short> engine1RPMPercent = new Offset<short>(0x0898);
        private static readonly Offset<short> engine1RPMScaler = new Offset<short>(0x08C8);
        private static readonly Offset<int> engine1Torque = new Offset<int>(0x08F4);
        private static readonly Offset<short> engine1RotorRPM = new Offset<short>(0x0908);

        private static readonly Offset<double> gpsNextDistance = new Offset<double>(0x6048);
        private static readonly Offset<double> gpsNextBearing = new Offset<double>(0x6050);
        private static readonly Offset<double> gpsCrossTrack = new Offset<double>(0x6058);
        private static readonly Offset<string> gpsNextId = new Offset<string>(0x6060, 6);
        private static readonly Offset<double> gpsRequiredHeading = new Offset<double>(0x6068);

        private static readonly Offset<int> pushbackCommand = new Offset<int>(0x31F0);
        private static readonly Offset<int> pushbackState = new Offset<int>(0x31F4);
        private static readonly Offset<int> keyMessage = new Offset<int>(0x3200);
        private static readonly Offset<int> keyCode = new Offset<int>(0x3204);

        public static bool open(FSData data)
        {
            // fs is stored before connecting and kept even if connecting fails.
            fs = data;
            try
            {
                FSUIPCConnection.Open();
                connected = true;
            }
            catch (Exception exception)
            {
                Logger.Log("FSUIPC: " + exception.Message);
                connected = false;
            }
            return connected;
        }

        public static void close()
        {
            // connected is cleared first, so process stops calling into the library before the
            // connection closes.
            connected = false;
            FSUIPCConnection.Close();
        }

        private static bool process()
        {
            // Every read and write passes through here. A failed Process is logged and returned as
            // false instead of thrown, and the setters discard the result.
            if (!connected) return false;
            try
            {
                FSUIPCConnection.Process();
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("FSUIPC: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes an event-handler signature so a timer or similar event can drive it. When not
        /// connected, or when Process fails, it returns without touching fs, so the previous
        /// snapshot stays. The DME time-to-go and VOR relative bearings are left to FSData.update.
        /// </summary>
        public static void updateData(object sender, EventArgs e)
        {
            if (fs == null || !process()) return;

            fs.aircraftName = aircraftName.Value;
            // A raw value of 10001750 × 2^32 gives 90 degrees, and negative raws give negative
            // latitudes.
            fs.latitude = latitude.Value * 90.0 / (10001750.0 * Fixed32);
            // Divided by 2^64 rather than 2^32, so a raw 2^62 gives 90 degrees.
            fs.longitude = longitude.Value * 360.0 / (Fixed32 * Fixed32);
            fs.altitude = altitude.Value / Fixed32 * FeetPerMetre;
            fs.groundAltitude = groundAltitude.Value / 256.0 * FeetPerMetre;
            // Sign inverted from the raw reading: a raw 2^30 gives -90 here.
            fs.pitch = -pitch.Value * 360.0 / Fixed32;
            fs.bank = -bank.Value * 360.0 / Fixed32;
            fs.magVariation = magVariation.Value * 360.0 / 65536.0;
            // The raw heading minus magVariation, wrapped by angle. A raw 5° with a variation of
            // 10 gives -5, then 355.
            fs.heading = angle(heading.Value * 360.0 / Fixed32 - fs.magVariation);
            fs.airSpeed = airSpeed.Value / 128.0;
            // Metres per second scaled by 65536, converted to knots. A raw 655360 is 10 m/s, about
            // 19.44 knots.
            fs.groundSpeed = groundSpeed.Value / 65536.0 * KnotsPerMetreSecond;
            // Metres per second scaled by 256, times 60 and feet per metre. A raw 256 gives about
            // 196.85 feet per minute.
            fs.verticalSpeed = verticalSpeed.Value / 256.0 * 60 * FeetPerMetre;
            fs.windSpeed = windSpeed.Value;
            fs.windDirection = windDirection.Value * 360.0 / 65536.0;
            fs.onGround = onGround.Value != 0;
            fs.turnBallPos = turnBall.Value;
            fs.turnRate = turnRate.Value * 3.0 / 512;
            // Integer division: 16383 gives 100, and 8192 gives 50.
            fs.flapsPosition = flaps.Value * 100 / 16383;
            fs.parkingBrake = parkingBrake.Value != 0;
            // Sixteenths: 16208 gives 1013.0, the inverse of setAltimeter.
            fs.altimeterSetting = altimeter.Value / 16.0;
            fs.pressure = pressure.Value / 16.0;
            fs.altimeterReading = altimeterReading.Value;
            fs.altimeterUnits = altimeterUnits.Value;

            fs.com1 = radioText(com1.Value);
            fs.com1standby = radioText(com1standby.Value);
            fs.com2 = radioText(com2.Value);
            fs.com2standby = radioText(com2standby.Value);
            // Hertz to whole kHz by integer division, so 118025000 becomes 118025. setCom with
            // exact multiplies back by 1000.
            fs.com1_833 = com1Hz.Value / 1000;
            fs.com1standby_833 = com1standbyHz.Value / 1000;
            fs.com2_833 = com2Hz.Value / 1000;
            fs.com2standby_833 = com2standbyHz.Value / 1000;
            fs.comSpacing = comSpacing.Value;
            fs.nav1 = radioText(nav1.Value);
            fs.nav1standby = radioText(nav1standby.Value);
            fs.nav2 = radioText(nav2.Value);
            fs.nav2standby = radioText(nav2standby.Value);
            fs.adf1 = adfText(adf1.Value, adf1Extended.Value);
            fs.adf2 = adfText(adf2.Value, adf2Extended.Value);
            // BCD digits printed as hex give the four-digit code, so 0x7000 becomes "7000".
            // setTransponder parses it back in base 16.
            fs.transponder = transponder.Value.ToString("X4");
            fs.vor1_id = vor1Id.Value;
            fs.vor2_id = vor2Id.Value;
            fs.adf1_id = adf1Id.Value;
            fs.adf2_id = adf2Id.Value;
            // 65536ths of a turn, wrapped before rounding. A raw -16384 gives -90, then 270.
            fs.adf1_relative_bearing = (int)Math.Round(angle(adf1Bearing.Value * 360.0 / 65536.0));
            fs.adf2_relative_bearing = (int)Math.Round(angle(adf2Bearing.Value * 360.0 / 65536.0));

            // Tenths: a raw 125 becomes 12.5.
            fs.vor1dme_dist = dme1Distance.Value / 10.0;
            fs.vor1dme_speed = dme1Speed.Value / 10.0;
            fs.vor2dme_dist = dme2Distance.Value / 10.0;
            fs.vor2dme_speed = dme2Speed.Value / 10.0;
            fs.vor1_localizer_needle = nav1Localizer.Value;
            fs.vor1_glideslope_needle = nav1Glideslope.Value;
            // Only a raw value of 1 reads as TO; any other value is false.
            fs.vor1_to = nav1ToFrom.Value == 1;
            fs.vor1_glideslope_alive = nav1GlideslopeAlive.Value != 0;
            fs.vor1_obs = nav1Obs.Value;
            // Kept in whole degrees. FSData.update combines it with heading into
            // vor1_relative_bearing.
            fs.vor1_radial = (int)Math.Round(angle(nav1Radial.Value * 360.0 / 65536.0));
            fs.vor1_signal_strength = nav1Signal.Value;
            fs.vor2_localizer_needle = nav2Localizer.Value;
            fs.vor2_glideslope_needle = nav2Glideslope.Value;
            fs.vor2_to = nav2ToFrom.Value == 1;
            fs.vor2_glideslope_alive = nav2GlideslopeAlive.Value != 0;
            fs.vor2_obs = nav2Obs.Value;
            fs.vor2_radial = (int)Math.Round(angle(nav2Radial.Value * 360.0 / 65536.0));
            fs.vor2_signal_strength = nav2Signal.Value;

            fs.ap_available = apAvailable.Value != 0;
            fs.ap_master = apMaster.Value != 0;
            fs.ap_nav_lock = apNavLock.Value != 0;
            fs.ap_heading_lock = apHeadingLock.Value != 0;
            // Rounded before % 360, so raw 65535 (about 359.995) becomes 0. setAP_HDG writes with
            // the inverse scale.
            fs.ap_heading = (int)Math.Round(apHeading.Value * 360.0 / 65536.0) % 360;
            fs.ap_alt_lock = apAltLock.Value != 0;
            // Metres scaled by 65536, converted to whole feet. setAP_ALT writes its argument to
            // this offset without converting back.
            fs.ap_alt_value = (int)Math.Round(apAltitude.Value / 65536.0 * FeetPerMetre);
            fs.ap_vs_lock = apVsLock.Value != 0;
            fs.ap_vs_value = apVerticalSpeed.Value;
            fs.ap_gs_hold = apGlideslopeHold.Value != 0;
            fs.ap_app_hold = apApproachHold.Value != 0;
            fs.ap_rev_hold = apBackCourseHold.Value != 0;
            fs.ap_nav_switch = apNavGpsSwitch.Value != 0;
            fs.flight_director_mode = flightDirector.Value;
            fs.flight_director_pitch = flightDirectorPitch.Value;
            fs.flight_director_bank = flightDirectorBank.Value;

            fs.engineType = engineType.Value;
            fs.engineCount = engineCount.Value;
            fs.engine1RPM = engine1PropRPM.Value;
            fs.engine2RPM = engine2PropRPM.Value;
            fs.engine1N1 = engine1N1.Value;
            fs.engine2N1 = engine2N1.Value;
            // 16384 maps to 860 here, and to 100 percent for torque, rotor and prop RPM below.
            fs.engine1ET = engine1EGT.Value * 860.0 / 16384;
            fs.engine2ET = engine2EGT.Value * 860.0 / 16384;
            fs.eng1_manifold_pressure = engine1Manifold.Value / 1024.0;
            fs.eng1_torque_pct = engine1Torque.Value * 100.0 / 16384;
            fs.eng1_rotor_rpm_pct = engine1RotorRPM.Value * 100.0 / 16384;
            fs.eng1_prop_rpm_pct = engine1RPMPercent.Value * 100.0 / 16384;
            // Percent times scaler over 65536: a percent of 16384 with a scaler of 10000 gives
            // 2500.
            fs.engine1CalculatedRPM = engine1RPMPercent.Value * engine1RPMScaler.Value / 65536.0;

            fs.gps_next_wpt_id = gpsNextId.Value;
            // Metres to nautical miles at 1852 metres each.
            fs.gps_next_wpt_distance = gpsNextDistance.Value / 1852;
            // Radians to degrees, wrapped into [0, 360).
            fs.gps_next_wpt_mag_heading = angle(gpsNextBearing.Value * 180 / Math.PI);
            fs.gps_cross_track_error = gpsCrossTrack.Value / 1852;
            fs.gps_req_heading = angle(gpsRequiredHeading.Value * 180 / Math.PI);
        }

        /// <summary>
        /// Wraps any angle into [0, 360): -90 becomes 270, and 725 becomes 5. The second % is
        /// needed because C# % keeps the sign of a negative dividend.
        /// </summary>
        private static double angle(double degrees)
        {
            return (degrees % 360 + 360) % 360;
        }

        // BCD 0x1850 reads "118.50", the text the SET_ actions take back
        private static string radioText(ushort bcd)
        {
            return "1" + bcd.ToString("X4").Insert(2, ".");
        }

        private static ushort radioBCD(string text)
        {
            // Inverse of radioText: "118.50" loses its dot, then its first character, and "1850"
            // is parsed as hex 0x1850. A non-hex character makes Convert throw before anything is
            // sent.
            return Convert.ToUInt16(text.Replace(".", "").Substring(1), 16);
        }

        // main BCD 0x0350 with extended 0x0105 (thousands, tenths) reads "1350.5"
        private static string adfText(ushort main, ushort extended)
        {
            string thousands = (extended >> 8) > 0 ? (extended >> 8).ToString("X") : "";
            return thousands + main.ToString("X3") + "." + (extended & 0xF).ToString("X");
        }

        public static void setCom(string active, string standby, int n, bool exact)
        {
            // exact takes whole kHz, so 118025 is written as 118025000 Hz. Otherwise the text is
            // BCD-encoded. Any n other than 1 selects COM2.
            if (exact)
            {
                (n == 1 ? com1Hz : com2Hz).Value = Convert.ToInt32(active) * 1000;
                (n == 1 ? com1standbyHz : com2standbyHz).Value = Convert.ToInt32(standby) * 1000;
            }
            else
            {
                (n == 1 ? com1 : com2).Value = radioBCD(active);
                (n == 1 ? com1standby : com2standby).Value = radioBCD(standby);
            }
            // One Process sends active and standby together.
            process();
        }

        public static void setNav1(string active, string standby)
        {
            nav1.Value = radioBCD(active);
            nav1standby.Value = radioBCD(standby);
            process();
        }

        public static void setNav2(string active, string standby)
        {
            nav2.Value = radioBCD(active);
            nav2standby.Value = radioBCD(standby);
            process();
        }

        public static void setADF(int adf, string freq)
        {
            // Reverse of adfText: "1350.5" gives whole 1350, main 0x0350 (350 read as hex) and
            // extended (1 << 8) | 5 = 0x0105. The fraction is rounded to tenths.
            double kHz = double.Parse(freq, CultureInfo.InvariantCulture);
            int whole = (int)kHz;
            (adf == 1 ? adf1 : adf2).Value = Convert.ToUInt16((whole % 1000).ToString(), 16);
            (adf == 1 ? adf1Extended : adf2Extended).Value = (ushort)((whole / 1000 << 8) | (int)Math.Round((kHz - whole) * 10));
            process();
        }

        public static void setOBS(int heading, int vor)
        {
            (vor == 1 ? nav1Obs : nav2Obs).Value = (short)(heading % 360);
            process();
        }

        public static void setAP_HDG(int heading)
        {
            // 90 becomes 90 × 65536 / 360 = 16384 in integer arithmetic, which updateData reads
            // back as 90.
            apHeading.Value = (ushort)(heading % 360 * 65536 / 360);
            process();
        }

        /// <summary>
        /// Shared by the single-offset setters below: assigns the raw int, then processes.
        /// </summary>
        private static void setSwitch(Offset<int> offset, int on)
        {
            offset.Value = on;
            process();
        }

        public static void SetAPMasterSwitch(int on) { setSwitch(apMaster, on); }
        public static void setAP_NAV_HOLD(int on) { setSwitch(apNavLock, on); }
        public static void setAP_VS_HOLD(int on) { setSwitch(apVsLock, on); }
        public static void setAP_REV_HOLD(int on) { setSwitch(apBackCourseHold, on); }
        public static void setAP_ALT_HOLD(int on) { setSwitch(apAltLock, on); }
        public static void setAP_HDG_LOCK(int on) { setSwitch(apHeadingLock, on); }
        public static void setAP_NAV_SWITCH(int on) { setSwitch(apNavGpsSwitch, on); }
        /// <summary>
        /// Not a switch: the value goes unconverted into the offset that updateData reads as metres
        /// × 65536.
        /// </summary>
        public static void setAP_ALT(int value) { setSwitch(apAltitude, value); }
        public static void SetFlightDirector(string mode) { setSwitch(flightDirector, Convert.ToInt32(mode)); }

        public static void setAP_VS_VALUE(int feetPerMinute)
        {
            // Feet per minute as given. The unchecked cast wraps values outside the short range.
            apVerticalSpeed.Value = (short)feetPerMinute;
            process();
        }

        public static void setAP_APP_HOLD(int on, bool glideslopeAlive)
        {
            // Glideslope hold follows the request only while the glideslope is alive and is
            // cleared otherwise. setSwitch then sets approach hold, and its single Process sends
            // both.
            apGlideslopeHold.Value = glideslopeAlive ? on : 0;
            setSwitch(apApproachHold, on);
        }

        public static void setParkingBrake(string state)
        {
            // Any state other than exactly "ON" releases the brake.
            parkingBrake.Value = (short)(state == "ON" ? 32767 : 0);
            process();
        }

        public static void setTransponder(string code)
        {
            // Parsed as hex so the typed digits land as BCD: "7000" becomes 0x7000.
            transponder.Value = Convert.ToUInt16(code, 16);
            process();
        }

        // the setting as typed: hPa (1013) or inHg (29.92)
        public static void setAltimeter(string text)
        {
            double hPa = double.Parse(text, CultureInfo.InvariantCulture);
            // Values below 100 are taken as inHg. 29.92 × 33.8639 ≈ 1013.2 hPa, which × 16 rounds
            // to 16211.
            if (hPa < 100) hPa *= 33.8639;
            altimeter.Value = (ushort)Math.Round(hPa * 16);
            process();
        }

        public static void setDrift(int degrees)
        {
            // 90 becomes 16384. 180 gives 32768, which the cast wraps to -32768, the same angle in
            // signed 65536ths.
            drift.Value = (short)(degrees * 65536 / 360);
            process();
        }

        // 0-9 the digit keys, 11 the ATC window key (Scroll Lock)
        public static void sendKeyPress(int key)
        {
            keyCode.Value = key == 11 ? 0x91 : 0x30 + key;
            // Code and message are both assigned before one Process sends them together.
            keyMessage.Value = 0x0100;
            process();
        }

        /// <summary>
        /// Reads fs, so open must have run first. The start point is recorded before the first
        /// command goes out.
        /// </summary>
        public static void startPushback()
        {
            pushStartLatitude = fs.latitude;
            pushStartLongitude = fs.longitude;
            pushStartHeading = fs.heading;
            pushing = true;
            sendPushCommand();
        }

        // 0 straight, 1 tail left, 2 tail right, 3 stop; the state reads 3 once the pushback is over
        private static void sendPushCommand()
        {
            // pushLeft wins when both flags are set, and neither set means straight back.
            pushbackCommand.Value = pushLeft ? 1 : pushRight ? 2 : 0;
            process();
        }

        public static void refreshPush()
        {
            if (!pushing) return;
            sendPushCommand();
            // The state comes from the Process just done in sendPushCommand, so the end is seen on
            // the same refresh.
            if (pushbackState.Value == 3) pushing = false;
        }

        public static void stopPushback()
        {
            // Stop command first; pushing is then cleared, so distance and angle read 0
            // afterwards.
            pushbackCommand.Value = 3;
            process();
            pushing = false;
        }

        // metres moved since the start; a minute of arc is a nautical mile
        public static double getPushDistance()
        {
            if (!pushing) return 0;
            double north = fs.latitude - pushStartLatitude;
            // The longitude difference is scaled by cos(latitude) to give east-west arc. 0.0001°
            // due north is 0.0001 × 60 × 1852 ≈ 11.1 metres.
            double east = (fs.longitude - pushStartLongitude) * Math.Cos(fs.latitude * Math.PI / 180);
            return Math.Sqrt(north * north + east * east) * 60 * 1852;
        }

        public static double getPushAngle()
        {
            if (!pushing) return 0;
            // Signed turn in [-180, 180). A start of 350 and now 10 gives 10 - 350 + 180 = -160,
            // wrapped to 200, minus 180 = 20.
            return angle(fs.heading - pushStartHeading + 180) - 180;
        }
    }
}
