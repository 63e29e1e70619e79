/*
 * Checks hotkey storage and joystick input. A HotkeyDatabase holding a keyboard binding and a
 * joystick binding must survive an XmlSerializer round trip field by field. HotkeyConfig.Clear
 * must drop every input binding while keeping the action, label, repeat and joystick name.
 * ActiveJoystick.GetChangedButtons must report only buttons that went down since the previous
 * state it saw. The joystick tests run on the SharpDX.DirectInput stub, whose JoystickState holds
 * 128 buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using SelraNex;
using SharpDX.DirectInput;
using TorleNo;
using Xunit;

namespace TorleNo.Tests
{
    public class HotkeyTests
    {
        /// <summary>
        /// A fixed non-empty GUID, so a joystick binding differs from the Guid.Empty used by the
        /// keyboard binding and set by Clear.
        /// </summary>
        private static readonly Guid Stick = new Guid("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");

        [Fact]
        public void DatabaseRoundTripsThroughXml()
        {
            HotkeyDatabase db = new HotkeyDatabase();
            // The arguments run: action, label, modifier, key, repeat, joystick GUID, joystick
            // name, button, POV control, POV direction and isSimKey, as the asserts below read
            // them back.
            db.acHotkeys = new List<AircraftHotkeys> { new AircraftHotkeys { aircraftId = "Global", hotkeys = new List<HotkeyConfig>
            {
                new HotkeyConfig(HOTKEY_ACTION.LAMP_ON, "Lamp on", (int)HotkeyConstants.CTRL, Keys.D1, 16384, Guid.Empty, "", -1, -1, -1, true),
                new HotkeyConfig(HOTKEY_ACTION.LAMP_COLOR_TOGGLE, "Toggle light color", 0, Keys.None, 1, Stick, "Throttle", 7, 1, 9000, false),
            } } };

            XmlSerializer serializer = new XmlSerializer(typeof(HotkeyDatabase));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, db);
            HotkeyDatabase back = (HotkeyDatabase)serializer.Deserialize(new StringReader(writer.ToString()));

            AircraftHotkeys global = Assert.Single(back.acHotkeys);
            Assert.Equal("Global", global.aircraftId);
            // globalHotkeys is never set, so it is expected to come back null rather than as an
            // empty list.
            Assert.Null(back.globalHotkeys);
            Assert.Collection(global.hotkeys,
                key =>
                {
                    Assert.Equal(HOTKEY_ACTION.LAMP_ON, key.action);
                    Assert.Equal("Lamp on", key.Label);
                    Assert.Equal(HotkeyConstants.CTRL, key.modifier);
                    Assert.Equal(Keys.D1, key.key);
                    Assert.Equal(16384, key.repeat);
                    Assert.Equal(Guid.Empty, key.joystickGuid);
                    Assert.Equal(-1, key.joystickButton);
                    Assert.True(key.isSimKey);
                },
                stick =>
                {
                    Assert.Equal(HOTKEY_ACTION.LAMP_COLOR_TOGGLE, stick.action);
                    Assert.Equal(Keys.None, stick.key);
                    Assert.Equal(Stick, stick.joystickGuid);
                    Assert.Equal("Throttle", stick.joystickName);
                    Assert.Equal(new[] { 7, 1, 9000 }, new[] { stick.joystickButton, stick.joystickPovControl, stick.joystickPovDirection });
                    Assert.False(stick.isSimKey);
                });
        }

        [Fact]
        public void ClearUnbindsInputsButKeepsWhatItTriggers()
        {
            HotkeyConfig config = new HotkeyConfig(HOTKEY_ACTION.LAMP_TOGGLE, "Lamp on/off toggle", (int)HotkeyConstants.SHIFT, Keys.F5, 3, Stick, "Stick", 2, 0, 18000, true);

            config.Clear();

            Assert.Equal(HOTKEY_ACTION.LAMP_TOGGLE, config.action);
            Assert.Equal("Lamp on/off toggle", config.Label);
            Assert.Equal(3, config.repeat);
            Assert.Equal("Stick", config.joystickName);
            Assert.Equal(0, config.modifier);
            Assert.Equal(Keys.None, config.key);
            Assert.Equal(Guid.Empty, config.joystickGuid);
            Assert.Equal(new[] { -1, -1, -1 }, new[] { config.joystickButton, config.joystickPovControl, config.joystickPovDirection });
            Assert.False(config.isSimKey);
        }

        private static JoystickState Pressed(params int[] buttons)
        {
            JoystickState state = new JoystickState();
            // Only the listed indices are set; 127 is the last of the 128 buttons.
            foreach (int b in buttons) { state.Buttons[b] = true; }
            return state;
        }

        [Fact]
        public void JoystickReportsEachPressOnce()
        {
            ActiveJoystick joy = new ActiveJoystick(new Joystick(new DirectInput(), Stick));

            // Each call is compared with the state from the call before. {3} reports 3. {3, 5,
            // 127} reports only 5 and 127, in ascending order, since 3 is still held.
            Assert.Equal(new[] { 3 }, joy.GetChangedButtons(Pressed(3)));
            Assert.Equal(new[] { 5, 127 }, joy.GetChangedButtons(Pressed(3, 5, 127)));
            // A release is not reported; pressing again after it is.
            Assert.Empty(joy.GetChangedButtons(Pressed(5)));
            Assert.Equal(new[] { 3 }, joy.GetChangedButtons(Pressed(3, 5)));
        }

        [Fact]
        public void JoystickWithoutStoredStateReportsAllHeldButtons()
        {
            // With no stored state there is nothing to compare against, so every held button, 0
            // and 64, counts as newly pressed. A null Joystick is accepted here.
            ActiveJoystick joy = new ActiveJoystick(null) { joyState = null };

            Assert.Equal(new[] { 0, 64 }, joy.GetChangedButtons(Pressed(0, 64)));
        }
    }
}
