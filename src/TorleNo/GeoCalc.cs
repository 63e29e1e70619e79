/*
 * Spherical-earth helpers for locations given in degrees: projecting a point along a bearing,
 * great-circle distance in feet, rhumb-line and great-circle bearings, and signed angle
 * differences. The feet-based projection wraps the nautical-mile one by dividing by NmInFeet, then
 * shifts altitude. The distance helpers use latitude and longitude only, and absoluteDistanceFeet
 * adds altitude as a Pythagorean leg. All methods are static and share no state apart from the
 * public NmInFeet field, and GeoLocation carries position, attitude and speed.
 */
using System;

namespace TorleNo
{
    public class GeoCalc
    {
        /// <summary>
        /// Take a known location (Latitude, Longitude) and extend it backward or forward along the heading by some (d)istance, to give the
        /// new Latitude, Longitude properties.
        /// </summary>
        /// <param name="startPoint">Known point of origin</param>
        /// <param name="initialBearingDegrees">Initial bearing in degrees away from startpoint, 0 - 360</param>
        /// <param name="distanceNauticalMiles">Distance in nautical miles to go away from the point of origin</param>
        /// <returns></returns>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees, double distanceNauticalMiles)
        {
            // distanceNauticalMiles is divided by an earth radius of 3440
            // nm, and the feet overload passes feet / NmInFeet. Example: from (0, 0) with bearing
            // 90 and 60 nm, distRad is about 0.01744, which gives about 0.9994 degrees of
            // longitude east.
            double bearingRadians = DegreesToRadians(initialBearingDegrees);

            double distRad = distanceNauticalMiles / 3440.0; // Earth's radius in nm
            double sinDistRad = Math.Sin(distRad);
            double cosDistRad = Math.Cos(distRad);


            double startLatRad = DegreesToRadians(startPoint.Latitude);
            double startLonRad = DegreesToRadians(startPoint.Longitude);

            double cosLatStart = Math.Cos(startLatRad);
            double sinLatStart = Math.Sin(startLatRad);

            // Asin keeps the new latitude within -90 to 90 degrees.
            double endLatRads = Math.Asin((sinLatStart * cosDistRad) + (cosLatStart * sinDistRad * Math.Cos(bearingRadians)));

            // The longitude is not wrapped, so stepping east from 179.9 can return a value above
            // 180.
            double endLonRads = startLonRad
                + Math.Atan2(
                        Math.Sin(bearingRadians) * sinDistRad * cosLatStart,
                        cosDistRad - sinLatStart * Math.Sin(endLatRads));

            // Altitude, pitch, bank, heading and speed are copied from the start point unchanged.
            return new GeoLocation(RadiansToDegrees(endLatRads),RadiansToDegrees(endLonRads), startPoint.Altitude, startPoint.Pitch, startPoint.Bank, startPoint.Heading, startPoint.Speed);
        }

        /// <summary>
        /// Calculates the distance between two locations, <b>ignoring altitude</b>, in feet.
        /// </summary>
        /// <param name="loc1">Adds to Pythagorean</param>
        /// <param name="loc2">Subtracts to Pythagorean</param>
        /// <returns></returns>
        public static double distanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            return distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }

        /// <summary>
        /// Calculates the bearing of a location from a given location, in degrees 0-360
        /// </summary>
        /// <param name="loc1">Adds to Arctan</param>
        /// <param name="loc2">Subtracts to Arctan</param>
        /// <returns></returns>
        public static double degreeBearing(GeoLocation loc1, GeoLocation loc2)
        {
            return degreeBearing(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }

        /// <summary>
        /// Take a known location (Latitude, Longitude) and alter altitude and travel the provided distance along any Bearing.
        /// </summary>
        /// <param name="startPoint">Known position.</param>
        /// <param name="initialBearingDegrees">Target bearing</param>
        /// <param name="distanceFeet">Distance to travel</param>
        /// <param name="altitudeOffsetFeet">Alter Altitude relative to the absolute value in Feet.</param>
        /// <returns></returns>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees, double distanceFeet, double altitudeOffsetFeet)
        {
            // Converts feet to nautical miles first, so 6076.12 ft is 1 nm, then shifts the
            // result's altitude.
            GeoLocation coordinate = FindPointAtDistanceFrom(startPoint, initialBearingDegrees, distanceFeet / NmInFeet);
            coordinate.Altitude += altitudeOffsetFeet;
            return coordinate;
        }

        /// <summary>
        /// Calculates distancea between two locations, including altitude, in feet.
        /// </summary>
        /// <param name="loc1"></param>
        /// <param name="loc2"></param>
        /// <returns></returns>
        public static double absoluteDistanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            // This is the horizontal distance in feet, combined with the altitude difference as a
            // right triangle. For example, 3000 ft across and 4000 ft of altitude give 5000 ft,
            // assuming altitude is in feet.
            double distFeet = distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
            double distAlt = Math.Abs(loc1.Altitude - loc2.Altitude);

            return Math.Sqrt(distFeet * distFeet + distAlt * distAlt);
        }
        public static double NmInFeet = 6076.12;

        /// <summary>
        /// Calculate the distance between two latitude/longitude points.
        /// https://www.codeproject.com/Articles/5985/Simple-Geographic-Calculations
        /// </summary>
        /// <param name="lat1">Point one, Latitude</param>
        /// <param name="lon1">Point one, Longitude</param>
        /// <param name="lat2">Point two, Latitude</param>
        /// <param name="lon2">Point two, Longitude</param>
        /// <returns>Double, feet.</returns>
        public static double distanceFeet(double lat1, double lon1, double lat2, double lon2)
        {
            // Identical points return 0 at once.
            if (lat1 == lat2 && lon1 == lon2) { return 0; }
            double theta = lon1 - lon2;

            double dist = Math.Sin(DegreesToRadians(lat1)) * Math.Sin(DegreesToRadians(lat2)) +
                Math.Cos(DegreesToRadians(lat1)) *
                Math.Cos(DegreesToRadians(lat2)) *
                Math.Cos(DegreesToRadians(theta));
            // Clamping keeps Acos defined when rounding pushes the spherical cosine just past ±1,
            // which would otherwise give NaN.
            if (dist > 1) { dist = 1; }

            if (dist < -1) { dist = -1; }

            dist = Math.Acos(dist);
            dist = RadiansToDegrees(dist);
            // Central-angle degrees times 60 give nautical miles, times 1.1515 give statute miles
            // and times 5280 give feet. So one degree is 60 × 1.1515 × 5280 = 364,795 ft.
            dist = dist * 60 * 1.1515 * 5280; //miles * 5280 feet per mile

            return dist;
        }

        /// <summary>
        /// https://stackoverflow.com/a/42410248
        /// </summary>
        /// <param name="lat1"></param>
        /// <param name="lon1"></param>
        /// <param name="lat2"></param>
        /// <param name="lon2"></param>
        /// <returns></returns>
        public static double degreeBearing(double lat1, double lon1, double lat2, double lon2)
        {
            // Rhumb-line bearing: dPhi is the difference between the two latitudes stretched as on
            // a Mercator chart.
            double dLon = DegreesToRadians(lon2 - lon1);
            double dPhi = Math.Log(
                Math.Tan(DegreesToRadians(lat2) / 2 + Math.PI / 4) / Math.Tan(DegreesToRadians(lat1) / 2 + Math.PI / 4));

            // When the longitude gap exceeds 180 degrees, the shorter way round is taken. For
            // example, going from 170 to -170 gives dLon = -340 degrees, which becomes +20
            // degrees.
            if (Math.Abs(dLon) > Math.PI)
                dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);

            // Atan2 gives -π to π, and ToBearing maps that to 0-360 degrees.
            return ToBearing(Math.Atan2(dLon, dPhi));
        }

        /// <summary>
        /// True when bearing lies within the 180 degrees counter-clockwise of heading, both in
        /// 0-360; an equal bearing gives false. Examples: heading 90 with bearing 300 is true
        /// because 300 &gt; 270, and heading 270 with bearing 10 is false.
        /// </summary>
        public static bool isLeft(double heading, double bearing)
        {
            if (heading <= 180d)
            {
                if (bearing < heading) { return true; }
                else
                {
                    double left = heading - 180;
                    if (left < 0) { left += 360; if (bearing > left) { return true; } }
                }
            }
            else
            {
                if (bearing < heading && bearing > heading - 180) { return true; }
            }
            return false;
        }
        public static double DegreesToRadians(double degrees)
                => degrees * (Math.PI / 180.0);

        public static double RadiansToDegrees(double radians)
            => radians * (180d / Math.PI);

        /// <summary>
        /// Adding 360 before the modulo keeps negative angles positive, so -90 degrees in radians
        /// gives 270.
        /// </summary>
        public static double ToBearing(double radians)
            // convert radians to degrees (as bearing: 0...360)
            => (RadiansToDegrees(radians) + 360) % 360;

        /// <summary>
        /// https://stackoverflow.com/questions/3932502/calculate-angle-between-two-latitude-longitude-points
        /// </summary>
        /// <param name="lat1d"></param>
        /// <param name="lon1d"></param>
        /// <param name="lat2d"></param>
        /// <param name="lon2d"></param>
        /// <returns></returns>
        public static double bearing(double lat1d, double lon1d, double lat2d, double lon2d)
        {
            // Great-circle initial bearing, returned in radians from 0 to 2π, unlike
            // degreeBearing, which returns degrees along a rhumb line.
            double φ1 = deg2rad(lat1d);
            double φ2 = deg2rad(lat2d);

            double λ1 = deg2rad(lon1d);
            double λ2 = deg2rad(lon2d);

            double y = Math.Sin(λ2 - λ1) * Math.Cos(φ2);
            double x = Math.Cos(φ1) * Math.Sin(φ2) - Math.Sin(φ1) * Math.Cos(φ2) * Math.Cos(λ2 - λ1);
            double θ = Math.Atan2(y, x);

            // Adding 2π before the modulo turns Atan2's -π to π range into 0 to 2π.
            return (θ + 2 * Math.PI) % (2 * Math.PI);
        }

        public static double heading_delta(double desired, double current)
        {
            // Signed shortest turn from current to desired, in radians within (-π, π]. Both angles
            // should lie within one turn (0-2π) so the sum before % is not negative. Example:
            // desired 0.1 and current 6.2 give about +0.183.
            double a = (desired - current + 2 * Math.PI) % (2 * Math.PI);
            return (a > Math.PI ? a - 2 * Math.PI : a);
        }

        /// Convert an angle expressed in degrees to one expressed in radians
        public static double deg2rad(double deg)
        {
            return deg * (Math.PI / 180);
        }

        /// Convert an angle expressed in radians to one expressed in degrees
        public static double rad2deg(double rad)
        {
            return rad * (180 / Math.PI);
        }

        /// <summary>
        /// This simple function will tell you the shortest way (clockwise or counter clockwise) to get from camera heading to target, and also how far the camera needs to go in radians. http://answers.ros.org/question/69754/quaternion-transformations-in-python/?answer=108119#post-id-108119
        /// </summary>
        /// <param name="angleA"></param>
        /// <param name="angleB"></param>
        /// <returns></returns>
        public static double GetAngleBetweenRadians(double angleA, double angleB)
        {
            // Signed shortest turn from angleA to angleB in radians, with an exact half turn
            // returned as +π. Example: A=0.1 and B=6.2 give a=6.1, which is more than π, and since
            // B > A the result is 6.1 - 2π ≈ -0.183.
            double a = angleB - angleA;
            double r = Math.Abs(a);
            if (r <= Math.PI)
            {
                if (r == Math.PI) { return r; }
                else
                {
                    return a;
                }
            }
            else if (angleB > angleA)
            {
                return r - Math.PI * 2;
            }
            else
            {
                return Math.PI * 2 - r;
            }

        }
        public static double GetAngleBetweenDegrees(double angleA, double angleB)
        {
            // Degree form of GetAngleBetweenRadians. Example: A=350 and B=10 give a=-340 and
            // r=340; since B < A the result is 360 - 340 = 20. A difference of +180 or -180 both
            // return +180.
            double a = angleB - angleA;
            double r = Math.Abs(a);
            if (r <= 180d)
            {
                if (r == 180d) { return r; }
                else
                {
                    return a;
                }
            }
            else if (angleB > angleA)
            {
                return r - 360d;
            }
            else
            {
                return 360d - r;
            }

        }
    }

    /// <summary>
    /// Latitude and Longitude are in degrees, since GeoCalc converts them with DegreesToRadians.
    /// Properties a constructor does not take stay 0.
    /// </summary>
    public class GeoLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Heading { get; set; }
        public double Speed { get; set; }

        public GeoLocation(double lat, double lon) { this.Latitude = lat; this.Longitude = lon; }

        public GeoLocation(double lat, double lon, double alt) { this.Latitude = lat; this.Longitude = lon; this.Altitude = alt; }

        public GeoLocation(double lat, double lon, double alt, double heading)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Heading = heading;
        }

        public GeoLocation(double lat, double lon, double alt, double pitch, double bank, double heading)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Pitch = pitch;
            Bank = bank;
            Heading = heading;
        }

        public GeoLocation(double lat, double lon, double alt, double pitch, double bank, double heading, double speed)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Pitch = pitch;
            Bank = bank;
            Heading = heading;
            Speed = speed;
        }

        /// <summary>
        /// Copies all seven values into a new object, so the copy and the original change
        /// independently.
        /// </summary>
        public GeoLocation clone() => new GeoLocation(this.Latitude, this.Longitude, this.Altitude, this.Pitch, this.Bank, this.Heading, this.Speed);
    }

}
