/*
 * Represents one action's binding: a keyboard modifier and key, a joystick button, or a joystick
 * hat direction. The binding can be registered as a Windows global hotkey and, when marked as a
 * sim key, also as a SimConnect input event. Clear snapshots the binding before capture and Reset
 * restores it. Unregister must run while the fields still describe the registered binding, because
 * it rebuilds the sim input string from them. Assigned gives the grid's readable text and
 * AssignmentEquals detects clashes between rows. Every mutator calls Notify so bound views can
 * refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;
using TorleNo;

namespace SelraNex
{
    /// <summary>
    /// Modifier bits match the Win32 RegisterHotKey flags (MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4,
    /// MOD_WIN 8), so they can be OR-ed together and passed straight through.
    /// </summary>
    public static class HotkeyConstants
    {
        public const int NOMOD = 0x0000;
        public const int ALT = 0x0001;
        public const int CTRL = 0x0002;
        public const int SHIFT = 0x0004;
        public const int WIN = 0x0008;

        //Modifiers:
        public const int REPEAT = 0x0000;
        /// <summary>
        /// MOD_NOREPEAT lies outside the modifier bits, so XOR with a modifier just sets it: 0x0006
        /// ^ 0x4000 = 0x4006.
        /// </summary>
        public const int NOREPEAT = 0x4000;
        /// <summary>
        /// WM_HOTKEY, the message Windows sends to hWnd when a registered hotkey is pressed.
        /// </summary>
        public const int WM_HOTKEY_MSG_ID = 0x0312;

        public static string TRUE = "X";
        public static string FALSE = "-";
    }

    public class GlobalHotkey : INotifyPropertyChanged
    {
        public String Action { get; set; }

        public HOTKEY_ACTION hkaction;
        /// <summary>
        /// Bitmask of HotkeyConstants modifiers; NOMOD (0) means none.
        /// </summary>
        int modifier;
        /// <summary>
        /// Win32 virtual-key code stored as int; 0 means no key is bound.
        /// </summary>
        int key;
        /// <summary>
        /// Either REPEAT (0) or NOREPEAT (0x4000), merged into the modifier flags at registration.
        /// </summary>
        int repeat;
        /// <summary>
        /// Window that receives the hotkey message; it stays IntPtr.Zero when no window is given.
        /// </summary>
        IntPtr hWnd;
        /// <summary>
        /// Registration id taken from the action value, so each action owns one id per window and
        /// Unregister can find it.
        /// </summary>
        int id;
        Guid joystickGuid;
        string joystickName;
        /// <summary>
        /// Button index, or -1 for none. A value from 0 up takes precedence over the hat and
        /// keyboard fields in Assigned and AssignmentEquals.
        /// </summary>
        int joystickButton;
        /// <summary>
        /// Hat index and raw hat direction; the pair counts as a binding only when both are from 0
        /// up.
        /// </summary>
        int joystickPovControl;
        int joystickPovDirection;
        /* We need an "undo" state so the user can Cancel changes */
        int oldmodifier;
        int oldkey;
        Guid oldjoystickGuid;
        string oldjoystickName;
        int oldjoystickButton;
        int oldjoystickPovControl;
        int oldjoystickPovDirection;
        bool oldisSimKey;

        /// <summary>
        /// Shared converter for getSzInputDefinition; Assigned creates its own each time.
        /// </summary>
        System.Windows.Forms.KeysConverter converter = new System.Windows.Forms.KeysConverter();

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Selects SimConnect registration in Register and Unregister in addition to the Windows
        /// hotkey.
        /// </summary>
        bool isSimKey;
        /// <summary>
        /// Client event id taken from MainWindow's counter each time a sim key is registered.
        /// </summary>
        public TorleNo.MainWindow.INPUT_EVENTS attachedEvent;

        /// <summary>
        /// The Window overload exists only to obtain its handle; passing null, as Clone does,
        /// leaves the hotkey with no window.
        /// </summary>
        public GlobalHotkey(HOTKEY_ACTION action, String label, int modifier, System.Windows.Forms.Keys key, int repeat, Guid joyGuid, string joyName, int joyButton, int joyPovControl, int joyPovDirection, bool isSimKey, Window window)
        {
            this.hkaction = action;
            this.Action = label;
            this.modifier = modifier;
            this.key = (int)key;
            this.repeat = repeat;
            if (window != null)
            {
                // WindowInteropHelper returns IntPtr.Zero until the window's native handle exists.
                this.hWnd = new WindowInteropHelper(window).Handle;
            }
            id = (int)action;
            this.joystickGuid = joyGuid;
            this.joystickName = joyName;
            this.joystickButton = joyButton;
            this.joystickPovControl = joyPovControl;
            this.joystickPovDirection = joyPovDirection;
            this.isSimKey = isSimKey;
        }

        /// <summary>
        /// Snapshot of the binding as a HotkeyConfig, with the int key cast back to Keys.
        /// </summary>
        public HotkeyConfig GetConfig()
        {
            return new HotkeyConfig(hkaction, Action, modifier, (System.Windows.Forms.Keys)key, repeat, joystickGuid, joystickName, joystickButton, joystickPovControl, joystickPovDirection, isSimKey);
        }

        /// <summary>
        /// Setting a modifier drops an existing button binding. The check looks only at the button
        /// index, so a hat-only binding keeps its hat fields, and the joystick name is left as it
        /// is.
        /// </summary>
        public void SetModifier(int modifier)
        {
            if (joystickButton >= 0)
            {
                joystickGuid = Guid.Empty;
                joystickButton = -1;
                joystickPovControl = -1;
                joystickPovDirection = -1;
            }
            this.modifier = modifier;
            Notify();
        }

        /// <summary>
        /// Same rule as SetModifier: binding a key drops an existing button binding.
        /// </summary>
        public void SetKey(System.Windows.Forms.Keys key)
        {
            if (joystickButton >= 0)
            {
                joystickGuid = Guid.Empty;
                joystickButton = -1;
                joystickPovControl = -1;
                joystickPovDirection = -1;
            }
            this.key = (int)key;
            Notify();
        }

        /// <summary>
        /// Begins an edit: it copies the binding, sim-key flag included, into the old* fields,
        /// unregisters it while the fields still describe it, and blanks every field.
        /// </summary>
        public void Clear()
        {
            oldisSimKey = isSimKey;
            oldmodifier = this.modifier;
            oldkey = this.key;
            oldjoystickGuid = joystickGuid;
            oldjoystickName = joystickName;
            oldjoystickButton = joystickButton;
            oldjoystickPovControl = joystickPovControl;
            oldjoystickPovDirection = joystickPovDirection;
            Unregister();
            isSimKey = false;
            modifier = HotkeyConstants.NOMOD;
            key = 0;
            joystickGuid = Guid.Empty;
            joystickButton = -1;
            joystickPovControl = -1;
            joystickPovDirection = -1;
            Notify();
        }

        /// <summary>
        /// Button binding: it clears the keyboard fields and leaves the hat fields alone, which
        /// Clear has already set to -1 during capture.
        /// </summary>
        public void SetJoystick(Guid guid, string joyName, int buttonIndex)
        {
            modifier = HotkeyConstants.NOMOD;
            key = 0;
            joystickGuid = guid;
            joystickName = joyName;
            joystickButton = buttonIndex;
            Notify();
        }

        /// <summary>
        /// Hat binding: it clears the keyboard fields and leaves the button index alone.
        /// </summary>
        public void SetJoystick(Guid guid, string joyName, int povIndex, int povDirection)
        {
            modifier = HotkeyConstants.NOMOD;
            key = 0;
            joystickGuid = guid;
            joystickName = joyName;
            joystickPovControl = povIndex;
            joystickPovDirection = povDirection;
            Notify();
        }

        /// <summary>
        /// True for a button or for a complete hat pair, so callers treat hat bindings as joystick
        /// buttons too.
        /// </summary>
        public bool IsJoystickButton()
        {
            if ((joystickButton >= 0) || ((joystickPovDirection >= 0) && (joystickPovControl >= 0)))
            { return true; }
            return false;
        }

        /// <summary>
        /// Restores the fields saved by the last Clear; before any Clear, the old* fields hold
        /// their defaults.
        /// </summary>
        public void Reset()
        {
            this.modifier = oldmodifier;
            this.key = oldkey;
            this.joystickGuid = oldjoystickGuid;
            this.joystickName = oldjoystickName;
            this.joystickButton = oldjoystickButton;
            this.joystickPovControl = oldjoystickPovControl;
            this.joystickPovDirection = oldjoystickPovDirection;
            this.isSimKey = oldisSimKey;
            Notify();
        }

        /// <summary>
        /// Readable binding for the grid, in the order button, then hat, then keyboard. For
        /// example, modifier 0x0006 with key A shows "SHIFT CTRL A", and with isSimKey set shows
        /// "SHIFT CTRL A (Sim)".
        /// </summary>
        public string Assigned
        {
            get
            {
                if (joystickButton >= 0)
                {
                    return joystickName + " Button <" + joystickButton + ">";
                }
                else if ((joystickPovControl >= 0) && (joystickPovDirection >= 0))
                {
                    return joystickName + " POV <" + joystickPovControl + "> DIR <" + joystickPovDirection + ">";
                }
                else
                {
                    string keydef = "";
                    // Only NOMOD, the four single modifiers and Shift combined with one other map
                    // to a prefix; any other mask, such as CTRL|ALT, shows no prefix.
                    switch (modifier)
                    {
                        case HotkeyConstants.NOMOD:
                            keydef = "";
                            break;
                        case HotkeyConstants.CTRL:
                            keydef = "CTRL ";
                            break;
                        case HotkeyConstants.ALT:
                            keydef = "ALT ";
                            break;
                        case HotkeyConstants.SHIFT:
                            keydef = "SHIFT ";
                            break;
                        case HotkeyConstants.WIN:
                            keydef = "WIN ";
                            break;
                        case HotkeyConstants.SHIFT | HotkeyConstants.CTRL:
                            keydef = "SHIFT CTRL ";
                            break;
                        case HotkeyConstants.SHIFT | HotkeyConstants.ALT:
                            keydef = "SHIFT ALT ";
                            break;
                        case HotkeyConstants.SHIFT | HotkeyConstants.WIN:
                            keydef = "SHIFT WIN ";
                            break;
                    }
                    // Comma and period are spelled out; every other key uses the Windows Forms
                    // KeysConverter text.
                    switch ((System.Windows.Forms.Keys)key)
                    {
                        case System.Windows.Forms.Keys.Oemcomma:
                            keydef += "Comma";
                            break;
                        case System.Windows.Forms.Keys.OemPeriod:
                            keydef += "Period";
                            break;
                        default:
                            keydef += new System.Windows.Forms.KeysConverter().ConvertToString((System.Windows.Forms.Keys)key);
                            break;
                    }

                    if (isSimKey) { keydef += " (Sim)"; }

                    return keydef;
                }
            }
            // Ignores writes; the grid binds this column one way.
            set
            {
                //treat as ReadOnly
            }
        }

        /// <summary>
        /// Always unregisters first, because RegisterHotKey fails for an id already in use on the
        /// same window. A sim key is also mapped as a SimConnect input event when a connection
        /// exists. The Windows hotkey is registered in every case, and the return value reports
        /// only that Windows call.
        /// </summary>
        public bool Register()
        {
            Unregister();
            if (isSimKey)
            {
                var sim = MainWindow.Instance.simconnect;
                if (sim != null)
                {
                    // Post-increment gives this hotkey the counter's current id and advances it,
                    // so each registration gets a fresh client event.
                    this.attachedEvent = MainWindow.Instance.currentHotKeyEvent++;
                    sim.MapClientEventToSimEvent(this.attachedEvent, "");

                    // Maps the input string built by getSzInputDefinition (for example
                    // "Ctrl+Shift+A") to the client event on key down, with NOOP on key up, in a
                    // maskable group.
                    sim.MapInputEventToClientEvent(
                        MainWindow.INPUT_GROUPS.HOTKEY_GROUP_0,
                        this.getSzInputDefinition(),
                        this.attachedEvent,
                        1,
                        MainWindow.INPUT_EVENTS.NOOP,
                        1, true);

                    // The group is added, switched on and given the highest maskable priority on
                    // every registration, which repeats harmlessly for later keys.
                    sim.AddClientEventToNotificationGroup(MainWindow.INPUT_GROUPS.HOTKEY_GROUP_0, this.attachedEvent, true);
                    sim.SetInputGroupState(MainWindow.INPUT_GROUPS.HOTKEY_GROUP_0, (uint)LockheedMartin.Prepar3D.SimConnect.SIMCONNECT_STATE.ON); // turn it on
                    sim.SetInputGroupPriority(MainWindow.INPUT_GROUPS.HOTKEY_GROUP_0, LockheedMartin.Prepar3D.SimConnect.SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);
                }
            }
            // XOR merges the repeat flag into the modifiers; with REPEAT (0) the modifiers pass
            // through unchanged.
            if (!RegisterHotKey(hWnd, id, (modifier ^ repeat), key))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when repeat is REPEAT (0), meaning auto-repeat is allowed.
        /// </summary>
        public bool Repeat()
        {
            if (repeat == HotkeyConstants.REPEAT)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the sim input event using a string rebuilt from the current modifier and key, so
        /// it must run before those fields change. The Windows hotkey is released by id either way.
        /// </summary>
        public void Unregister()
        {
            if (isSimKey)
            {
                var sim = MainWindow.Instance.simconnect;
                if (sim != null)
                {
                    sim.RemoveInputEvent(MainWindow.INPUT_GROUPS.HOTKEY_GROUP_0, this.getSzInputDefinition());
                }
            }
            UnregisterHotKey(hWnd, id);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when something is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Setting the flag only notifies; callers re-register to apply the new mode.
        /// </summary>
        public bool IsSimKey { get { return isSimKey; } set { isSimKey = value; Notify(); } }

        /// <summary>
        /// Every change is reported under the single name "all" rather than per property.
        /// </summary>
        public void Notify()
        {
            NotifyPropertyChanged("all");
        }

        /// <summary>
        /// Builds the SimConnect input definition: a modifier prefix, then "+", then a key name,
        /// with the prefix and plus left out when no modifier matches. For example, ALT with
        /// NumPad5 gives "Alt+VK_NUMPAD5".
        /// </summary>
        public string getSzInputDefinition()
        {
            string def = "";
            // Win is always written as VK_LWIN. Masks with three modifiers, and Shift+Ctrl+Win
            // style combinations, have no case and produce no prefix.
            switch (this.modifier)
            {
                case HotkeyConstants.ALT: def += "Alt"; break;
                case HotkeyConstants.CTRL: def += "Ctrl"; break;
                case HotkeyConstants.CTRL | HotkeyConstants.ALT: def += "Alt+Ctrl"; break;
                case HotkeyConstants.SHIFT: def += "Shift"; break;
                case HotkeyConstants.ALT | HotkeyConstants.SHIFT: def += "Alt+Shift"; break;
                case HotkeyConstants.SHIFT | HotkeyConstants.CTRL: def += "Ctrl+Shift"; break;
                case HotkeyConstants.WIN: def += "VK_LWIN"; break;
                case HotkeyConstants.ALT | HotkeyConstants.WIN: def += "Alt+VK_LWIN"; break;
                case HotkeyConstants.CTRL | HotkeyConstants.WIN: def += "Ctrl+VK_LWIN"; break;
                case HotkeyConstants.SHIFT | HotkeyConstants.WIN: def += "Shift+VK_LWIN"; break;
            }

            /* default - use the converter */
            string keyName = converter.ConvertToString(key);

            /* manually convert ones Prepar3d doesn't recognize, and that we want to remap because they are
             * reserved keys in Flashlight, since we're going to intercept
             * any key that matches modifiers. */
            switch (key)
            {
                case ((int)System.Windows.Forms.Keys.Return):
                    keyName = "Enter"; break;
                case ((int)System.Windows.Forms.Keys.Back):
                    keyName = "Backspace"; break;
                case ((int)System.Windows.Forms.Keys.Tab):
                    keyName = "Tab"; break;
                case ((int)System.Windows.Forms.Keys.Space):
                    keyName = "Space"; break;
                case ((int)System.Windows.Forms.Keys.NumPad0):
                    keyName = "VK_NUMPAD0"; break;
                case ((int)System.Windows.Forms.Keys.NumPad1):
                    keyName = "VK_NUMPAD1"; break;
                case ((int)System.Windows.Forms.Keys.NumPad2):
                    keyName = "VK_NUMPAD2"; break;
                case ((int)System.Windows.Forms.Keys.NumPad3):
                    keyName = "VK_NUMPAD3"; break;
                case ((int)System.Windows.Forms.Keys.NumPad4):
                    keyName = "VK_NUMPAD4"; break;
                case ((int)System.Windows.Forms.Keys.NumPad5):
                    keyName = "VK_NUMPAD5"; break;
                case ((int)System.Windows.Forms.Keys.NumPad6):
                    keyName = "VK_NUMPAD6"; break;
                case ((int)System.Windows.Forms.Keys.NumPad7):
                    keyName = "VK_NUMPAD7"; break;
                case ((int)System.Windows.Forms.Keys.NumPad8):
                    keyName = "VK_NUMPAD8"; break;
                case ((int)System.Windows.Forms.Keys.NumPad9):
                    keyName = "VK_NUMPAD9"; break;
                case ((int)System.Windows.Forms.Keys.Oemcomma):
                    keyName = "VK_COMMA"; break;
                case ((int)System.Windows.Forms.Keys.OemPeriod):
                    keyName = "VK_PERIOD"; break;
                case ((int)System.Windows.Forms.Keys.OemMinus):
                    keyName = "VK_MINUS"; break;
                case ((int)System.Windows.Forms.Keys.Oemplus):
                    keyName = "VK_PLUS"; break;
                case ((int)System.Windows.Forms.Keys.OemBackslash):
                    keyName = "VK_BACKSLASH"; break;
                case ((int)System.Windows.Forms.Keys.Add):
                    keyName = "VK_ADD"; break;
                case ((int)System.Windows.Forms.Keys.Subtract):
                    keyName = "VK_SUBTRACT"; break;
                case ((int)System.Windows.Forms.Keys.Divide):
                    keyName = "VK_DIVIDE"; break;
                case ((int)System.Windows.Forms.Keys.Multiply):
                    keyName = "VK_MULTIPLY"; break;
                case ((int)System.Windows.Forms.Keys.Separator):
                    keyName = "VK_SEPARATOR"; break;
            }
            // The "+" separator is added only when a prefix exists, so a key with no modifier is
            // just its name.
            def += (def.Length > 0 ? "+" : "") + keyName;

            return def;
        }

        /// <summary>
        /// Combines the binding fields and the window handle by XOR; joystick fields are not
        /// included.
        /// </summary>
        public override int GetHashCode()
        {
            return modifier ^ repeat ^ key ^ this.hWnd.ToInt32();
        }

        /// <summary>
        /// Matches a WM_HOTKEY lParam, which carries the modifiers in its low word and the virtual
        /// key in its high word. For example, 0x00410002 gives key 0x41 and modifiers 2, which
        /// matches CTRL+A.
        /// </summary>
        public bool IsPressed(int lParam)
        {
            int key = ((lParam >> 16) & 0xFFFF);
            int modifiers = (lParam & 0xFFFF);

            if ((key == this.key) && (modifiers == this.modifier))
            { return true; }
            return false;
        }

        public int GetKey() { return key; }
        public int GetModifier() { return modifier; }
        public int GetJoystickButton() { return joystickButton; }
        public int GetJoystickPovControl() { return joystickPovControl; }
        public int GetJoystickPovDirection() { return joystickPovDirection; }
        public Guid GetJoystickGuid() { return joystickGuid; }

        /// <summary>
        /// Copy with no window handle; key is set in the initializer because the constructor is
        /// given Keys.None.
        /// </summary>
        public GlobalHotkey Clone()
        {
            return new GlobalHotkey(this.hkaction, this.Action, this.modifier, System.Windows.Forms.Keys.None, this.repeat, joystickGuid, joystickName, joystickButton, joystickPovControl, joystickPovDirection, this.isSimKey, null)
            {
                key = this.key
            };
        }

        /* if both hotkeys are joystick buttons and are the same button on
         * the same device, return true */
        public bool AssignmentEquals(GlobalHotkey other)
        {
            // The branch taken depends only on this instance. A button row compares button and
            // device, a hat row compares hat, direction and device, and any other row compares
            // modifier and key, so two blank keyboard rows also count as equal.
            if (joystickButton >= 0)
            {
                if (joystickButton == other.joystickButton)
                {
                    if (joystickGuid.Equals(other.joystickGuid))
                    {
                        return true;
                    }
                }
            }
            else if (joystickPovControl >= 0)
            {
                if (joystickPovControl == other.joystickPovControl)
                {
                    if (joystickPovDirection == other.joystickPovDirection)
                    {
                        if (joystickGuid.Equals(other.joystickGuid))
                        {
                            return true;
                        }
                    }
                }
            }
            else if ((this.modifier == other.modifier) && (this.key == other.key)) { return true; }
            return false;
        }
    }
}
