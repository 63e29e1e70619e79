/*
 * Reads a simulator .cfg line by line. Each [CameraDefinition.N] section becomes a
 * CameraDefinition, and every line outside those sections is kept in body in read order. After
 * reading, each camera that names a category is counted into a Category, one per distinct name.
 * CameraDefinition takes title, origin, position and category from key=value lines. CameraPos and
 * Eyepoint parse comma-separated x, y, z and pitch, bank, heading strings with en-US number rules
 * and print them back to fixed decimals, while CameraComboItem carries a titled set of offsets for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorleNo;
using SelraNex;
using System.Globalization;
using System.IO;

namespace TorleNo
{
    /// <summary>
    /// Class representing a standard aircraft.cfg
    /// </summary>
    public class AircraftCfg : ConfigFile
    {
        /// <summary>
        /// Highest section number seen. For example, sections 1, 3 and 2 leave it at 3.
        /// </summary>
        public int maxNum;

        /// <summary>
        /// Parses the whole file during construction, so the lists are filled as soon as the object
        /// exists.
        /// </summary>
        public AircraftCfg(string cfgName) : base(cfgName)
        {
            ReadCfg();
        }

        private void ReadCfg()
        {
            categories = new List<Category>();
            cameraDefinitions = new List<CameraDefinition>();

            body = new List<string>();
            maxNum = 0;
            // Encoding.Default is used unless the file starts with a byte-order mark, because
            // detection is turned on.
            System.IO.StreamReader file = new System.IO.StreamReader(this.fileName, Encoding.Default, true);
            try
            {
                string line = file.ReadLine();

                while (line != null)
                {
                    // Whole-line comments outside a camera section go straight into body so they
                    // survive when the file is written again.
                    if (line.Trim().StartsWith("//") || line.Trim().StartsWith(";"))
                    {
                        body.Add(line);
                        line = file.ReadLine();
                        continue;
                    }
                    // done stays true unless the inner loop stops at the next section header. When it
                    // is false, line already holds that header and must be examined again without
                    // reading another line.
                    bool done = true;
                    CameraDefinition cd = null;
                    if (line.ToLower().Contains("cameradefinition"))
                    {
                        // Example: "[CameraDefinition.003]" loses its brackets, is split on '.' and
                        // gives id "003", which parses to 3 for maxNum. A header whose part after the
                        // dot is not an integer makes Int32.Parse throw; the finally block still
                        // closes the file.
                        cd = new CameraDefinition(line.Replace("[", "").Replace("]", "").Split('.')[1]);
                        int num = Int32.Parse(cd.id);
                        if (num > maxNum) { maxNum = num; }
                        cd.AddValue(line);
                        while ((line = file.ReadLine()) != null)
                        {
                            // A line starting with '[' is taken as the next section's header. The
                            // finished camera is stored, and the header stays in line for the outer
                            // loop.
                            if (line.Trim().StartsWith("["))
                            {
                                cameraDefinitions.Add(cd);
                                done = false;
                                break;
                            }
                            // Trailing // and ; comments are cut off before the key is parsed. Lines
                            // inside a camera section are never added to body.
                            if (line.Contains("//"))
                            {
                                line = line.Substring(0, line.IndexOf("//"));
                            }
                            if (line.Contains(";"))
                            {
                                line = line.Substring(0, line.IndexOf(";"));
                            }
                            cd.AddValue(line);
                        }
                    }
                    // At end of file inside a section there is no following header to store the last
                    // camera, so it is added here.
                    if (line == null && cd != null)
                    {
                        cameraDefinitions.Add(cd);
                    }
                    if (line != null)
                    {
                        // A line outside any camera section, including other section headers and their
                        // keys, is kept in body and the next line is read.
                        if (done)
                        {
                            body.Add(line);
                            line = file.ReadLine();
                            cd = null;
                        }
                    }
                }
            }
            finally
            {
                file.Close();
            }

            //Now create Category objects
            foreach(CameraDefinition cd in cameraDefinitions)
            {
                // A camera whose category is null is left out of every Category, and the id-only
                // constructor leaves category null until a Category= line is read. Names were
                // already normalised by CapLet, so "cockpit" and "COCKPIT" share one Category.
                if (cd.category != null)
                {
                    Category cat = GetCategory(cd.category);
                    if (cat == null)
                    {
                        cat = new Category(cd.category);
                        this.categories.Add(cat);
                    }
                    // Counts cameras, not sections. For example, three cameras with
                    // Category=Cockpit give one Category with cameraCount 3.
                    cat.cameraCount++;
                }
            }
        }
    }

    //Categories are now based on cameras, and are not written in the aircraft.cfg.
    public class Category
    {
        public string catName;
        //XML
        public bool cycleHidden; // Whether or not this category should be cycled using F2/F3.
        public int cameraCount; //How many cameras belong to this category.
        public int initialIndex; //What camera index should this category start with first?
        public bool global; //Is this a global category?

        /// <summary>
        /// A new category starts hidden from cycling, with no cameras, initial index 0 and not
        /// global. ReadCfg then raises cameraCount.
        /// </summary>
        public Category(string catName)
        {
            this.catName = catName;
            this.cycleHidden = true;
            this.cameraCount = 0;
            this.initialIndex = 0;
            this.global = false;
        }
    }
    /// <summary>
    /// Class representing a .cfg file. The list of categories for this AircraftCfg.
    /// </summary>
    public class ConfigFile
    {
        public string fileName; //Not a full path. Represents the local name of this file (e.g: aircraft.cfg), not (e.g: D:\files\aircraft.cfg)

        public List<Category> categories; //List of categories available in this file.
        public List<CameraDefinition> cameraDefinitions; // List of cameras available in this file.

        public List<string> body; //For remembering the order in which things were read in, in the cfg. This allows us to save the file without
        //repositioning anything between [Hotkey] definitions and user comments.

        public ConfigFile(string filename) { this.fileName = filename; }

        /// <summary>
        /// Linear search with an exact, case-sensitive comparison. It returns the first match, or
        /// null when nothing matches, including when the list is empty. categories must already be
        /// set, as ReadCfg does before it calls this.
        /// </summary>
        public Category GetCategory(string name)
        {
            Category c = null;
            foreach (Category category in categories)
            {
                if (category.catName.Equals(name)) { c = category; break; }
            }
            return c;
        }
    }

    /// <summary>
    /// Pairs a display title with linear offsets x, y, z and angle offsets p, b, h. ToString
    /// returns the title, so a list or combo box shows that text.
    /// </summary>
    public class CameraComboItem
    {
        public string title;
        public double offsetx;
        public double offsety;
        public double offsetz;
        public double offsetp;
        public double offsetb;
        public double offseth;
        /// <summary>
        /// The constructor does not set it, so it stays false unless assigned afterwards.
        /// </summary>
        public bool originCenter;

        public CameraComboItem(string title, double offsetx, double offsety, double offsetz, double offsetp, double offsetb, double offseth)
        {
            this.title = title;
            this.offsetx = offsetx;
            this.offsety = offsety;
            this.offsetz = offsetz;
            this.offsetp = offsetp;
            this.offsetb = offsetb;
            this.offseth = offseth;
        }

        public override string ToString() => title;
    }
    /// <summary>
    /// Class representing a camera definition in P3D.
    /// 
    /// title=
    /// GUID=
    /// Origin=
    /// InitialXyz=
    /// InitialPbh=
    /// InitialHotKey=
    /// //InitialAC=
    /// //AllowUsingGUIButtons=
    /// //PushToTalkHotKey=
    /// //ShowCameraInfoHotKey=
    /// //PBHRatePerSecondAcceleratorKey=
    /// //PBHRatePerSecondKeyAcceleratorKey=
    /// //PBHRatePerSecondDegreesAcceleratorKey=
    /// //PBHRatePerSecondDegreesKeyAcceleratorKey0-3=
    /// //PBHRatePerSecondDegreesKeyAcceleratorKey0-3Modifier=
    /// //InitialZoomLevel=
    /// //Category=
    /// //AllowUsingScrollWheelforZooming=
    /// //ScrollwheelForwardAcceleratorKey=
    /// //ScrollwheelForwardAcceleratorKeyModifier=
    /// //ScrollwheelForwardZoomChangeDegrees=
    /// //ScrollwheelBackwardAcceleratorKey=
    /// //ScrollwheelBackwardAcceleratorKeyModifier=
    /// //ScrollwheelBackwardZoomChangeDegrees=
    /// //ScrollwheelRelativeToCurrentSettings=
    /// //InitialCameraModeSettings=
    /// //ResetZoomWithNeutralKey=
    /// //HotZonesEnabled=
    /// //CrosshairsEnabled=
    /// //HotZoneAcceleratorKeys0 = 0, 0
    /// //HotZonePBHOffsetDegrees0 = 0, 0, 0
    /// //HotZoneMousePointerOffsetXY0 = 0, 0
    /// //HotZoneAcceleratorKeys1 = 0, 0
    /// //HotZonePBHOffsetDegrees1 = 0, 0, 0
    /// //HotZoneMousePointerOffsetXY1 = 0, 0
    /// //HotZoneAcceleratorKeys2 = 0, 0
    /// //HotZonePBHOffsetDegrees2 = 0, 0, 0
    /// //HotZoneMousePointerOffsetXY2 = 0, 0
    /// //HotZoneAcceleratorKeys3 = 0, 0
    /// //HotZonePBHOffsetDegrees3 = 0, 0, 0
    /// //HotZoneMousePointerOffsetXY3 = 0, 0
    /// //HotZoneAcceleratorKeys4 = 0, 0
    /// //HotZonePBHOffsetDegrees4 = 0, 0, 0
    /// //HotZoneMousePointerOffsetXY4 = 0, 0
    /// //ACInsideLookPitchOffset=
    /// //ACInsideLookHeadingLimit=
    /// //ACInsideLookHeadingAcceleratorKey=
    /// //ACInsideLookHeadingAcceleratorKeyModifier=
    /// //ACInsideLookHeadingOffsetDegrees=
    /// //ACInsideLookPitchAcceleratorKeyDelta=
    /// //ACInsideLookHeadingAcceleratorKeyDelta=
    /// </summary>
    public class CameraDefinition
    {

        public string title { get; set; }

        private CultureInfo culture;
        private NumberFormatInfo numberFormat;
        //XML
        public string id; // XML ID (number)
        public string origin { get; set; }
        public string initialXyz { get; set; }
        public string initialPbh { get; set; }

        public string category { get; set; }

        /// <summary>
        /// ReadCfg uses this form with the section number. title, origin and category stay null
        /// until matching lines arrive.
        /// </summary>
        public CameraDefinition(string id)
        {
            this.id = id;
            culture = new CultureInfo("en-US");
            // Gets the NumberFormatInfo associated with the culture.
            numberFormat = culture.NumberFormat;
        }

        /// <summary>
        /// Unlike the id form, starts with an empty title and origin and the category Cockpit, and
        /// it leaves id null.
        /// </summary>
        public CameraDefinition()
        {
            culture = new CultureInfo("en-US");
            numberFormat = culture.NumberFormat;
            this.title = "";
            this.origin = "";
            this.category = "Cockpit";
        }


        /// <summary>
        /// Matches keys by a case-insensitive prefix of the trimmed line and takes the text after
        /// the first '=' and before any second '='. Lines with any other key are ignored.
        /// </summary>
        public void AddValue(string line)
        {
            if (line.Trim().StartsWith("//") || line.Trim().StartsWith(";")) { return; }
            if (line.Contains("//")) { line = line.Substring(0, line.IndexOf("//")); }
            string test = line.ToLower().Trim();
            if (test.StartsWith("Title".ToLower()))
            {
                // Example: Title = "Pilot View" becomes Pilot View. Every leading and trailing
                // quote is removed, not just one pair.
                this.title = line.Split('=')[1].Trim();
                while (this.title.StartsWith("\""))
                {
                    this.title = this.title.Substring(1);
                }
                while (this.title.EndsWith("\""))
                {
                    this.title = this.title.Substring(0, this.title.Length - 1);
                }
            }
            else if (test.StartsWith("Origin".ToLower()))
            {
                // Normalised by CapLet, for example "virtual COCKPIT" becomes "Virtual Cockpit".
                this.origin = CapLet(line.Split('=')[1].Trim());
            }
            else if (test.StartsWith("InitialXyz".ToLower()))
            {
                this.initialXyz = line.Split('=')[1].Trim();
            }
            else if (test.StartsWith("InitialPbh".ToLower()))
            {
                this.initialPbh = line.Split('=')[1].Trim();
            }
            else if (test.StartsWith("Category".ToLower()))
            {
                this.category = CapLet(line.Split('=')[1].Trim());
            }
        }

        /// <summary>
        /// Capitalises the first letter of each space-separated word and lowercases the rest, so
        /// "CENTER" becomes "Center". An empty source gives an empty string. If any step throws,
        /// the catch returns an empty string instead.
        /// </summary>
        private string CapLet(string source)
        {
            try
            {
                string result = "";
                if (source.Length > 0)
                {
                    foreach (string word in source.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        result += word.Substring(0, 1).ToUpper();
                        result += word.Substring(1).ToLower() + " ";
                    }
                }
                // The check runs after capitalisation, so true or TRUE becomes "Yes" and false in
                // any case becomes "No".
                if (result.Trim().Equals("True")) { result = "Yes"; }
                if (result.Trim().Equals("False")) { result = "No"; }

                return result.Trim();
            }
            catch { }
            return "";
        }

        //Returns a new CameraPos that represents the initialXyz and initial Pbh.
        public CameraPos GetXyzPbh() => new CameraPos(this.initialXyz, this.initialPbh);

        private bool isNotEmpty(string str)
        {
            if (str == null || str.Length == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Keeps the digits and inserts a '.' for a non-digit that sits between digits. For
        /// example, "1.25 ft" gives 1.25, and a minus sign is dropped, so "-3" gives 3.
        /// </summary>
        private double ParseNumerics(String anyString)
        {
            string result = "";
            for (int i = 0; i < anyString.Length; i++)
            {
                if (isNumeric(anyString[i]))
                {
                    result += anyString[i];
                }
                else if (i + 1 < anyString.Length && result.Length > 0 && isNumeric(anyString[i + 1])) { result += "."; }
            }
            return double.Parse(result);
        }

        /**
        * Determines if a character is a digit.
        * On source: http://stackoverflow.com/questions/4211940/how-can-i-strip-all-non-numeric-characters-from-a-string-in-java
        * @param ch character to be checked.
        * @return true, if ch is numeric, otherwise false.
        */
        private bool isNumeric(char checkChr)
        {
            // Only ASCII 0-9 count; signs, decimal points and other digit scripts do not.
            if ((checkChr >= '0' && checkChr <= '9')) { return true; }
            return false;
        }
    }

    public class CameraPos
    {
        //Camera position in feet. From Sim retrieved as X meters, Y meters, Z meters (All Geo = Sea Level Radial (Def MSL)).
        public double x;
        public double y;
        public double z;
        //Pitch, Bank, Heading. From Sim retrieved as Degrees
        public double p;
        public double b;
        public double h;

        /// <summary>
        /// Null until UpdateLatLonAlt runs, and the Lat, Lon and Alt string getters need it to be
        /// set.
        /// </summary>
        public GeoLocation location;
        public double fixedAltitude;

        private CultureInfo culture;
        private NumberFormatInfo numberFormat;
        public CameraPos()
        {
            culture = new CultureInfo("en-US");
            // Gets the NumberFormatInfo associated with the culture.
            numberFormat = culture.NumberFormat;
        }
        /// <summary>
        /// Parses with en-US rules, so '.' is the decimal point whatever the system locale, and
        /// text after // is dropped. A null string leaves its three fields at 0. A parse failure is
        /// swallowed, so fields parsed before it keep their values and the rest stay 0. Example:
        /// "0.5, 2, -1 // eye" gives x=0.5, y=2, z=-1.
        /// </summary>
        public CameraPos(string initialXyz, string initialPbh)
        {
            culture = new CultureInfo("en-US");
            numberFormat = culture.NumberFormat;
            try
            {
                if (initialXyz != null)
                {
                    string init = initialXyz;
                    if (init.Contains("//"))
                    {
                        init = init.Substring(0, init.IndexOf("//")).Trim();
                    }
                    string[] xyz = init.Split(',');
                    this.x = double.Parse(xyz[0].Trim(), culture);
                    this.y = double.Parse(xyz[1].Trim(), culture);
                    this.z = double.Parse(xyz[2].Trim(), culture);
                }
                if (initialPbh != null)
                {
                    string init = initialPbh;
                    if (init.Contains("//"))
                    {
                        init = init.Substring(0, init.IndexOf("//")).Trim();
                    }
                    string[] pbh = init.Split(',');
                    this.p = double.Parse(pbh[0].Trim(), culture);
                    this.b = double.Parse(pbh[1].Trim(), culture);
                    this.h = double.Parse(pbh[2].Trim(), culture);
                }
            }
            catch { }
        }
        /// <summary>
        /// Uses the same xyz parsing as the two-string form but without a catch, so malformed text
        /// throws to the caller. Pitch, bank and heading stay 0.
        /// </summary>
        public CameraPos(string initialXyz)
        {
            culture = new CultureInfo("en-US");
            numberFormat = culture.NumberFormat;
            if (initialXyz != null)
            {
                string init = initialXyz;
                if (init.Contains("//"))
                {
                    init = init.Substring(0, init.IndexOf("//")).Trim();
                }
                string[] xyz = init.Split(',');
                this.x = double.Parse(xyz[0].Trim(), culture);
                this.y = double.Parse(xyz[1].Trim(), culture);
                this.z = double.Parse(xyz[2].Trim(), culture);
            }
        }

        /// <summary>
        /// Stores a copy, so later changes to loc do not move this camera's location.
        /// </summary>
        public void UpdateLatLonAlt(GeoLocation loc)
        {
            this.location = loc.clone();
        }

        /// <summary>
        /// Always two decimals with '.' as the separator. For example, 1.234, 0 and -2.5 give
        /// "1.23, 0.00, -2.50".
        /// </summary>
        public string GetXyzString() => Math.Round(this.x, 2).ToString("F2", numberFormat) + ", " + Math.Round(this.y, 2).ToString("F2", numberFormat) + ", " + Math.Round(this.z, 2).ToString("F2", numberFormat);
        /// <summary>
        /// Whole degrees formatted with the current culture. Math.Round rounds halves to even, so
        /// 10.6, 2.5 and 270.2 give "11, 2, 270".
        /// </summary>
        public string GetPbhString() => Math.Round(this.p, 0) + ", " + Math.Round(this.b, 0) + ", " + Math.Round(this.h, 0);

        public string GetLatString() => Math.Round(this.location.Latitude, 6).ToString("F6", numberFormat);
        public string GetLonString() => Math.Round(this.location.Longitude, 6).ToString("F6", numberFormat);
        public string GetAltStringFeet() => Math.Round(this.location.Altitude, 2).ToString("F2", numberFormat);
        /// <summary>
        /// Multiplies Altitude by MainWindow.FeetInMeters before rounding to two decimals.
        /// </summary>
        public string GetAltStringMeters() => Math.Round(this.location.Altitude * MainWindow.FeetInMeters, 2).ToString("F2", numberFormat);
        /// <summary>
        /// Makes this position relative to other on the three linear axes only; the angles and
        /// location are untouched.
        /// </summary>
        public void SubtractXyzOffset(CameraPos other)
        {
            this.x -= other.x;
            this.y -= other.y;
            this.z -= other.z;
            return;
        }

        /// <summary>
        /// location is cloned, not shared, so changing the copy's location leaves the original
        /// alone.
        /// </summary>
        public CameraPos clone()
        {
            CameraPos cam = new CameraPos();
            cam.x = this.x;
            cam.y = this.y;
            cam.z = this.z;
            cam.p = this.p;
            cam.b = this.b;
            cam.h = this.h;
            if (this.location != null) { cam.location = this.location.clone(); }
            return cam;
        }
    }

    public class Eyepoint
    {
        //Eyepoint in <FEET> (InitialCameraXyz). Y is up, X is forward, Z is lateral.

        public double x;
        public double y;
        public double z;

        private CultureInfo culture;
        private NumberFormatInfo numberFormat;

        /// <summary>
        /// Unlike CameraPos, cuts off both // and ; comments. Null or empty input makes
        /// double.Parse throw. Example: "1.5, 2.0, -0.3 ; pilot" gives (1.5, 2.0, -0.3).
        /// </summary>
        public Eyepoint(string initialXyz)
        {
            culture = new CultureInfo("en-US");
            numberFormat = culture.NumberFormat;

            string init = initialXyz ?? "";
            if (init.Contains("//"))
            {
                init = init.Substring(0, init.IndexOf("//")).Trim();
            }
            if (init.Contains(";"))
            {
                init = init.Substring(0, init.IndexOf(";")).Trim();
            }
            string[] xyz = init.Split(',');

            this.x = double.Parse(xyz[0].Trim(), culture);
            this.y = double.Parse(xyz[1].Trim(), culture);
            this.z = double.Parse(xyz[2].Trim(), culture);
        }

        /// <summary>
        /// Adds a scaled CameraPos offset with the axes rotated: x takes other.z, y takes other.x
        /// and z takes other.y. Example: other (x=1, y=2, z=3) with factor 2 adds 6 to x, 2 to y
        /// and 4 to z.
        /// </summary>
        public void AddXyzOffset(CameraPos other, double factor)
        {
            this.x += other.z * factor;
            this.y += other.x * factor;
            this.z += other.y * factor;
        }

        /// <summary>
        /// Same two-decimal en-US format as CameraPos.GetXyzString.
        /// </summary>
        public string GetXyzString() => Math.Round(this.x, 2).ToString("F2", numberFormat) + ", " + Math.Round(this.y, 2).ToString("F2", numberFormat) + ", " + Math.Round(this.z, 2).ToString("F2", numberFormat);
    }
}
