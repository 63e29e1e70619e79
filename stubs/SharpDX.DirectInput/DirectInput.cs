/*
 * STAND-IN for SharpDX.DirectInput, the joystick library. Joysticks are devices that are not
 * rebuilt here, so this file holds only the members TorleNo calls. No device is ever attached:
 * GetDevices finds none, so the program runs with no joystick bindings, as on a machine without
 * joysticks. JoystickState is sized as DirectInput fills it (128 buttons, 4 hats, centred hat -1).
 */
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// Device classes that the program enumerates one by one.
    /// </summary>
    public enum DeviceType
    {
        Joystick
    }

    public enum DeviceEnumerationFlags
    {
        AttachedOnly
    }

    public class DirectInput
    {
        public IList<DeviceInstance> GetDevices(DeviceType deviceClass, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
    }

    public class Capabilities
    {
        public int PovCount { get; set; }
    }

    public class DeviceProperties
    {
        public int JoystickId { get; set; }
    }

    public class Joystick
    {
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
            Information = new DeviceInstance { InstanceGuid = deviceGuid };
        }

        public Capabilities Capabilities { get; } = new Capabilities();
        public DeviceProperties Properties { get; } = new DeviceProperties();
        public DeviceInstance Information { get; }

        public void Acquire() { }

        /// <summary>
        /// Leaves the state as it is: nothing is pressed on a device that isn't there.
        /// </summary>
        public void GetCurrentState(ref JoystickState joystickState) { }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; } = new bool[128];
        public int[] PointOfViewControllers { get; } = new int[] { -1, -1, -1, -1 };
    }
}
