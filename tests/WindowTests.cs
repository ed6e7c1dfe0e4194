/*
 * Exercises the forms without a user: the main window is shown and polled until a status sent over
 * UDP appears in its device grid, the data file is saved and loaded back, Settings is filled
 * through its text boxes and OK button, and Selection is closed from its own Shown handler.
 * Controls are looked up by name with Find, which searches nested controls and throws when none
 * matches.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using JalraRa.DeviceStandIn;
using Xunit;

namespace JalraRa.Tests
{
    public class WindowTests : TestBase
    {
        private static T Find<T>(Form form, string Name) where T : Control
        {
            return (T)form.Controls.Find(Name, true)[0];
        }

        [Fact]
        public void MainWindowShowsTheLatestStatusAfterAReport()
        {
            new Device(Identity, "Nord", "pw");
            // The device and port are saved to the data file and then cleared, so the window can
            // only get them by loading that file when it is built.
            Settings.ServerPort = Port.ToString();
            JalraRa.SaveData();
            Device.DeviceList.Clear();
            Settings.ServerPort = "";

            JalraRa Window = new JalraRa();
            Window.Show();
            // The client is made here rather than by StartServer, as the window is expected to
            // start the server on the saved port.
            Client = new UdpClient("127.0.0.1", Port);
            uint Now = DevicePackets.Now();
            SendStatus(Now);
            DataGridView Grid = Find<DataGridView>(Window, "dgDevices");
            // Polls for up to 50 × 100 ms, five seconds, with DoEvents letting the UI thread
            // handle the update, until column 3 of row 0 is no longer empty.
            for (int i = 0; i < 50 && DataGridMethods.GetStringValue(Grid, 0, 3) == ""; i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            object[] Shown = { Grid[0, 0].Value, Grid[1, 0].Value, Grid[3, 0].Value, Grid[4, 0].Value, Grid[8, 0].Value };
            Window.Close();

            // Columns 0, 1, 3, 4 and 8 are expected to hold identity, name, report time, sender
            // address and network number.
            Assert.Equal(new[] { "7", "Nord", Methodes.ImportGarnovoTimestamp(Now).ToString(), "127.0.0.1", "26201" }, Shown);

            // A grid that lets the user add rows keeps its new-row placeholder last.
            Grid = new DataGridView();
            Grid.Columns.Add("Name", "Name");
            // AllowUserToAddRows is on by default, so the added row gets index 0 and its name in
            // the header cell while the placeholder moves to index 1.
            Assert.Equal(0, DataGridMethods.AddDataGridViewRow(Grid, "Nord"));
            Assert.Equal(new object[] { "Nord", false, true }, new object[] { Grid.Rows[0].HeaderCell.Value, Grid.Rows[0].IsNewRow, Grid.Rows[1].IsNewRow });
        }

        [Fact]
        public void DataFileBringsDevicesHistoryMessagesAndSettingsBack()
        {
            Device device = new Device(Identity, "Nord", "pw");
            device.DeviceStatusHistory.Add(new DeviceStatus(1234) { GeoPositionLatitude = 52520008 });
            device.AdminMessages.Add(new AdminMessage() { Message = "Hallo" });
            Settings.BrowserPath = "/usr/bin/firefox";
            Settings.ServerPort = "4000";
            Settings.HistoryPeriodHours = 5;
            Settings.MessageLifetimeDays = 30;
            JalraRa.SaveData();
            // Everything is cleared before LoadData so that each asserted value has to come from
            // the file.
            Device.DeviceList.Clear();
            Settings.BrowserPath = Settings.ServerPort = "";
            Settings.HistoryPeriodHours = Settings.MessageLifetimeDays = 0;

            JalraRa.LoadData();

            Device Loaded = (Device)Device.DeviceList[0];
            // The last two settings come back as uint, hence 5u and 30u.
            Assert.Equal(new object[] { Identity, "Nord", "pw", 52520008, "Hallo", "/usr/bin/firefox", "4000", 5u, 30u },
                new object[] { Loaded.Identity, Loaded.Name, Loaded.Password, Loaded.GetLastDeviceStatus().GeoPositionLatitude,
                    Loaded.GetLatestMessage(), Settings.BrowserPath, Settings.ServerPort, Settings.HistoryPeriodHours, Settings.MessageLifetimeDays });
        }

        [Fact]
        public void CheckSettingsPutsDefaultsAndTheDialogTakesValidValues()
        {
            Settings.BrowserPath = "";
            // 70000 lies above the UDP port range; like the non-number below, it is replaced by
            // 1023, and the empty browser path by the default.
            Settings.ServerPort = "70000";
            Settings.CheckSettings();
            Assert.Equal(new[] { "c:\\programme\\internet explorer\\iexplore.exe", "1023" }, new[] { Settings.BrowserPath, Settings.ServerPort });
            Settings.ServerPort = "kein Port";
            Settings.CheckSettings();
            Assert.Equal("1023", Settings.ServerPort);

            Settings Dialog = new Settings();
            Find<TextBox>(Dialog, "tBrowserPath").Text = "/usr/bin/firefox";
            Find<TextBox>(Dialog, "tServerPort").Text = "4000";
            Find<TextBox>(Dialog, "tHistoryPeriod").Text = "5";
            Find<TextBox>(Dialog, "tMessageLifetime").Text = "30";
            // PerformClick runs the OK handler without showing the dialog, and that handler stores
            // the four fields in Settings.
            Find<Button>(Dialog, "bOK").PerformClick();
            Dialog.Dispose();

            Assert.Equal(new object[] { "/usr/bin/firefox", "4000", 5u, 30u },
                new object[] { Settings.BrowserPath, Settings.ServerPort, Settings.HistoryPeriodHours, Settings.MessageLifetimeDays });
        }

        [Fact]
        public void SelectionHandsBackTheChosenValue()
        {
            Selection Dialog = new Selection("Gerät", new ArrayList { "Nord", "Süd" }, 200, "");
            // The index is changed and the form hidden inside Shown, which ends ShowDialog; the
            // test expects OK with the second item.
            Dialog.Shown += delegate
            {
                Find<ComboBox>(Dialog, "cSel").SelectedIndex = 1;
                Dialog.Hide();
            };
            Assert.Equal(new object[] { DialogResult.OK, "Süd", 1 }, new object[] { Dialog.ShowDialog(), Dialog.GetSelectedValue(), Dialog.GetSelectedIndex() });
            Dialog.Dispose();

            // The first item is shown from the start, and only the user's pick of it in the list confirms it.
            Dialog = new Selection("Gerät", new[] { "Nord", "Süd" }, 200);
            Assert.Equal(new object[] { DialogResult.None, -1 }, new object[] { Dialog.DialogResult, Dialog.GetSelectedIndex() });
            Dialog.Shown += delegate
            {
                // OnSelectionChangeCommitted is protected, so it is invoked through reflection to
                // raise the event a user's pick would, with the first item still selected.
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Find<ComboBox>(Dialog, "cSel"), new object[] { EventArgs.Empty });
                Dialog.Hide();
            };
            Assert.Equal(new object[] { DialogResult.OK, "Nord", 0 }, new object[] { Dialog.ShowDialog(), Dialog.GetSelectedValue(), Dialog.GetSelectedIndex() });
            Dialog.Dispose();
        }
    }
}
