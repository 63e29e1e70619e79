/*
 * Holds one hotkey binding as plain public fields: the action it triggers, a repeat count, a
 * keyboard modifier and key, and an optional joystick button or POV direction. The fields are kept
 * so they can later be turned into a live GlobalHotkey for a given window. HotkeyDatabase groups
 * one global set with a list of per-aircraft sets.
 */
using TorleNo;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

namespace SelraNex
{
    public class HotkeyConfig
    {
        public string Label;
        public HOTKEY_ACTION action; //Action type for this config.
        public int modifier;//Global modifier.
        public Keys key;//Global key
        public int repeat;//How many times to repeat the action when this hotkey is pressed.

        //joystick config.
        public Guid joystickGuid = Guid.Empty;//Global GUID
        public string joystickName;
        /// <summary>
        /// -1 means no button, POV control or POV direction is bound. The field initializers give a
        /// new config from the parameterless constructor these values, and Clear resets to them.
        /// </summary>
        public int joystickButton = -1;
        public int joystickPovControl = -1;
        public int joystickPovDirection = -1;
        /// <summary>
        /// Copied to GlobalHotkey unchanged; Clear resets it to false.
        /// </summary>
        public bool isSimKey;

        public HotkeyConfig() { }

        public HotkeyConfig(HOTKEY_ACTION action, string label, int modifier, Keys key, int repeat, Guid joystickGuid, string joystickName, int joystickButton, int joystickPovControl, int joystickPovDirection, bool isSimKey)
        {
            this.action = action;
            this.Label = label;
            this.modifier = modifier;
            this.key = key;
            this.repeat = repeat;
            this.joystickGuid = joystickGuid;
            this.joystickName = joystickName;
            this.joystickButton = joystickButton;
            this.joystickPovControl = joystickPovControl;
            this.joystickPovDirection = joystickPovDirection;
            this.isSimKey = isSimKey;
        }

        /// <summary>
        /// Unbinds every keyboard and joystick input but keeps action, Label, repeat and
        /// joystickName, so the config still names what it would trigger.
        /// </summary>
        public void Clear()
        {
            this.isSimKey = false;
            this.modifier = 0;
            this.key = Keys.None;
            this.joystickGuid = Guid.Empty;
            this.joystickButton = -1;
            this.joystickPovControl = -1;
            this.joystickPovDirection = -1;
        }

        /// <summary>
        /// Passes each field and the window straight through. The config keeps no reference to the
        /// hotkey it creates, so each call builds a new one.
        /// </summary>
        public GlobalHotkey GetHotkey(Window window)
        {
            return new GlobalHotkey(action, Label, modifier, key, repeat, joystickGuid, joystickName, joystickButton, joystickPovControl, joystickPovDirection, isSimKey, window);
        }
    }

    public class HotkeyDatabase
    {
        /// <summary>
        /// Starts null, as does acHotkeys below; both must be assigned before anything reads them.
        /// </summary>
        public AircraftHotkeys globalHotkeys = null; // AircraftHotkeys representing global hotkeys
        public List<AircraftHotkeys> acHotkeys = null; // List of aircraft-specific AircraftHotkeys

        public HotkeyDatabase() { }
    }
}
