/*
 * The actions a hotkey can trigger; MainWindow.CallKeyAction dispatches on them, GlobalHotkey uses
 * the value as its registration id, and HotkeyConfiguration.xml stores them by name.
 */
namespace TorleNo
{
    public enum HOTKEY_ACTION
    {
        LAMP_ON,
        LAMP_OFF,
        LAMP_TOGGLE,
        LAMP_FREEZE_TOGGLE,
        LAMP_TYPE_TOGGLE,
        LAMP_COLOR_TOGGLE,
        LAMP_LOCATION_SWITCH
    }
}
