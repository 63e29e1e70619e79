/*
 * Checks GeoCalc's angle and great-circle helpers against hand-worked values. It covers
 * degree-to-radian conversion of aircraft angles plus camera offsets, moving a point along a
 * bearing, flat and altitude-aware distances in feet, bearings across the antimeridian, signed
 * angle differences, heading deltas and the left-of-heading test.
 */
using System;
using TorleNo;
using Xunit;

namespace TorleNo.Tests
{
    public class GeoCalcTests
    {
        /// <summary>
        /// One degree of latitude is 60 nautical miles, at 1.1515 statute miles each and 5280 feet
        /// per mile.
        /// </summary>
        private const double FeetPerDegree = 60 * 1.1515 * 5280; // 364795.2

        [Fact]
        public void LampAnglesAreTheAircraftAnglesPlusCameraOffsetInRadians()
        {
            // The main window turns pitch, bank and heading plus the camera's offsets to radians.
            CameraComboItem camera = new CameraComboItem("Tail", 0, 0, 0, 10, -5, 270);
            // 80 + 10 = 90 degrees gives π/2, and 5 + (−5) gives 0. 90 + 270 = 360 gives 2π, so
            // the conversion does not wrap a full turn back to 0.
            Assert.Equal(Math.PI / 2, GeoCalc.DegreesToRadians(80 + camera.offsetp), 12);
            Assert.Equal(0, GeoCalc.DegreesToRadians(5 + camera.offsetb), 12);
            Assert.Equal(2 * Math.PI, GeoCalc.DegreesToRadians(90 + camera.offseth), 12);
        }

        [Fact]
        public void PointAtDistanceMovesAlongTheBearingAndShiftsAltitude()
        {
            GeoLocation start = new GeoLocation(0, 0, 1000, 1, 2, 3, 4);
            // Bearing 90 is due east, the distance is 60 nm given in feet, and 500 is added to the
            // altitude. Pitch, bank, heading and speed carry over unchanged.
            GeoLocation east = GeoCalc.FindPointAtDistanceFrom(start, 90, 60 * GeoCalc.NmInFeet, 500);

            // 60 nm on a 3440 nm earth is 60 / 3440 rad of longitude at the equator.
            Assert.Equal(0, east.Latitude, 9);
            // 60 / 3440 ≈ 0.017442 rad, about 0.99934 degrees.
            Assert.Equal(60 / 3440.0 * 180 / Math.PI, east.Longitude, 9);
            Assert.Equal(1500, east.Altitude);
            Assert.Equal(new double[] { 1, 2, 3, 4 }, new[] { east.Pitch, east.Bank, east.Heading, east.Speed });
        }

        [Fact]
        public void DistancesInFeet()
        {
            GeoLocation a = new GeoLocation(10, 20, 0);
            GeoLocation b = new GeoLocation(11, 20, 4000);

            Assert.Equal(0, GeoCalc.distanceFeet(a, a.clone()));
            // distanceFeet ignores the 4000 ft altitude difference. absoluteDistanceFeet takes it
            // as the other side of a right triangle, about 364817.13 ft, in either order.
            Assert.Equal(FeetPerDegree, GeoCalc.distanceFeet(a, b), 3);
            Assert.Equal(Math.Sqrt(FeetPerDegree * FeetPerDegree + 4000 * 4000), GeoCalc.absoluteDistanceFeet(b, a), 3);
        }

        [Fact]
        public void BearingsTakeTheShorterWayRound()
        {
            // From longitude 170 to −170 the short way is 20 degrees east across the antimeridian
            // rather than 340 west, so the bearing is 90, and the reverse is 270.
            Assert.Equal(90, GeoCalc.degreeBearing(0, 170, 0, -170), 9);
            Assert.Equal(270, GeoCalc.degreeBearing(0, -170, 0, 170), 9);
            Assert.Equal(0, GeoCalc.degreeBearing(new GeoLocation(0, 0), new GeoLocation(1, 0)), 9);
            // Due west comes back as 3π/2, not −π/2.
            Assert.Equal(3 * Math.PI / 2, GeoCalc.bearing(0, 0, 0, -1), 9);
        }

        [Theory]
        [InlineData(350, 10, 20)]
        [InlineData(10, 350, -20)]
        [InlineData(10, 30, 20)]
        [InlineData(180, 0, 180)]
        public void SignedAngleBetweenDegrees(double a, double b, double expected)
        {
            // The signed turn from a to b: 350 to 10 is +20, 10 to 350 is −20, and a half turn
            // gives +180. The radian version must agree.
            Assert.Equal(expected, GeoCalc.GetAngleBetweenDegrees(a, b));
            Assert.Equal(GeoCalc.DegreesToRadians(expected), GeoCalc.GetAngleBetweenRadians(GeoCalc.DegreesToRadians(a), GeoCalc.DegreesToRadians(b)), 12);
        }

        [Fact]
        public void HeadingDeltaWrapsToTheShortTurn()
        {
            // 0.1 − 6.2 = −6.1 is past −π, so 2π is added, giving about 0.183. 1.0 − 1.5 needs no
            // wrap.
            Assert.Equal(0.1 - 6.2 + 2 * Math.PI, GeoCalc.heading_delta(0.1, 6.2), 12);
            Assert.Equal(-0.5, GeoCalc.heading_delta(1.0, 1.5), 12);
        }

        [Theory]
        [InlineData(90, 45, true)]
        [InlineData(90, 300, true)]
        [InlineData(90, 180, false)]
        [InlineData(270, 200, true)]
        [InlineData(270, 10, false)]
        [InlineData(270, 270, false)]
        public void IsLeftOfHeading(double heading, double bearing, bool expected)
        {
            // From heading 90, bearing 300 is 150 degrees anticlockwise, so it is left. From 270,
            // bearing 10 is 100 degrees clockwise, so it is right. An equal bearing is not left.
            Assert.Equal(expected, GeoCalc.isLeft(heading, bearing));
        }
    }
}
