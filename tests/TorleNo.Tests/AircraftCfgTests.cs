/*
 * Checks how AircraftCfg reads an aircraft.cfg file: each test writes a few lines to its own
 * temporary folder, builds an AircraftCfg from that file and asserts on the camera definitions,
 * the highest section number, the categories and the lines kept in body. The tests expect camera
 * sections in file order with their number kept as text. Trailing // and ; remarks and quotes
 * should be dropped from values, and origins and categories brought to one capitalised spelling.
 * Positions should be read with a dot decimal point under any culture, and numbers that were not
 * parsed should stay at zero.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TorleNo;
using Xunit;

namespace TorleNo.Tests
{
    public class AircraftCfgTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the test class for each test, so each test gets its own
        /// randomly named folder, and Dispose deletes it with everything in it afterwards.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public AircraftCfgTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        private AircraftCfg Read(params string[] lines)
        {
            // Every call writes to the same name, replacing the file, and AircraftCfg is built
            // from that path.
            string file = Path.Combine(folder, "aircraft.cfg");
            File.WriteAllLines(file, lines);
            return new AircraftCfg(file);
        }

        [Fact]
        public void CamerasBecomeComboItemsWithTheirOffsetsWhateverTheSystemCulture()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // In de-DE the comma is the decimal separator and the dot a group separator, so
            // reading "0.5" with the current culture would give 5; the expected offsets show the
            // parse ignores the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                AircraftCfg cfg = Read(
                    "[fltsim.0]",
                    "title=Test Plane",
                    "// a user comment",
                    "[CameraDefinition.001]",
                    "Title = \"Pilot View\" // shown in the list",
                    "InitialHotKey = 0 // was [F1]",
                    "Origin = virtual COCKPIT",
                    "InitialXyz = 0.5, 2, -1.25",
                    "InitialPbh = 10, 0, 270 ; looking left",
                    "Category = cockpit",
                    "[CameraDefinition.003]",
                    "Title=Tail",
                    "Origin=CENTER",
                    "InitialXyz=1.5, -2.75, 30",
                    "InitialPbh=-5, 2.5, 180",
                    "Category=COCKPIT");

                // The main window builds one combo item per camera this way.
                var items = cfg.cameraDefinitions.Select(cam =>
                {
                    CameraPos p = cam.GetXyzPbh();
                    return new CameraComboItem(cam.title, p.x, p.y, p.z, p.p, p.b, p.h);
                }).ToList();

                // Section numbers stay text with their leading zeros, and maxNum takes the
                // highest, 3, even though there is no 002.
                Assert.Equal(new[] { "001", "003" }, cfg.cameraDefinitions.Select(c => c.id));
                Assert.Equal(3, cfg.maxNum);
                Assert.Equal(new[] { "Virtual Cockpit", "Center" }, cfg.cameraDefinitions.Select(c => c.origin));
                Assert.Equal(new[] { "Pilot View", "Tail" }, items.Select(i => i.ToString()));
                Assert.Equal(new[] { 0.5, 2, -1.25, 10, 0, 270 },
                    new[] { items[0].offsetx, items[0].offsety, items[0].offsetz, items[0].offsetp, items[0].offsetb, items[0].offseth });
                Assert.Equal(new[] { 1.5, -2.75, 30, -5, 2.5, 180 },
                    new[] { items[1].offsetx, items[1].offsety, items[1].offsetz, items[1].offsetp, items[1].offsetb, items[1].offseth });
                // Lines outside camera sections, the // comment line included, are expected in
                // body; camera lines are not.
                Assert.Equal(new[] { "[fltsim.0]", "title=Test Plane", "// a user comment" }, cfg.body);
                // "cockpit" and "COCKPIT" count as one category, named Cockpit, holding both
                // cameras.
                Category cockpit = Assert.Single(cfg.categories);
                Assert.Equal("Cockpit", cockpit.catName);
                Assert.Equal(2, cockpit.cameraCount);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void MissingAndMalformedPositionsLeaveZeros()
        {
            AircraftCfg cfg = Read(
                "[CameraDefinition.2]",
                "Title=No angles",
                "InitialXyz=1, 2, 3",
                "[CameraDefinition.1]",
                "Title=Bad number",
                "InitialXyz=1.5, abc, 3",
                "InitialPbh=4, 5, 6",
                "[Views]",
                "eyepoint=0, 0, 0");

            CameraPos noAngles = cfg.cameraDefinitions[0].GetXyzPbh();
            CameraPos badNumber = cfg.cameraDefinitions[1].GetXyzPbh();

            // Sections are listed in file order, 2 before 1, while maxNum is still the largest
            // number.
            Assert.Equal(2, cfg.maxNum);
            Assert.Equal(new double[] { 1, 2, 3, 0, 0, 0 }, new[] { noAngles.x, noAngles.y, noAngles.z, noAngles.p, noAngles.b, noAngles.h });
            // The parse stops at the first bad number, so the angles after it are not read.
            Assert.Equal(new double[] { 1.5, 0, 0, 0, 0, 0 }, new[] { badNumber.x, badNumber.y, badNumber.z, badNumber.p, badNumber.b, badNumber.h });
            Assert.Null(cfg.cameraDefinitions[0].category);
            Assert.Empty(cfg.categories);
            // A non-camera section after the cameras ends up in body rather than in the last
            // camera.
            Assert.Equal(new[] { "[Views]", "eyepoint=0, 0, 0" }, cfg.body);
        }

        [Fact]
        public void SectionNumberThatIsNotAnIntegerThrows()
        {
            // A section number that is not numeric fails the whole read with FormatException
            // instead of being skipped.
            Assert.Throws<FormatException>(() => Read("[CameraDefinition.x]", "Title=Broken"));
        }
    }
}
