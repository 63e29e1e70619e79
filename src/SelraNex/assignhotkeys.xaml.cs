/*
 * Drives the hotkey dialog: a grid of the main window's GlobalHotkey objects, where a left click
 * or the Modify button puts one row into capture mode. While capturing, key presses set the row's
 * modifier and key, and a 10 ms timer polls every joystick for a newly pressed button or a
 * deflected hat. Each new assignment strips the same input from any other row that
 * AssignmentEquals reports as matching. Save registers the binding, or deletes it if it is blank,
 * and passes it to MainWindow; Cancel restores the snapshot that Clear took. The context menu
 * switches a keyboard binding between a Windows hotkey and a sim input event.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;
using TorleNo;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace SelraNex
{
    /// <summary>
    /// Interaction logic for AssignHotkeys.xaml
    /// </summary>
    public partial class AssignHotkeys : Window
    {
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and can touch the grid and the
        /// hotkeys directly. It runs only while a row is being captured.
        /// </summary>
        Timer joystickDefTimer;

        /// <summary>
        /// Holds the same GlobalHotkey instances as MainWindow.Instance.hotkeys, since only
        /// references are copied, so edits in the grid change the main window's objects.
        /// </summary>
        public ItemsChangeObservableCollection<GlobalHotkey> hotkeys;

        /// <summary>
        /// True while one row is in capture mode. Key handlers ignore input when it is false, and
        /// bKeyAssign_Click uses it to choose between starting and saving.
        /// </summary>
        public bool assignKeys;
        /// <summary>
        /// Row being edited or targeted by the context menu; null means none. bKeyAssign_Click does
        /// nothing while it is null and sets it back to null after saving.
        /// </summary>
        private GlobalHotkey selectedHotkey;

        public AssignHotkeys()
        {
            InitializeComponent();
            joystickDefTimer = new Timer();
            // 10 ms polling keeps short joystick presses from being missed between ticks.
            joystickDefTimer.Interval = 10;
            joystickDefTimer.Tick += JoystickDefTimer_Tick;
        }

        /// <summary>
        /// Switches the row to a simulator input event. The binding is re-registered under the new
        /// mode only when a keyboard key is set (key 0 means nothing is bound).
        /// </summary>
        private void SimKeyItem_Click(object sender, RoutedEventArgs e)
        {
            selectedHotkey.IsSimKey = true;
            // GetKey returns 0 for joystick-only or blank rows, so those just keep the flag until
            // they are next registered.
            if (selectedHotkey.GetKey() != 0)
            {
                selectedHotkey.Unregister();
                selectedHotkey.Register();
                MainWindow.Instance.AddOrUpdateHotkey(selectedHotkey);
            }

        }

        /// <summary>
        /// Mirror of SimKeyItem_Click: it returns the row to a plain Windows hotkey and
        /// re-registers it if a key is set.
        /// </summary>
        private void NormKeyItem_Click(object sender, RoutedEventArgs e)
        {
            selectedHotkey.IsSimKey = false;
            if (selectedHotkey.GetKey() != 0)
            {
                selectedHotkey.Unregister();
                selectedHotkey.Register();
                MainWindow.Instance.AddOrUpdateHotkey(selectedHotkey);
            }
        }

        /// <summary>
        /// Picks the current row as the target and enables only the menu item that would change its
        /// mode; for example, a sim-key row gets "Normal key" enabled and "Sim key" disabled.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (dgvKeydefs.CurrentItem != null)
            {
                selectedHotkey = (GlobalHotkey)dgvKeydefs.CurrentItem;
                // Joystick rows leave both items as they were the last time the menu opened.
                if (selectedHotkey.IsJoystickButton()) { return; }
                if (selectedHotkey.IsSimKey)
                {
                    ((MenuItem)(((ContextMenu)sender).Items[0])).IsEnabled = false;
                    ((MenuItem)(((ContextMenu)sender).Items[1])).IsEnabled = true;
                }
                else
                {
                    ((MenuItem)(((ContextMenu)sender).Items[0])).IsEnabled = true;
                    ((MenuItem)(((ContextMenu)sender).Items[1])).IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Set on mouse-down so that only a left click edits a row on mouse-up; a right click that
        /// opens the context menu does not.
        /// </summary>
        private bool leftButton;

        private void dgvKeydefs_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) { leftButton = true; }
            else { leftButton = false; }
        }

        /// <summary>
        /// A left click on a row either starts capture for it or saves the capture in progress and
        /// then starts capture on the clicked row.
        /// </summary>
        private void dgvKeydefs_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!leftButton) { return; }
            if (dgvKeydefs.SelectedItem != null)
            {
                System.Console.WriteLine(((GlobalHotkey)dgvKeydefs.CurrentItem).Action);
                System.Console.WriteLine(dgvKeydefs.SelectedIndex + "");
                // Outside capture the clicked row is the target, even if Cancel or the context
                // menu left another row in selectedHotkey.
                if (selectedHotkey == null || !assignKeys) { selectedHotkey = (GlobalHotkey)dgvKeydefs.CurrentItem; }
                // Trace: if nothing is being captured, this call enters capture mode and
                // assignKeys becomes true, so the block below is skipped. If a capture was
                // running, this call saves it and clears selectedHotkey and assignKeys, and the
                // second call starts capture on the clicked row.
                bKeyAssign_Click(null, null);
                if (!assignKeys)
                {
                    selectedHotkey = (GlobalHotkey)dgvKeydefs.CurrentItem;
                    bKeyAssign_Click(null, null);
                }
            }
        }

        /// <summary>
        /// Polls every joystick the main window knows. The first new button press, or the first hat
        /// pushed in any direction, is bound to the row being captured, and the tick then returns,
        /// so at most one input is bound per tick. Capture mode stays on until Save or Cancel.
        /// </summary>
        private void JoystickDefTimer_Tick(object sender, EventArgs e)
        {
            foreach (ActiveJoystick aj in MainWindow.Instance.allJoysticks)
            {
                SharpDX.DirectInput.JoystickState state = new SharpDX.DirectInput.JoystickState();
                aj.joystick.GetCurrentState(ref state);
                // Only buttons that went down since the previous poll come back, so a held button
                // binds once rather than on every tick.
                foreach (int buttonIndex in aj.GetChangedButtons(state))
                {
                    if (state.Buttons[buttonIndex] == true)
                    {
                        // A row that held a keyboard binding still has a Windows hotkey
                        // registered, which is released before the row turns into a joystick
                        // binding.
                        if (!selectedHotkey.IsJoystickButton()) { selectedHotkey.Unregister(); }
                        selectedHotkey.SetJoystick(aj.joystick.Information.InstanceGuid, aj.joystick.Information.InstanceName, buttonIndex);
                        // Clears, unregisters and deletes every other row whose assignment now
                        // equals this one, so one input triggers one action.
                        for (int i = 0; i < hotkeys.Count; i++)
                        {
                            if (hotkeys[i] != selectedHotkey)
                            {
                                if (hotkeys[i].AssignmentEquals(selectedHotkey))
                                {
                                    hotkeys[i].Clear();
                                    MainWindow.Instance.DeleteHotkey(hotkeys[i]);
                                    hotkeys[i].SetModifier(HotkeyConstants.NOMOD);
                                    hotkeys[i].SetKey(Keys.None);
                                    hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                                }
                            }
                        }

                        return;
                    }
                }
                // Hats are read by their current position rather than by change, so a hat held in
                // one direction rebinds on every tick until capture ends.
                for (int pov = 0; pov < aj.joystick.Capabilities.PovCount; pov++)
                {
                    int povValue = state.PointOfViewControllers[pov];
                    // DirectInput reports a centred hat as -1; any value from 0 up is a direction
                    // in hundredths of a degree, for example 9000 for a hat pushed right, and that
                    // raw value is stored.
                    if (povValue >= 0)
                    {
                        // The hat path targets the grid's selected item rather than
                        // selectedHotkey, and it binds nothing unless exactly one cell is
                        // selected.
                        if (((dgvKeydefs.SelectedCells == null) || (dgvKeydefs.SelectedCells.Count != 1))) { return; }
                        GlobalHotkey outhk = (GlobalHotkey)dgvKeydefs.SelectedItem;
                        if (!outhk.IsJoystickButton()) { outhk.Unregister(); }
                        outhk.SetJoystick(aj.joystick.Information.InstanceGuid, aj.joystick.Information.InstanceName, pov, povValue);
                        for (int i = 0; i < hotkeys.Count; i++)
                        {
                            if (hotkeys[i] != outhk)
                            {
                                if (hotkeys[i].AssignmentEquals(outhk))
                                {
                                    hotkeys[i].Clear();
                                    MainWindow.Instance.DeleteHotkey(hotkeys[i]);
                                    hotkeys[i].SetModifier(HotkeyConstants.NOMOD);
                                    hotkeys[i].SetKey(Keys.None);
                                    hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                                }
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Windows Forms key handler with the same rules as Window_PreviewKeyDown, using
        /// KeyEventArgs.KeyCode directly and requiring exactly one selected cell.
        /// </summary>
        public void AssignKeyPress(object sender, KeyEventArgs e)
        {
            /* dgvKeydefs table has no textbox field, so we're abusing the Form's KeyDown */
            if (!assignKeys) { return; }
            if (!((dgvKeydefs.SelectedCells == null) || (dgvKeydefs.SelectedCells.Count != 1)))
            {
                GlobalHotkey temphk = (GlobalHotkey)dgvKeydefs.SelectedItem;
                Keys key = e.KeyCode;
                switch (key)
                {
                    // Ctrl combines only with an earlier Shift (0x0004 | 0x0002 = 0x0006); any
                    // other previous modifier is replaced, so Ctrl then Alt leaves ALT alone.
                    case Keys.ControlKey:
                        if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                        {
                            temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.CTRL);
                        }
                        else
                        {
                            temphk.SetModifier(HotkeyConstants.CTRL);
                        }
                        e.Handled = true;
                        break;
                    case Keys.Menu:
                    case Keys.Alt:
                        if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                        {
                            temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.ALT);
                        }
                        else
                        {
                            temphk.SetModifier(HotkeyConstants.ALT);
                        }
                        e.Handled = true;
                        break;
                    // Shift always starts a new combination, which is why Shift must be pressed
                    // before Ctrl, Alt or Win to combine with them.
                    case Keys.ShiftKey:
                        temphk.SetModifier(HotkeyConstants.SHIFT);
                        e.Handled = true;
                        break;
                    case Keys.LWin:
                        if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                        {
                            temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.WIN);
                        }
                        else
                        {
                            temphk.SetModifier(HotkeyConstants.WIN);
                        }
                        e.Handled = true;
                        break;
                    // Delete wipes the binding; it is left unhandled, so the key event carries on.
                    case Keys.Delete:
                        temphk.SetModifier(HotkeyConstants.NOMOD);
                        temphk.SetKey(Keys.None);
                        temphk.SetJoystick(Guid.Empty, "", -1);
                        break;
                    // Any non-modifier key becomes the key and keeps the modifier already
                    // collected.
                    default:
                        temphk.SetKey(e.KeyCode);
                        break;
                }
                for (int i = 0; i < hotkeys.Count; i++)
                {
                    if (hotkeys[i] != temphk)
                    {
                        if (hotkeys[i].AssignmentEquals(temphk))
                        {
                            hotkeys[i].Clear();
                            MainWindow.Instance.DeleteHotkey(hotkeys[i]);
                            hotkeys[i].SetModifier(HotkeyConstants.NOMOD);
                            hotkeys[i].SetKey(Keys.None);
                            hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the grid source once the grid is loaded, by copying the main window's hotkey
        /// references into an observable collection so row changes can reach the display.
        /// </summary>
        private void dgvKeydefs_Loaded(object sender, RoutedEventArgs e)
        {
            hotkeys = new ItemsChangeObservableCollection<GlobalHotkey>();
            foreach (GlobalHotkey ghk in MainWindow.Instance.hotkeys)
            {
                hotkeys.Add(ghk);
            }
            ICollectionView dvHotkeys = CollectionViewSource.GetDefaultView(hotkeys);
            (sender as DataGrid).ItemsSource = dvHotkeys;
            dgvKeydefs.Columns[0].Width = 140;
            dgvKeydefs.Columns[1].Width = 240;
        }

        /// <summary>
        /// Toggles capture for selectedHotkey. Starting blanks the row and keeps a snapshot for
        /// undo. Saving registers the new binding and hands it to MainWindow, or deletes the
        /// binding if neither a key nor a joystick input was set.
        /// </summary>
        private void bKeyAssign_Click(object sender, RoutedEventArgs e)
        {
            if (selectedHotkey == null) { return; }
            if (assignKeys)
            {
                bKeyAssign.Content = "Modify";
                bCancelKeyMod.IsEnabled = false;
                assignKeys = false;
                joystickDefTimer.Stop();
                // A binding is kept if it has a key or a joystick button or hat; a row with only a
                // modifier counts as blank and is deleted.
                if (selectedHotkey.GetKey() != 0 || selectedHotkey.IsJoystickButton())
                {
                    // Joystick rows already released their Windows hotkey when they were captured,
                    // so only keyboard rows are unregistered here.
                    if (!selectedHotkey.IsJoystickButton()) { selectedHotkey.Unregister(); }
                    selectedHotkey.Register();
                    MainWindow.Instance.AddOrUpdateHotkey(selectedHotkey);
                }
                else
                {
                    selectedHotkey.Unregister();
                    MainWindow.Instance.DeleteHotkey(selectedHotkey);
                }
                // Called at the end of both Save and Cancel, after the main joystick timer was
                // stopped when capture began.
                MainWindow.Instance.InitActiveJoysticks();
                // Clearing the target makes the next click or Modify act on whatever row is
                // current at that time.
                selectedHotkey = null;
            }
            else
            {
                assignKeys = true;
                bCancelKeyMod.IsEnabled = true;
                bKeyAssign.Content = "Save";
                // Clear saves the old binding into the undo fields and unregisters it before
                // blanking, which is what lets Cancel restore it.
                selectedHotkey.Clear();
                MainWindow.Instance.DeleteHotkey(selectedHotkey);
                // The main joystick timer is stopped while this dialog's timer reads the
                // joysticks.
                MainWindow.Instance.joystickTimer.Stop();
                joystickDefTimer.Start();
            }
        }

        /// <summary>
        /// Leaves capture without saving and restores the current row from the snapshot taken by
        /// Clear, registering and saving it again; it does nothing outside capture mode.
        /// </summary>
        private void bCancelKeyMod_Click(object sender, RoutedEventArgs e)
        {
            if (assignKeys)
            {
                assignKeys = false;
                joystickDefTimer.Stop();
                bKeyAssign.Content = "Modify";
                bCancelKeyMod.IsEnabled = false;
                if (dgvKeydefs.CurrentItem != null)
                {
                    GlobalHotkey temphk = (GlobalHotkey)dgvKeydefs.CurrentItem;
                    temphk.Reset();
                    // Capture unregistered the binding and cleared its saved entry, so a restored
                    // binding is registered and saved again, as Save does.
                    if (temphk.GetKey() != 0 || temphk.IsJoystickButton())
                    {
                        temphk.Register();
                        MainWindow.Instance.AddOrUpdateHotkey(temphk);
                    }
                }
                MainWindow.Instance.InitActiveJoysticks();
            }
        }

        private void bClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// WPF key handler used during capture. It accepts only the left-hand Ctrl, Alt, Shift and
        /// Win as modifiers; right-hand ones fall to the default branch and become the key itself.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!assignKeys || selectedHotkey == null) { return; }
            // Edits the grid's current item and relies on that being the row capture started on.
            GlobalHotkey temphk = (GlobalHotkey)dgvKeydefs.CurrentItem;
            // With Alt held, WPF reports Key.System and gives the real key in SystemKey.
            System.Windows.Input.Key key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case System.Windows.Input.Key.LeftCtrl:
                    if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                    {
                        temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.CTRL);
                    }
                    else
                    {
                        temphk.SetModifier(HotkeyConstants.CTRL);
                    }
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.LeftAlt:
                    if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                    {
                        temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.ALT);
                    }
                    else
                    {
                        temphk.SetModifier(HotkeyConstants.ALT);
                    }
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.LeftShift:
                    temphk.SetModifier(HotkeyConstants.SHIFT);
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.LWin:
                    if (temphk.GetModifier() == HotkeyConstants.SHIFT)
                    {
                        temphk.SetModifier(HotkeyConstants.SHIFT | HotkeyConstants.WIN);
                    }
                    else
                    {
                        temphk.SetModifier(HotkeyConstants.WIN);
                    }
                    e.Handled = true;
                    break;
                case System.Windows.Input.Key.Delete:
                    temphk.SetModifier(HotkeyConstants.NOMOD);
                    temphk.SetKey(Keys.None);
                    temphk.SetJoystick(Guid.Empty, "", -1);
                    break;
                default:
                    // Converts the WPF key to a Win32 virtual-key code so it fits the Windows
                    // Forms Keys value stored in GlobalHotkey.
                    temphk.SetKey((Keys)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key));
                    // Handled, so an arrow, Enter or Tab does not also move the grid's row or focus.
                    e.Handled = true;
                    break;
            }
            // Same clash sweep as in the joystick path, run after every key, including Delete.
            for (int i = 0; i < hotkeys.Count; i++)
            {
                if (hotkeys[i] != temphk)
                {
                    if (hotkeys[i].AssignmentEquals(temphk))
                    {
                        hotkeys[i].Clear();
                        MainWindow.Instance.DeleteHotkey(hotkeys[i]);
                        hotkeys[i].SetModifier(HotkeyConstants.NOMOD);
                        hotkeys[i].SetKey(Keys.None);
                        hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                    }
                }
            }
        }
    }
}
