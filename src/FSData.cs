/*
 * Holds one snapshot of the simulator as public fields that are overwritten in place on each read.
 * Most fields are copied straight from converted readings. update() computes the DME time-to-go
 * and the VOR relative bearings from the distance, speed, radial and heading fields. It must
 * therefore run after those fields are refreshed, or it works from the previous values.
 */
using System;

namespace RemoteFlightServer
{
    // The aircraft and simulator state: FSUIPCProvider.updateData fills the read fields, update() the derived ones.
    public class FSData
    {
        public string aircraftName;
        public double latitude, longitude, altitude, groundAltitude, airSpeed, groundSpeed, verticalSpeed;
        public double pitch, bank, heading, magVariation, windSpeed, windDirection, turnBallPos, turnRate;
        public double altimeterSetting, pressure;
        public int altimeterReading, altimeterUnits, flapsPosition;
        public bool parkingBrake, onGround;

        public string com1, com1standby, com2, com2standby, nav1, nav1standby, nav2, nav2standby, adf1, adf2, transponder;
        public int com1_833, com1standby_833, com2_833, com2standby_833, comSpacing;
        public string vor1_id, vor2_id, adf1_id, adf2_id;
        public double vor1dme_dist, vor1dme_speed, vor1dme_ttg, vor2dme_dist, vor2dme_speed, vor2dme_ttg;
        public int adf1_relative_bearing, adf2_relative_bearing;
        public int vor1_relative_bearing, vor1_localizer_needle, vor1_glideslope_needle, vor1_radial, vor1_signal_strength;
        public int vor2_relative_bearing, vor2_localizer_needle, vor2_glideslope_needle, vor2_radial, vor2_signal_strength;
        public bool vor1_glideslope_alive, vor1_to, vor2_glideslope_alive, vor2_to;
        public double vor1_obs, vor2_obs;

        public bool ap_available, ap_master, ap_alt_lock, ap_vs_lock, ap_heading_lock, ap_app_hold, ap_gs_hold, ap_rev_hold, ap_nav_lock, ap_nav_switch;
        public int ap_heading, ap_alt_value, ap_vs_value;

        public int engineType, engineCount;
        public double engine1RPM, engine2RPM, engine1N1, engine2N1, engine1ET, engine2ET, engine1CalculatedRPM;
        public double eng1_manifold_pressure, eng1_torque_pct, eng1_rotor_rpm_pct, eng1_prop_rpm_pct;
        public int flight_director_mode;
        public double flight_director_pitch, flight_director_bank;

        public string gps_next_wpt_id;
        public double gps_cross_track_error, gps_next_wpt_distance, gps_next_wpt_mag_heading, gps_req_heading;

        public void update()
        {
            // Example: 12.0 distance at 120 speed gives 12 / 120 × 60 = 6 minutes.
            vor1dme_ttg = timeToGo(vor1dme_dist, vor1dme_speed);
            vor2dme_ttg = timeToGo(vor2dme_dist, vor2dme_speed);
            vor1_relative_bearing = relativeBearing(vor1_radial);
            vor2_relative_bearing = relativeBearing(vor2_radial);
        }

        // minutes to the station at the current DME speed
        private static double timeToGo(double distance, double speed)
        {
            // A zero or negative speed gives 0 rather than dividing by zero or producing a
            // negative time.
            return speed > 0 ? distance / speed * 60 : 0;
        }

        // the station lies opposite the radial the aircraft is on
        private int relativeBearing(int radial)
        {
            // Radial 90 with heading 30 gives 240. Radial 10 with heading 350 gives -160, and the
            // +360 and second % turn that into 200, because C# % keeps the sign of the dividend.
            return ((int)Math.Round(radial + 180 - heading) % 360 + 360) % 360;
        }
    }
}
