/*
 * Runs a WPF window that connects to the simulator through SimConnect and keeps a light object
 * attached to the user aircraft, or to the walking avatar, at the current view position. A 750 ms
 * timer retries the connection. Once connected, SimConnect posts a window message, and the window
 * hook pumps it so that the OnRecv handlers run on the UI thread. Switching the lamp on creates
 * the object. Its assigned id starts a per-frame data loop, and each pass requests the camera's
 * 6DOF, whose reply moves the lamp. The handlers share the simconnect reference, lampObjectId and
 * the master offset and rotation fields. Global keyboard hotkeys and a 50 ms joystick poll feed
 * CallKeyAction, which reuses the button handlers, and hotkey bindings are saved as XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Windows.Interop;
using LockheedMartin.Prepar3D.SimConnect;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;

using SM = SharpDX.Multimedia;
using SharpDX.DirectInput;        //http://www.sharpdx.org/ https://github.com/sharpdx/SharpDX/archive/master.zip

using SelraNex;

using System.IO;
using System.Xml;

namespace TorleNo
{
    public partial class MainWindow : Window
    {
        #region properties
        public Dictionary<string, System.Drawing.Icon> IconHandles { get; }
        /// <summary>
        /// Sentinel placed in lampObjectId while an attach request waits for the simulator's
        /// assigned id; the reposition, avatar and lamp-off methods return early while it is set.
        /// </summary>
        private static uint createId = 9999999;
        private static MainWindow instance;
        /// <summary>
        /// Lazily created single window: the constructor is private, so the first read builds the
        /// window and every later read returns that same object.
        /// </summary>
        public static MainWindow Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainWindow();
                }
                return instance;
            }
        }
        public static string iconConnected = "pack://application:,,,/TorleNo;component/Resources/led_circle_green_bright.png";
        public static string iconDisConnected = "pack://application:,,,/TorleNo;component/Resources/led_circle_green_dark.png";
        public static double FeetInMeters = 0.3048;
        #endregion

        #region Simconnect & FSUIPC

        /// <summary>
        /// Message id handed to the SimConnect constructor; SimConnect posts it to this window when
        /// data is waiting, and HandleSimConnectEvents answers it with ReceiveMessage.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x407;
        private IntPtr handle;
        private HwndSource handleSource;
        public SimConnect simconnect;
        /// <summary>
        /// When true, the next window message disposes the connection instead of dispatching
        /// anything, and the flag is cleared again.
        /// </summary>
        private bool shutdownSimConnect;

        /// <summary>
        /// Request ids are echoed back in replies and used as switch keys: REQUEST_AC_DATA is a
        /// one-shot aircraft read, DOF_DATA_LOOP the per-frame loop plus camera 6DOF, FIND_AVATAR
        /// the nearby-object search and LAMP_CREATE the attach result.
        /// </summary>
        public enum DATA_REQUESTS
        {
            REQUEST_AC_DATA = 0,
            DOF_DATA_LOOP = 1,
            FIND_AVATAR,
            INITIALIZE_AVATAR,
            SYSTEM_STATE,
            LAMP_CREATE,
            LAMP_REMOVE
        }

        public enum DEFINITIONS
        {
            NO_DEFINITION = 0,
            AC_DATA,
            AVAT_DATA
        }

        public enum EVENTS
        {
            NO_EVENT = 0,
            PAUSE,
            CRASHED,
            FLIGHTLOAD,
            AIRCRAFTLOAD,
            SIMSTART,
            SIMSTOP,
            SIM_CREATED_OBJECT,
            SIM_REMOVED_OBJECT,
            RELOAD_USER_AIRCRAFT,
        };

        /// <summary>
        /// Client events from 1000 to 5000 inclusive are treated as hotkey events by
        /// simconnect_OnRecvEvent; NOOP is mapped to an empty sim event name in InitDataRequest.
        /// </summary>
        public enum INPUT_EVENTS
        {
            NOOP=300,
            HOTKEY_EVENT_BASE=1000,
            HOTKEY_EVENT_END=5000,
        }

        public enum INPUT_GROUPS
        {
            LAMP_GROUP_0 = 0,
            HOTKEY_GROUP_0 ,
        }

        public enum NOTIFICATION_GROUPS
        {
            GROUP0 = 0
        }

        /// <summary>
        /// Field order must match the AC_DATA definition order in InitDataRequest (eyepoint XYZ,
        /// then the avatar-attached flag), because SimConnect fills the struct sequentially with no
        /// padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct acDataStruct
        {
            public SIMCONNECT_DATA_XYZ eyepointPosition;
            public int avatarMode;
        }

        /// <summary>
        /// Matches AVAT_DATA in InitDataRequest field by field: TITLE, CATEGORY, then USER INPUT
        /// ENABLED.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct avatarDataStruct
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string category;
            public long isUserSim;
        }

        /// <summary>
        /// Blinks the connection LED and retries the connection on each 750 ms tick until a
        /// connection succeeds, the user stops it or the retry limit is passed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer connectionTimer;
        private bool ledOn;
        /// <summary>
        /// Failed connection attempts since Connect was pressed; more than 300 end the attempt, which
        /// at 750 ms per tick is about 301 × 0.75 s ≈ 226 s of retrying.
        /// </summary>
        private int errorTimeout = 0;
        private bool simpaused = false;
        /// <summary>
        /// Eyepoint read by REQUEST_AC_DATA; outside avatar mode, and for cameras whose origin is
        /// not "Center", it is added to the camera delta in the 6DOF handler.
        /// </summary>
        private acDataStruct currentAc;

        //Lamp
        private uint masterObjectId = SimConnect.SIMCONNECT_OBJECT_ID_USER;
        /// <summary>
        /// Base container titles; SetLampType appends a colour suffix, so Type 2 with Red gives
        /// "TorleNo_2_Red" and White adds nothing.
        /// </summary>
        private static string LampObject_Type1 = "TorleNo";
        private static string LampObject_Type2 = "TorleNo_2";
        private string LampObject;
        /// <summary>
        /// 0 before any lamp exists, createId while creation is pending, and afterwards the id
        /// assigned by the simulator in simconnect_OnRecvAssignedObjectId.
        /// </summary>
        private uint lampObjectId;
        private bool lampActive = false;
        private bool lampFrozen;
        /// <summary>
        /// Gates the avatar search in the DOF loop; it is cleared while a FIND_AVATAR search is
        /// pending, so only the first matching result is used.
        /// </summary>
        private bool avatarOK = false;
        private uint avatarObjectId;
        /// <summary>
        /// True while the lamp hangs on the avatar; the 6DOF handler then drops the eyepoint and
        /// camera-preset offsets and lifts the lamp 1.8 m instead.
        /// </summary>
        private bool avatarLoopOn = false;

        /// <summary>
        /// Last camera 6DOF that moved the lamp; identical readings are skipped so the lamp is not
        /// re-attached every frame. Resetting it forces the next reading to count as a change.
        /// </summary>
        private SIMCONNECT_RECV_CAMERA_6DOF lastDof = new SIMCONNECT_RECV_CAMERA_6DOF();
        /// <summary>
        /// Offset and rotation on the master object used for every attach. The object-side pair is
        /// always zero in this code, so only the master values place the lamp.
        /// </summary>
        private SIMCONNECT_DATA_XYZ aixyzmaster;
        private SIMCONNECT_DATA_PBH aipbhmaster;
        private SIMCONNECT_DATA_XYZ aixyzobject;
        private SIMCONNECT_DATA_PBH aipbhobject;

        /// <summary>
        /// Path of the loaded aircraft file, from the system-state reply or the load events; its
        /// directory is searched for the camera config, and a change of path triggers a new
        /// aircraft read.
        /// </summary>
        private string airFile;

        /// <summary>
        /// Tray icon, visible only while the window is minimized (see MainWindow_StateChanged).
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;

        //Custom Keys
        public string hotkeyConfigFile;
        /// <summary>
        /// Whole binding database as stored in the XML file; ReadXML guarantees at least one entry
        /// in acHotkeys.
        /// </summary>
        public HotkeyDatabase hotkeyConfigs;
        private SelraNex.AssignHotkeys hotkeydlg = null;
        public AircraftHotkeys selectedHotkeys;
        /// <summary>
        /// Live hotkeys built from selectedHotkeys; rebuilt after connecting and after the assign
        /// dialog closes.
        /// </summary>
        public List<GlobalHotkey> hotkeys = new List<GlobalHotkey>();
        public INPUT_EVENTS currentHotKeyEvent = INPUT_EVENTS.HOTKEY_EVENT_BASE;
        private DirectInput directInput;
        /// <summary>
        /// Every attached DirectInput device that opened as a joystick with a non-negative
        /// JoystickId; each is acquired once on load and reused for all bindings.
        /// </summary>
        public List<ActiveJoystick> allJoysticks = new List<ActiveJoystick>();
        public DispatcherTimer joystickTimer;
        /// <summary>
        /// One entry per joystick-bound hotkey, pairing the device with its hotkey so the poll
        /// knows which button or POV to check.
        /// </summary>
        public List<ActiveJoystick> activeJoysticks = new List<ActiveJoystick>();
        /// <summary>
        /// Set before a non-repeating joystick action and cleared at the end of CallKeyAction;
        /// while it is set, further joystick actions are skipped.
        /// </summary>
        private bool joystickActionInProgress;
        #endregion

        #region GUI
        //GUI events
        private MainWindow()
        {
            InitializeComponent();

            Loaded += this.WindowLoaded;
            Closing += this.WindowClosing;


            // Created but not started; WindowLoaded starts it when auto-connect is on, otherwise
            // the Connect menu does.
            connectionTimer = new System.Windows.Threading.DispatcherTimer();
            connectionTimer.Interval = new TimeSpan(0, 0, 0, 0, 750);
            connectionTimer.Tick += connectionTimer_Tick;

            ButtonAutoConnect.IsChecked = Properties.Settings.Default.AutoConnect;
            ButtonAutoMinimize.IsChecked = Properties.Settings.Default.AutoMinimize;
            ButtonAllowAvatar.IsChecked = Properties.Settings.Default.AllowAvatarMode;
            ButtonExternalCams.IsChecked = Properties.Settings.Default.IncludeExternalCams;
            ButtonFollowView.IsChecked = Properties.Settings.Default.FollowView;
            LampObject = LampObject_Type1;

            StateChanged += MainWindow_StateChanged;

            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Click += new EventHandler(notifyIcon_Click);
            notifyIcon.DoubleClick += new EventHandler(notifyIcon_DoubleClick);
            // The tray icon comes from the embedded application icon resource, not from a file on
            // disk.
            System.IO.Stream iconStream = Application.GetResourceStream(
                new Uri("pack://application:,,,/TorleNo;component/LFL_Icon.ico")).Stream;
            notifyIcon.Icon = new System.Drawing.Icon(iconStream);

            // Builds a title such as "TorleNo (2.05 b17)" from version 2.5.17, since make2Digits
            // pads 5 to "05".
            Title = "TorleNo (" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Major + "." +
                make2Digits(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Minor) + " b" +
                make2Digits(System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build) + ")";
        }

        /// <summary>
        /// Minimizing moves the app from the taskbar to the tray, and restoring moves it back;
        /// other states change nothing.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            switch (WindowState)
            {
                case WindowState.Normal:
                    {
                        ShowInTaskbar = true;
                        notifyIcon.Visible = false;
                        break;
                    }
                case WindowState.Minimized:
                    {
                        ShowInTaskbar = false;
                        notifyIcon.Visible = true;
                        break;
                    }
            }
        }
        private void notifyIcon_DoubleClick(Object sender, EventArgs eArgs)
        {
            this.WindowState = WindowState.Normal;
        }
        private void notifyIcon_Click(Object sender, EventArgs eArgs)
        {
            this.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Runs once the native window exists, because SimConnect needs this handle to post its
        /// messages and the hook must be in place before any connection is made.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            handleSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
            handleSource.AddHook(HandleSimConnectEvents);
            if (Properties.Settings.Default.AutoConnect)
            {
                connectionTimer.Start();
            }
            if (Properties.Settings.Default.AutoMinimize)
            {
                this.WindowState = WindowState.Minimized;
            }
            // Radio states are restored from settings first, so SetLampType builds LampObject from
            // the saved type and colour.
            rbType1.IsChecked = Properties.Settings.Default.LampType1;
            rbType2.IsChecked = !Properties.Settings.Default.LampType1;
            rbType1White.IsChecked = Properties.Settings.Default.LampColor == 0;
            rbType1Red.IsChecked = Properties.Settings.Default.LampColor == 1;
            rbType1Green.IsChecked = Properties.Settings.Default.LampColor == 2;
            rbType1Amber.IsChecked = Properties.Settings.Default.LampColor == 3;
            SetLampType();
            // ReadXML must run before the next line, because it creates the default entry that
            // index 0 relies on when no file exists.
            ReadXML();
            selectedHotkeys = hotkeyConfigs.acHotkeys[0];


            joystickTimer = new DispatcherTimer();
            joystickTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            joystickTimer.Tick += JoystickTimer_Tick;

            // Every device class is enumerated; a device that cannot be opened as a Joystick
            // throws and is skipped by the empty catch.
            directInput = new DirectInput();
            foreach (DeviceType cls in Enum.GetValues(typeof(DeviceType)))
            {
                foreach (var device in directInput.GetDevices(cls, DeviceEnumerationFlags.AttachedOnly))
                {
                    try
                    {
                        Joystick dev = new Joystick(directInput, device.InstanceGuid);
                        int cpov = dev.Capabilities.PovCount;
                        int jid = dev.Properties.JoystickId;
                        if (jid >= 0)
                        {
                            allJoysticks.Add(new ActiveJoystick(dev));
                        }
                    }
                    catch { }
                }
            }
            foreach (ActiveJoystick joystick in allJoysticks)
            {
                joystick.joystick.Acquire();
            }
        }
        /// <summary>
        /// A null sender makes ButtonClose_Click disconnect without calling Close again. Settings
        /// and hotkey bindings are then saved to disk.
        /// </summary>
        private void WindowClosing(object sender, EventArgs e)
        {
            ButtonClose_Click(null, null);
            Properties.Settings.Default.Save();
            WriteXML();
            notifyIcon.Visible = false;
        }

        /// <summary>
        /// Lets this method's catch blocks also catch corrupted-state exceptions such as access
        /// violations from the native SimConnect layer, which .NET Framework otherwise lets end the
        /// process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]                     //Sollte meinen rutime corrupted bug beim Beenden abfangen
        private IntPtr HandleSimConnectEvents(
            IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam, ref bool isHandled)
        {
            if (shutdownSimConnect)
            {
                shutdownSimConnect = false;
                try
                {
                    if (simconnect != null)
                    {
                        simconnect.Dispose();
                        simconnect = null;
                    }
                }
                catch { simconnect = null; }
            }
            else
            {
                isHandled = false;
                try
                {
                    if (message == HotkeyConstants.WM_HOTKEY_MSG_ID)
                    {
                        // For WM_HOTKEY, lParam packs the modifier flags and virtual key;
                        // IsPressed matches it against each registered hotkey.
                        HandleHotkey((int)wParam, (int)lParam);
                    }
                    else if (message == WM_USER_SIMCONNECT)
                    {
                        if (simconnect != null)
                        {
                            // ReceiveMessage raises the OnRecv events synchronously, so every
                            // SimConnect handler runs here on the UI thread.
                            simconnect.ReceiveMessage();
                            isHandled = true;
                        }
                    }
                }
                catch { }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Also the Exit menu: while connected, a click only disconnects and the window stays open;
        /// the next click closes it. WindowClosing calls it with a null sender to disconnect
        /// without recursing into Close.
        /// </summary>
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (simconnect != null)
            {
                ButtonDisconnect_Click(null, null);
            }
            else if(sender!=null)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Toggles the connection: with no connection it starts the retry timer and shows
        /// "Disconnect" while attempts run; otherwise it stops retrying and tears the connection
        /// down.
        /// </summary>
        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (simconnect == null)
            {
                errorTimeout = 0;
                connectionTimer.Start();
                ButtonConnect.Header = "Disconnect";
            }
            else
            {
                connectionTimer.Stop();
                ButtonDisconnect_Click(null, null);
            }
        }

        /// <summary>
        /// Both lamp buttons are disabled and the lamp counts as off because lamp calls need a live
        /// connection; Dispose errors are ignored so the reference is always cleared.
        /// </summary>
        private void ButtonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            bLampOn.IsEnabled = false;
            bLampOff.IsEnabled = false;
            lampActive = false;
            connectionTimer.Stop();
            if (simconnect != null)
            {
                try
                {
                    simconnect.Dispose();
                }
                catch { }
                simconnect = null;
            }
            ButtonConnect.Header = "Connect";
            HandleLed(iConnect, false);
        }

        /// <summary>
        /// Loads the bright or dark LED image; OnLoad reads the bitmap fully during EndInit.
        /// </summary>
        private void HandleLed(Image img, bool val)
        {
            if (val)
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new Uri(iconConnected);
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.EndInit();
                img.Source = logo; // Assign the Source property of your image
            }
            else
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new Uri(iconDisConnected);
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.EndInit();
                img.Source = logo; // Assign the Source property of your image
            }
        }

        /// <summary>
        /// Each tick flips the LED, so it blinks at 750 ms while retrying. The SimConnect
        /// constructor throws while the simulator is not reachable, and that counts as a failed
        /// attempt.
        /// </summary>
        private void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (ledOn)
            {
                ledOn = false;
            }
            else
            {
                ledOn = true;
            }
            HandleLed(iConnect, ledOn);
            if (simconnect == null)
            { // try to (re)connect
                try
                {
                    simconnect = new SimConnect("TorleNo", handle, WM_USER_SIMCONNECT, null, 0);

                    // After success the order matters: hotkeys register against the new
                    // connection, InitDataRequest defines AC_DATA, and only then is AC_DATA
                    // requested. The reply arrives later through the window hook.
                    HandleLed(iConnect, true);
                    connectionTimer.Stop();
                    UpdateHotkeys();
                    InitDataRequest();
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    bLampOn.IsEnabled = true;
                }
                catch
                {
                    errorTimeout++;
                }
            }
            if (errorTimeout > 300)
            {
                ButtonDisconnect_Click(null, null);
                MessageBox.Show("Unable to connect to simulator!" + Environment.NewLine + "Please try again!", "TorleNo");
            }
        }
        /// <summary>
        /// Attaches handlers and defines data for a new connection. Everything sits in one try, so
        /// a failing call silently skips the rest of the setup.
        /// </summary>
        private void InitDataRequest()
        {
            simpaused = false;

            try
            {
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(simconnect_OnRecvException);
                simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(simconnect_OnRecvOpen);
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(simconnect_OnRecvQuit);
                simconnect.OnRecvSystemState += new LockheedMartin.Prepar3D.SimConnect.SimConnect.RecvSystemStateEventHandler(simconnect_OnRecvSystemState);
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(simconnect_OnRecvSimobjectData);
                simconnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(simconnect_OnRecvSimobjectDataByType);
                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(simconnect_OnRecvEvent);

                simconnect.SubscribeToSystemEvent(EVENTS.PAUSE, "Pause");
                simconnect.SubscribeToSystemEvent(EVENTS.CRASHED, "Crashed");
                simconnect.SubscribeToSystemEvent(EVENTS.SIMSTART, "SimStart");
                simconnect.SubscribeToSystemEvent(EVENTS.SIMSTOP, "SimStop");

                simconnect.OnRecvEventFilename += new SimConnect.RecvEventFilenameEventHandler(simconnect_OnRecvEventFilename);
                simconnect.SubscribeToSystemEvent(EVENTS.FLIGHTLOAD, "FlightLoaded");
                simconnect.SubscribeToSystemEvent(EVENTS.AIRCRAFTLOAD, "AircraftLoaded");

                simconnect.OnRecvCamera6dof += simconnect_OnRecvCamera6dof;

                simconnect.OnRecvAssignedObjectId += simconnect_OnRecvAssignedObjectId;

                // Added in the same order as the acDataStruct fields, which
                // RegisterDataDefineStruct relies on when SimConnect unpacks the reply.
                simconnect.AddToDataDefinition(DEFINITIONS.AC_DATA, "EYEPOINT POSITION", null, SIMCONNECT_DATATYPE.XYZ, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AC_DATA, "AVATAR MODE IS ATTACHED", null, SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<acDataStruct>(DEFINITIONS.AC_DATA);

                simconnect.AddToDataDefinition(DEFINITIONS.AVAT_DATA, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AVAT_DATA, "CATEGORY", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AVAT_DATA, "USER INPUT ENABLED", null, SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<avatarDataStruct>(DEFINITIONS.AVAT_DATA);

                // NOOP is mapped to an empty event name, added to LAMP_GROUP_0, and that group is
                // switched on at the highest maskable priority.
                simconnect.MapClientEventToSimEvent(INPUT_EVENTS.NOOP, "");
                simconnect.AddClientEventToNotificationGroup(INPUT_GROUPS.LAMP_GROUP_0, INPUT_EVENTS.NOOP, false);
                simconnect.SetInputGroupState(INPUT_GROUPS.LAMP_GROUP_0, SimConnect.SIMCONNECT_STATE_ON);
                simconnect.SetInputGroupPriority(INPUT_GROUPS.LAMP_GROUP_0, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);

                //Reload Key
                simconnect.MapClientEventToSimEvent(EVENTS.RELOAD_USER_AIRCRAFT, "RELOAD_USER_AIRCRAFT");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.RELOAD_USER_AIRCRAFT, false);
            }
            catch { }
        }

        /// <summary>
        /// Turns a camera-relative 6DOF reading into the lamp's master offset. Example, not in
        /// avatar mode, with a preset whose originCenter is false: delta x 0.05, preset x 0.1 and
        /// eyepoint x -0.5 give x = -0.35. In avatar mode only the delta is used, plus 1.8 on y.
        /// Angles add the preset's offsets and become radians.
        /// </summary>
        private void simconnect_OnRecvCamera6dof(SimConnect sender, SIMCONNECT_RECV_CAMERA_6DOF data)
        {
            if (data.fDeltaZMeters != lastDof.fDeltaZMeters ||
                data.fDeltaXMeters != lastDof.fDeltaXMeters ||
                data.fDeltaYMeters != lastDof.fDeltaYMeters ||
                data.fPitchDeg != lastDof.fPitchDeg ||
                data.fBankDeg != lastDof.fBankDeg ||
                data.fHeadingDeg != lastDof.fHeadingDeg)
            {
                lastDof = data;
                if (cbCameras.SelectedItem != null)
                {
                    bool centerOrigin = ((CameraComboItem)cbCameras.SelectedItem).originCenter;

                    aixyzmaster.z = data.fDeltaZMeters + (avatarLoopOn ? 0 : ((CameraComboItem)cbCameras.SelectedItem).offsetz + (centerOrigin ? 0 : currentAc.eyepointPosition.z));
                    aixyzmaster.x = data.fDeltaXMeters + (avatarLoopOn ? 0 : ((CameraComboItem)cbCameras.SelectedItem).offsetx + (centerOrigin ? 0 : currentAc.eyepointPosition.x));
                    aixyzmaster.y = data.fDeltaYMeters + (avatarLoopOn ? 1.8 : ((CameraComboItem)cbCameras.SelectedItem).offsety + (centerOrigin ? 0 : currentAc.eyepointPosition.y));

                    aipbhmaster.Pitch = GeoCalc.DegreesToRadians(data.fPitchDeg + ((CameraComboItem)cbCameras.SelectedItem).offsetp);
                    aipbhmaster.Bank = GeoCalc.DegreesToRadians(data.fBankDeg + ((CameraComboItem)cbCameras.SelectedItem).offsetb);
                    aipbhmaster.Heading = GeoCalc.DegreesToRadians(data.fHeadingDeg + ((CameraComboItem)cbCameras.SelectedItem).offseth);
                }
                else
                {
                    aixyzmaster.z = data.fDeltaZMeters + (avatarLoopOn ? 0 : currentAc.eyepointPosition.z);
                    aixyzmaster.x = data.fDeltaXMeters + (avatarLoopOn ? 0 : currentAc.eyepointPosition.x);
                    aixyzmaster.y = data.fDeltaYMeters + (avatarLoopOn ? 1.8 : currentAc.eyepointPosition.y);

                    aipbhmaster.Pitch = GeoCalc.DegreesToRadians(data.fPitchDeg);
                    aipbhmaster.Bank = GeoCalc.DegreesToRadians(data.fBankDeg);
                    aipbhmaster.Heading = GeoCalc.DegreesToRadians(data.fHeadingDeg);
                }

                // While frozen, lastDof is still updated but the lamp stays put;
                // CbFreezeLamp_Click resets lastDof so the lamp jumps to the current view when
                // unfrozen.
                if (!cbFreezeLamp.IsChecked.Value)
                {
                    RepositionLampOnMaster();
                }
            }
        }

        /// <summary>
        /// When an aircraft or flight load reports a different file path, the stored path is
        /// replaced and the aircraft data is read again, which rebuilds the camera list; loading
        /// the same path changes nothing.
        /// </summary>
        private void simconnect_OnRecvEventFilename(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data)
        {
            uint id = data.uEventID;

            if (id == (uint)EVENTS.AIRCRAFTLOAD || 
                id == (uint)EVENTS.FLIGHTLOAD)
            {
                if (airFile == null)
                {
                    airFile = data.szFileName;
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    return;
                }
                if (!airFile.Equals(data.szFileName))
                {
                    airFile = data.szFileName;
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                }
            }
        }
        /// <summary>
        /// Events in the hotkey range run the action of every hotkey attached to that event id and
        /// go no further. Otherwise only PAUSE is handled: dwData 1 marks the sim paused, and any
        /// other value clears it.
        /// </summary>
        private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
        {
            if(data.uEventID >= (uint)INPUT_EVENTS.HOTKEY_EVENT_BASE && data.uEventID <= (uint)INPUT_EVENTS.HOTKEY_EVENT_END)
            {
                foreach(GlobalHotkey hkey in hotkeys)
                {
                    if(data.uEventID == (uint)hkey.attachedEvent)
                    {
                        CallKeyAction(hkey.hkaction);
                    }
                }
                return;
            }

            var eventEnum = (EVENTS)data.uEventID;
            switch (eventEnum)
            {
                case EVENTS.PAUSE:
                    {
                        if (data.dwData == 1)
                        {
                            simpaused = true;
                            return;
                        }
                        else
                        {
                            simpaused = false;
                        }

                        break;
                    }
            }
        }
        /// <summary>
        /// Dispatches data replies by request id; any exception in a case is swallowed, which ends
        /// that case early.
        /// </summary>
        private void simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            try
            {
                DATA_REQUESTS rq = (DATA_REQUESTS)data.dwRequestID;
                switch (rq)
                {
                    case DATA_REQUESTS.REQUEST_AC_DATA:
                        {
                            // Rebuilds the camera list: a zero-offset "Virtual Cockpit" entry
                            // first, then the config's virtual-cockpit cameras, then "Center"
                            // cameras when external cameras are enabled. Origins are compared
                            // case-insensitively. Setting SelectedIndex raises
                            // CbCameras_SelectionChanged.
                            object[] ret = (object[])data.dwData;
                            currentAc = (acDataStruct)ret[0];
                            avatarOK = true;
                            cbCameras.Items.Clear();
                            cbCameras.Items.Add(new CameraComboItem("Virtual Cockpit", 0, 0, 0, 0, 0, 0));
                            cbCameras.SelectedIndex = 0;
                            FileInfo fi = new FileInfo(airFile);
                            // aircraft.cfg is tried first, then sim.cfg in the same folder; with
                            // neither, only the default entry remains.
                            string cfgFile = Path.Combine(fi.DirectoryName, "aircraft.cfg");
                            if (!File.Exists(cfgFile))
                            {
                                cfgFile = Path.Combine(fi.DirectoryName, "sim.cfg");
                            }
                            if (File.Exists(cfgFile))
                            {
                                try
                                {
                                    AircraftCfg cfg = new AircraftCfg(cfgFile);
                                    List<CameraComboItem> cvItems = new List<CameraComboItem>();
                                    List<CameraComboItem> centerItems = new List<CameraComboItem>();

                                    foreach (CameraDefinition cam in cfg.cameraDefinitions)
                                    {
                                        if (cam.origin.ToLower().Equals("Virtual Cockpit".ToLower()))
                                        {
                                            CameraPos p = cam.GetXyzPbh();
                                            CameraComboItem ci = new CameraComboItem(cam.title, p.x, p.y, p.z, p.p, p.b, p.h);
                                            ci.originCenter = false;
                                            cvItems.Add(ci);
                                        }
                                        if (cam.origin.ToLower().Equals("Center".ToLower()))
                                        {
                                            CameraPos p = cam.GetXyzPbh();
                                            CameraComboItem ci = new CameraComboItem(cam.title, p.x, p.y, p.z, p.p, p.b, p.h);
                                            ci.originCenter = true;
                                            centerItems.Add(ci);
                                        }
                                    }
                                    foreach (CameraComboItem ci in cvItems)
                                    {
                                        cbCameras.Items.Add(ci);
                                    }
                                    if (Properties.Settings.Default.IncludeExternalCams)
                                    {
                                        foreach (CameraComboItem ci in centerItems)
                                        {
                                            cbCameras.Items.Add(ci);
                                        }
                                    }
                                }
                                catch { }
                            }
                            // The master offset restarts at the eyepoint with no rotation, so a
                            // lamp switched on before the first 6DOF reply appears at the pilot's
                            // eye.
                            aixyzmaster.z = currentAc.eyepointPosition.z;
                            aixyzmaster.x = currentAc.eyepointPosition.x;
                            aixyzmaster.y = currentAc.eyepointPosition.y;
                            aipbhmaster.Pitch = 0;
                            aipbhmaster.Bank = 0;
                            aipbhmaster.Heading = 0;

                            aixyzobject.x = 0;
                            aixyzobject.y = 0;
                            aixyzobject.z = 0;
                            aipbhobject.Pitch = 0;
                            aipbhobject.Bank = 0;
                            aipbhobject.Heading = 0;
                            break;
                        }
                    case DATA_REQUESTS.INITIALIZE_AVATAR:
                        {
                            avatarOK = true;
                            AvatarModeOn();
                            break;
                        }
                    // Runs every sim frame once the lamp exists. avatarMode 0 means the avatar is
                    // not attached; when avatar mode is allowed and not yet on, a search for
                    // nearby objects starts and this frame skips the 6DOF request.
                    case DATA_REQUESTS.DOF_DATA_LOOP:
                        {
                            object[] ret = (object[])data.dwData;
                            acDataStruct acdata = (acDataStruct)ret[0];
                            if (avatarOK && acdata.avatarMode == 0)
                            {
                                if (Properties.Settings.Default.AllowAvatarMode && !avatarLoopOn)
                                {
                                    avatarOK = false;
                                    avatarObjectId = 3;
                                    // Searches aircraft-type objects within 50 m of the user; each
                                    // result arrives separately in
                                    // simconnect_OnRecvSimobjectDataByType.
                                    simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.FIND_AVATAR, DEFINITIONS.AVAT_DATA, 50, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                                    return;
                                }
                            }
                            else
                            {
                                // Reached when the avatar is attached again, or while a search is
                                // pending; only the first case has avatarLoopOn set, so only it
                                // moves the lamp back.
                                if (avatarLoopOn)
                                {
                                    AvatarModeOff();
                                }
                            }
                            // Asks for the camera position each frame; the reply drives
                            // simconnect_OnRecvCamera6dof.
                            simconnect.RequestCameraRelative6DOF(DATA_REQUESTS.DOF_DATA_LOOP);
                            break;
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// The first search result whose category is "avatar" (case-insensitive) becomes the
        /// master; later results are ignored because avatarOK is already true again.
        /// </summary>
        private void simconnect_OnRecvSimobjectDataByType(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            object[] ret = (object[])data.dwData;
            avatarDataStruct avatardata = (avatarDataStruct)ret[0];
            if (!avatarOK && avatardata.category!=null && avatardata.category.ToLower().Equals("avatar"))
            {
                avatarOK = true;
                avatarObjectId = data.dwObjectID;
                AvatarModeOn();
            }
        }

        private void simconnect_OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            var rq = (DATA_REQUESTS)data.dwRequestID;
            switch (rq)
            {
                // The lamp exists only once its id arrives, so the per-frame loop on the user
                // aircraft starts here rather than in BLampOn_Click.
                case DATA_REQUESTS.LAMP_CREATE:
                    {
                        lampObjectId = data.dwObjectID;
                        lampActive = true;
                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.DOF_DATA_LOOP, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                        break;
                    }
            }
        }

        /// <summary>
        /// Answers the "AircraftLoaded" query from simconnect_OnRecvOpen with the same change test
        /// as the filename handler: a new path triggers a fresh aircraft read.
        /// </summary>
        private void simconnect_OnRecvSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data)
        {
            if (airFile == null)
            {
                airFile = data.szString;
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                return;
            }
            if (!airFile.Equals(data.szString))
            {
                airFile = data.szString;
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
        }

        /// <summary>
        /// The connection is torn down as by Disconnect; with auto-connect on, the window closes
        /// together with the simulator.
        /// </summary>
        private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            ButtonDisconnect_Click(null, null);
            if (Properties.Settings.Default.AutoConnect)
            {
                this.Close();
            }
        }

        /// <summary>
        /// As soon as the connection opens, asks which aircraft file is loaded; the answer arrives
        /// in simconnect_OnRecvSystemState.
        /// </summary>
        private void simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, "AircraftLoaded");
        }

        private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {

        }

        /// <summary>
        /// Attaches a new container to the user aircraft at the current master offset. lampObjectId
        /// holds the sentinel until the assigned id arrives under LAMP_CREATE, so repositioning
        /// waits until then.
        /// </summary>
        private void BLampOn_Click(object sender, RoutedEventArgs e)
        {
            bLampOn.IsEnabled = false;
            bLampOff.IsEnabled = true;
            lampObjectId = createId;
            avatarOK = true;
            simconnect.AttachObjectToSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, aixyzmaster, aipbhmaster, LampObject, aixyzobject, aipbhobject, DATA_REQUESTS.LAMP_CREATE);
        }

        /// <summary>
        /// Moves the lamp by releasing it and attaching it again with the current offsets. It does
        /// nothing while no connection exists or creation is still pending.
        /// </summary>
        private void RepositionLampOnMaster()
        {
            if (simconnect == null || lampObjectId == 0 || lampObjectId == createId)
            {
                return;
            }
            simconnect.ReleaseSimObjectFromSimObject(masterObjectId, lampObjectId);
            simconnect.AttachSimObjectToSimObject(masterObjectId, aixyzmaster, aipbhmaster, lampObjectId, aixyzobject, aipbhobject);
        }
        /// <summary>
        /// Moves the lamp from the user aircraft to the avatar; the current master offsets are used
        /// for the new attachment.
        /// </summary>
        private void PutLampOnAvatar()
        {
            if (simconnect == null || lampObjectId == 0 || lampObjectId == createId)
            {
                return;
            }
            simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, lampObjectId);
            simconnect.AttachSimObjectToSimObject(avatarObjectId, aixyzmaster, aipbhmaster, lampObjectId, aixyzobject, aipbhobject);
        }
        /// <summary>
        /// Reverse of PutLampOnAvatar: releases from the avatar and re-attaches to the user
        /// aircraft.
        /// </summary>
        private void PutLampOnMe()
        {
            if (simconnect == null || lampObjectId == 0 || lampObjectId == createId)
            {
                return;
            }
            simconnect.ReleaseSimObjectFromSimObject(avatarObjectId, lampObjectId);
            simconnect.AttachSimObjectToSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, aixyzmaster, aipbhmaster, lampObjectId, aixyzobject, aipbhobject);
        }

        /// <summary>
        /// Clearing lastDof to zeros makes any non-zero camera reading count as a change, so the
        /// lamp catches up with the view on the next 6DOF reply.
        /// </summary>
        private void CbFreezeLamp_Click(object sender, RoutedEventArgs e)
        {
            lampFrozen = cbFreezeLamp.IsChecked.Value;
            if (!lampFrozen)
            {
                lastDof = new SIMCONNECT_RECV_CAMERA_6DOF();
            }

        }

        private void ButtonAutoConnect_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.AutoConnect = ButtonAutoConnect.IsChecked;
        }

        private void ButtonAutoMinimize_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.AutoMinimize = ButtonAutoMinimize.IsChecked;
        }

        /// <summary>
        /// Button states and lampActive change even when there is no lamp. With a lamp, the
        /// per-frame loop is stopped (period NEVER), the lamp is released from whichever object
        /// holds it, and the object is removed.
        /// </summary>
        private void BLampOff_Click(object sender, RoutedEventArgs e)
        {
            bLampOn.IsEnabled = true;
            bLampOff.IsEnabled = false;
            lampActive = false;
            if (simconnect == null || lampObjectId == 0  || lampObjectId == createId)
            {
                return;
            }

            simconnect.RequestDataOnSimObject(DATA_REQUESTS.DOF_DATA_LOOP, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            if (avatarLoopOn)
            {
                AvatarModeOff();
                simconnect.ReleaseSimObjectFromSimObject(avatarObjectId, lampObjectId);
            }
            else
            {
                simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, lampObjectId);
            }
            simconnect.AIRemoveObject(lampObjectId, DATA_REQUESTS.LAMP_REMOVE);
        }

        /// <summary>
        /// Formats a version part with at least two and at most three digits: 7 → "07", 42 → "42",
        /// 100 → "100", 1234 → "234" (the last three digits).
        /// </summary>
        public static string make2Digits(int val)
        {
            string v = val + "";
            if (val < 10)
            {
                v = "0" + v;
            }
            if (val >= 100)
            {
                v = v.Substring(v.Length - 3);
            }
            return v;
        }

        /// <summary>
        /// A lamp's type and colour are fixed when it is created, so an active lamp is removed and
        /// created again with the new container name. A lamp whose creation is still pending has
        /// lampActive false and is not re-created.
        /// </summary>
        private void RbType_Click(object sender, RoutedEventArgs e)
        {
            bool isOn = lampActive;
            if (lampActive)
            {
                BLampOff_Click(null, null);
            }
            SetLampType();
            if (isOn)
            {
                BLampOn_Click(null, null);
            }
        }
        /// <summary>
        /// Builds the container name from the radio buttons and stores the choice in settings.
        /// Example: Type 1 with Green gives "TorleNo_Green" and colour 2; White adds no suffix and
        /// keeps colour 0.
        /// </summary>
        private void SetLampType()
        {
            if (rbType1.IsChecked.Value)
            {
                Properties.Settings.Default.LampType1 = true;
                LampObject = LampObject_Type1;
                Properties.Settings.Default.LampColor = 0;
            }
            else
            {
                Properties.Settings.Default.LampType1 = false;
                LampObject = LampObject_Type2;
                Properties.Settings.Default.LampColor = 0;
            }
            if (rbType1Red.IsChecked.Value)
            {
                LampObject += "_Red";
                Properties.Settings.Default.LampColor = 1;
            }
            if (rbType1Green.IsChecked.Value)
            {
                LampObject += "_Green";
                Properties.Settings.Default.LampColor = 2;
            }
            if (rbType1Amber.IsChecked.Value)
            {
                LampObject += "_Amber";
                Properties.Settings.Default.LampColor = 3;
            }

        }
        /// <summary>
        /// lastDof is set to an x of -1000, so the next camera reading counts as a change even if
        /// the view has not moved. With "Follow view" on, the simulator is switched to the view
        /// named by the item's string form.
        /// </summary>
        private void CbCameras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lastDof = new SIMCONNECT_RECV_CAMERA_6DOF();
            lastDof.fDeltaXMeters = -1000;
            if (simconnect != null && cbCameras.SelectedItem!=null && Properties.Settings.Default.FollowView)
            {
                simconnect.ChangeView(cbCameras.SelectedItem.ToString());
            }
        }
        /// <summary>
        /// masterObjectId changes before the move so later repositioning targets the avatar. The
        /// camera list is reset and locked because avatar mode ignores preset offsets.
        /// </summary>
        private void AvatarModeOn()
        {
            avatarLoopOn = true;
            cbCameras.SelectedIndex = 0;
            cbCameras.IsEnabled = false;
            masterObjectId = avatarObjectId;
            PutLampOnAvatar();
        }
        /// <summary>
        /// Order mirrors AvatarModeOn: the master returns to the user aircraft before the lamp
        /// moves back, and the camera list is unlocked again.
        /// </summary>
        private void AvatarModeOff()
        {
            avatarLoopOn = false;
            masterObjectId = SimConnect.SIMCONNECT_OBJECT_ID_USER;
            PutLampOnMe();
            cbCameras.SelectedIndex = 0;
            cbCameras.IsEnabled = true;
        }


        private void ButtonAllowAvatar_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.AllowAvatarMode = ButtonAllowAvatar.IsChecked;
        }

        #endregion

        #region Hotkeys

        /// <summary>
        /// Unregisters the current hotkeys, rebuilds them from selectedHotkeys, registers them,
        /// then rebuilds the joystick bindings. Called on each successful connection.
        /// </summary>
        private void UpdateHotkeys()
        {
            if (selectedHotkeys != null)
            {
                foreach (var hk in hotkeys)
                {
                    hk.Unregister();
                }
            }
            hotkeys.Clear();
            if (selectedHotkeys != null && selectedHotkeys.hotkeys != null)
            {
                foreach (HotkeyConfig kc in selectedHotkeys.hotkeys)
                {
                    hotkeys.Add(kc.GetHotkey(this));
                }
                foreach (var hk in hotkeys)
                {
                    hk.Register();
                }
            }
            InitActiveJoysticks();
        }
        /// <summary>
        /// Polling stops while the list is rebuilt. Each joystick-bound hotkey is paired with the
        /// first attached device of the same instance GUID, and the 50 ms poll restarts only if at
        /// least one pairing was found.
        /// </summary>
        public void InitActiveJoysticks()
        {
            joystickTimer.Stop();
            activeJoysticks.Clear();
            bool atLeastOne = false;
            foreach (GlobalHotkey hk in hotkeys)
            {
                if (hk.IsJoystickButton())
                {
                    foreach (ActiveJoystick aj in allJoysticks)
                    {
                        if (aj.joystick.Information.InstanceGuid.Equals(hk.GetJoystickGuid()))
                        {
                            activeJoysticks.Add(new ActiveJoystick(aj.joystick, hk));
                            atLeastOne = true;
                            break;
                        }
                    }
                }
            }
            if (atLeastOne)
            {
                joystickTimer.Start();
            }
        }
        /// <summary>
        /// Polls each paired device. A non-repeating binding fires once per press; a repeating one
        /// fires on every tick it is held, about 20 times a second. Any fire or release returns
        /// from the whole tick, so later devices wait for the next tick.
        /// </summary>
        private void JoystickTimer_Tick(object sender, EventArgs e)
        {
            foreach (ActiveJoystick aj in activeJoysticks)
            {
                aj.joystick.GetCurrentState(ref aj.joyState);
                if (aj.ghk != null)
                {
                    int jbut = aj.ghk.GetJoystickButton();
                    if (jbut >= 0)
                    {
                        // activeButton records the button index that fired, so a held
                        // non-repeating button does not fire again until a release sets it back to
                        // -1.
                        if (aj.joyState.Buttons[jbut])
                        {
                            if (aj.ghk.Repeat() || aj.activeButton != jbut)
                            {
                                aj.activeButton = jbut;
                                if (!joystickActionInProgress)
                                {
                                    if (!aj.ghk.Repeat())
                                    {
                                        joystickActionInProgress = true;
                                    }
                                    CallKeyAction(aj.ghk.hkaction);
                                }
                                return;
                            }
                        }
                        else
                        {
                            if (aj.activeButton == jbut)
                            {
                                aj.activeButton = -1;
                                return;
                            }
                        }
                    }
                    // POV bindings compare the configured direction with the DirectInput POV value
                    // (hundredths of a degree). activeButton is shared with buttons and here holds
                    // that direction.
                    if (aj.ghk.GetJoystickPovControl() >= 0)
                    {
                        if (aj.ghk.GetJoystickPovDirection() == aj.joyState.PointOfViewControllers[aj.ghk.GetJoystickPovControl()])
                        {
                            if (!aj.ghk.Repeat())
                            {
                                if (aj.activeButton == aj.ghk.GetJoystickPovDirection())
                                {
                                    // still pressed ==> no action
                                    continue;
                                }
                            }
                            aj.activeButton = aj.ghk.GetJoystickPovDirection();
                            if (!joystickActionInProgress)
                            {
                                if (!aj.ghk.Repeat())
                                {
                                    joystickActionInProgress = true;
                                }
                                CallKeyAction(aj.ghk.hkaction);
                            }
                            return;
                        }
                        else
                        {
                            if (aj.activeButton == aj.ghk.GetJoystickPovDirection())
                            {
                                aj.activeButton = -1;
                                return;
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// The first registered hotkey matching lParam runs its action. While the assign dialog
        /// exists, keyboard hotkeys are also forwarded to it as a key press; joystick bindings are
        /// left to the poll.
        /// </summary>
        private void HandleHotkey(int wParam, int lParam)
        {
            foreach (GlobalHotkey hk in hotkeys)
            {
                if (hk.IsPressed(lParam))
                {
                    CallKeyAction(hk.hkaction);
                    if (hotkeydlg != null)
                    {
                        if (hk.IsJoystickButton())       //No key press, handled in JoystickTimer_Tick() 
                        {
                            return;
                        }
                        hotkeydlg.AssignKeyPress(this, new System.Windows.Forms.KeyEventArgs((System.Windows.Forms.Keys)hk.GetKey()));
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Hotkey actions drive the same controls and click handlers as the mouse, so enabled-state
        /// checks and settings updates stay the same either way.
        /// </summary>
        private void CallKeyAction(HOTKEY_ACTION action)
        {
            switch (action)
            {
                case HOTKEY_ACTION.LAMP_ON:
                    {
                        if (bLampOn.IsEnabled)
                        {
                            BLampOn_Click(null, null);
                        }
                        break;
                    }
                case HOTKEY_ACTION.LAMP_OFF:
                    {
                        if (bLampOff.IsEnabled)
                        {
                            BLampOff_Click(null, null);
                        }
                        break;
                    }
                // Switches on when "Lamp on" is enabled, otherwise calls the lamp-off handler.
                case HOTKEY_ACTION.LAMP_TOGGLE:
                    {
                        if (bLampOn.IsEnabled)
                        {
                            BLampOn_Click(null, null);
                        }
                        else
                        {
                            BLampOff_Click(null, null);
                        }
                        break;
                    }
                case HOTKEY_ACTION.LAMP_FREEZE_TOGGLE:
                    {
                        cbFreezeLamp.IsChecked = !(cbFreezeLamp.IsChecked);
                        CbFreezeLamp_Click(null, null);
                        break;

                    }
                case HOTKEY_ACTION.LAMP_TYPE_TOGGLE:
                    {
                        if (rbType1.IsChecked.Value)
                        {
                            rbType1.IsChecked = false;
                            rbType2.IsChecked = true;
                        }
                        else
                        {
                            rbType1.IsChecked = true;
                            rbType2.IsChecked = false;
                        }
                        RbType_Click(null, null);
                        break;
                    }
                // Cycles White → Red → Green → Amber → White, then RbType_Click rebuilds the name
                // and re-creates an active lamp.
                case HOTKEY_ACTION.LAMP_COLOR_TOGGLE:
                    {
                        if (rbType1White.IsChecked.Value)
                        {

                            rbType1White.IsChecked = false;
                            rbType1Red.IsChecked = true;
                            rbType1Green.IsChecked = false;
                            rbType1Amber.IsChecked = false;
                        }
                        else if (rbType1Red.IsChecked.Value)
                        {

                            rbType1White.IsChecked = false;
                            rbType1Red.IsChecked = false;
                            rbType1Green.IsChecked = true;
                            rbType1Amber.IsChecked = false;
                        }
                        else if (rbType1Green.IsChecked.Value)
                        {

                            rbType1White.IsChecked = false;
                            rbType1Red.IsChecked = false;
                            rbType1Green.IsChecked = false;
                            rbType1Amber.IsChecked = true;
                        }
                        else
                        {
                            rbType1White.IsChecked = true;
                            rbType1Red.IsChecked = false;
                            rbType1Green.IsChecked = false;
                            rbType1Amber.IsChecked = false;
                        }
                        RbType_Click(null, null);
                        break;
                    }
                // Moves to the next camera entry and wraps: with three entries, index 2 goes to 0.
                // The selection change handler then refreshes the lamp position.
                case HOTKEY_ACTION.LAMP_LOCATION_SWITCH:
                    {
                        int index = cbCameras.SelectedIndex + 1;
                        if (index >= cbCameras.Items.Count)
                        {
                            index = 0;
                        }
                        cbCameras.SelectedIndex = index;
                        break;

                    }
            }
            // Cleared after every action, so the joystick guard lasts only for the duration of one
            // call.
            joystickActionInProgress = false;
        }
        /// <summary>
        /// Joystick polling stops so the modal dialog can capture input. Closing the dialog
        /// rebuilds the hotkeys in Hotkeydlg_Closed.
        /// </summary>
        private void BAssignButtons_Click(object sender, RoutedEventArgs e)
        {
            joystickTimer.Stop();
            hotkeydlg = new SelraNex.AssignHotkeys();
            hotkeydlg.Closed += Hotkeydlg_Closed;
            hotkeydlg.Owner = this;
            hotkeydlg.ShowDialog();
        }

        /// <summary>
        /// Unregisters the old live hotkeys, rebuilds and registers them from the bindings the dialog
        /// may have changed, then restarts joystick polling if any binding needs it.
        /// </summary>
        private void Hotkeydlg_Closed(object sender, EventArgs e)
        {
            foreach (var hk in hotkeys)
            {
                hk.Unregister();
            }
            hotkeys.Clear();
            if (selectedHotkeys != null && selectedHotkeys.hotkeys != null)
            {
                foreach (HotkeyConfig kc in selectedHotkeys.hotkeys)
                {
                    hotkeys.Add(kc.GetHotkey(this));
                }
                foreach (var hk in hotkeys)
                {
                    hk.Register();
                }
            }
            InitActiveJoysticks();
        }

        #endregion

        #region Config
        /// <summary>
        /// If a live hotkey already exists for the action, its stored config is replaced in place;
        /// otherwise both the config and the live hotkey are appended. The database is written to
        /// disk either way.
        /// </summary>
        public void AddOrUpdateHotkey(GlobalHotkey hks)
        {
            HotkeyConfig hc = hks.GetConfig();
            bool exists = false;
            foreach (GlobalHotkey ghk in hotkeys)
            {
                if (ghk.hkaction == hks.hkaction)
                {
                    exists = true;
                    for (int i = 0; i < selectedHotkeys.hotkeys.Count; i++)
                    {
                        if (selectedHotkeys.hotkeys[i].action == hc.action)
                        {
                            selectedHotkeys.hotkeys[i] = hc;
                            break;
                        }
                    }
                    break;
                }
            }
            if (!exists)
            {
                selectedHotkeys.hotkeys.Add(hks.GetConfig());
                hotkeys.Add(hks);
            }

            WriteXML();
        }
        /// <summary>
        /// Overwrites the whole XML file with the current database. hotkeyConfigFile is set by
        /// ReadXML, which runs on load.
        /// </summary>
        private void WriteXML()
        {

            if (hotkeyConfigs != null)
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(HotkeyDatabase));
                using (StreamWriter writer = new StreamWriter(hotkeyConfigFile))
                {
                    serializer.Serialize(writer, hotkeyConfigs);
                }
            }
        }

        /// <summary>
        /// Bindings are cleared rather than removed, so each action keeps its slot in both lists
        /// and in the saved file. A live hotkey that is hks itself was already cleared by its
        /// caller, and clearing it again would overwrite the snapshot that Cancel restores.
        /// </summary>
        public void DeleteHotkey(GlobalHotkey hks)
        {
            if (selectedHotkeys == null)
            {
                return;
            }

            foreach (GlobalHotkey ghk in hotkeys)
            {
                if (ghk.hkaction == hks.hkaction)
                {
                    if (ghk != hks) { ghk.Clear(); }
                    break;
                }
            }
            foreach (HotkeyConfig hc in selectedHotkeys.hotkeys)
            {
                if (hc.action == hks.hkaction)
                {
                    hc.Clear();
                    break;
                }
            }

            WriteXML();
        }

        public static string HOTKEYS_KEY = "Global";
        /// <summary>
        /// Builds the config path under the local application-data folder, creating missing
        /// folders. A missing or empty database gets one "Global" entry binding the seven actions
        /// to Ctrl+1 through Ctrl+7.
        /// </summary>
        private void ReadXML()
        {
            hotkeyConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELBETRA_SI");
            if (!Directory.Exists(hotkeyConfigFile))
            {
                Directory.CreateDirectory(hotkeyConfigFile);
            }
            hotkeyConfigFile = Path.Combine(hotkeyConfigFile, "TorleNo");
            if (!Directory.Exists(hotkeyConfigFile))
            {
                Directory.CreateDirectory(hotkeyConfigFile);
            }
            hotkeyConfigFile = Path.Combine(hotkeyConfigFile, "HotkeyConfiguration.xml");

            if (File.Exists(hotkeyConfigFile))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(HotkeyDatabase));
                using (StreamReader reader = new StreamReader(hotkeyConfigFile))
                {
                    hotkeyConfigs = (HotkeyDatabase)serializer.Deserialize(reader);
                }
            }
            if (hotkeyConfigs == null)
            {
                hotkeyConfigs = new HotkeyDatabase();
            }
            if (hotkeyConfigs.acHotkeys == null || hotkeyConfigs.acHotkeys.Count == 0)
            {
                hotkeyConfigs.acHotkeys = new List<AircraftHotkeys>();
                AircraftHotkeys ah = new AircraftHotkeys();
                ah.aircraftId = HOTKEYS_KEY;
                ah.hotkeys = new List<HotkeyConfig>();

                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_ON, "Lamp on", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D1, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_OFF, "Lamp off", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D2, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_TOGGLE, "Lamp on/off toggle", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D3, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_FREEZE_TOGGLE, "Lamp position freeze", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D4, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_TYPE_TOGGLE, "Toggle lamp type", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D5, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_COLOR_TOGGLE, "Toggle light color", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D6, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                ah.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.LAMP_LOCATION_SWITCH, "Cycle locations", HotkeyConstants.CTRL, System.Windows.Forms.Keys.D7, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
                hotkeyConfigs.acHotkeys.Add(ah);
            }
        }

        #endregion

        /// <summary>
        /// The camera list is built when aircraft data arrives, so a new read is requested. Its
        /// reply is handled later by the window hook, after the setting below has been stored.
        /// </summary>
        private void ButtonExternalCams_Click(object sender, RoutedEventArgs e)
        {
            if (simconnect != null)
            {
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AC_DATA, DEFINITIONS.AC_DATA, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            Properties.Settings.Default.IncludeExternalCams = ButtonExternalCams.IsChecked;
        }

        private void ButtonFollowView_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.FollowView = ButtonFollowView.IsChecked;
        }
    }
}
