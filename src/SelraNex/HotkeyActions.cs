/*
 * Tracks per-device joystick state so that button presses can be detected as they happen, and
 * pairs an aircraft id with a list of hotkey configurations. A poller gets a fresh JoystickState
 * and passes it to GetChangedButtons. That call compares the new state with the stored one, then
 * replaces the stored state, so each press is reported once.
 */
using LockheedMartin.Prepar3D.SimConnect;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

namespace SelraNex
{
    public class ActiveJoystick
    {
        /* wrapper class to track joystick state of a specific device */
        public SharpDX.DirectInput.Joystick joystick;
        public GlobalHotkey ghk;
        /// <summary>
        /// Starts as a default state with no buttons down, so any button already held at the first
        /// poll is reported as a new press.
        /// </summary>
        public SharpDX.DirectInput.JoystickState joyState = new SharpDX.DirectInput.JoystickState();
        /// <summary>
        /// Both indexes start at -1, the value used across this code for "no button" or "no hat".
        /// </summary>
        public int activeButton;
        public int activePov;

        public ActiveJoystick(SharpDX.DirectInput.Joystick joy)
        {
            joystick = joy;
            activeButton = -1;
            activePov = -1;
        }

        public ActiveJoystick(SharpDX.DirectInput.Joystick joy, GlobalHotkey ghk)
        {
            joystick = joy;
            this.ghk = ghk;
            activeButton = -1;
            activePov = -1;
        }

        /* gathers new joystick state and compares it with existing state, returning 
         * a collection of changed, activated buttons. If called a second time quickly,
         * it will return an empty collection because button status will not have changed. */
        public List<int> GetChangedButtons(SharpDX.DirectInput.JoystickState newState)
        {
            List<int> changedButtons = new List<int>();
            // Only buttons that are down now and were not down in the stored state are collected.
            // For example, if button 3 is held across two calls, the first call returns [3] and
            // the second returns [].
            for (int i = 0; i < newState.Buttons.Length; i++)
            {
                if (newState.Buttons[i] == true)
                {
                    if (this.joyState == null || newState.Buttons[i] != this.joyState.Buttons[i])
                    {
                        changedButtons.Add(i);
                    }
                }
            }
            // Storing the new state is what makes the next call report only fresh presses, so the
            // same ActiveJoystick should be polled from one place at a time.
            this.joyState = newState;
            return changedButtons;
        }
    }

    /// <summary>
    /// Pairs an aircraft id with the hotkey configurations stored for it.
    /// </summary>
    public class AircraftHotkeys
    {
        public string aircraftId;
        public List<HotkeyConfig> hotkeys;

        public AircraftHotkeys()
        {
            
        }
    }

    public class HotkeyActions
    {
        public HotkeyActions()
        {
        }
    }
}
