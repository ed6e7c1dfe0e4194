/*
 * Main window that shows the configured devices with their latest status and message, one device's
 * status history, and an event list. The constructor loads the saved devices and settings, builds
 * the columns and rows, starts the UDP server and then the one-second timer. Edits to identity,
 * name or password rebuild Device.DeviceList from the table. Each tick copies newly received
 * status, messages and event lines into the grids. Every access to devices from this window takes
 * the lock on Device.DeviceList, which the receive side also holds. Closing the window stops the
 * timer, writes devices and settings to DataFilePath and stops the server.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace JalraRa
{
    public class JalraRa : System.Windows.Forms.Form
    {
        /// <summary>
        /// Per-user application data folder; LoadData and SaveData read and write this file in one
        /// fixed order.
        /// </summary>
        public static string DataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalraRa.dat");

        const int ColIdentity = 0;
        const int ColName = 1;
        const int ColPassword = 2;
        const int ColStatus = 3;
        /// <summary>
        /// Time, IP address, longitude and latitude, plus network, LAC and cell for each channel.
        /// With two channels this gives 4 + 6 = 10 columns, and ColMessage becomes 3 + 10 = 13.
        /// </summary>
        const int StatusColumnCount = 4 + 3 * (int)Device.WlChannelCount;
        /// <summary>
        /// Must match the column order built in the constructor: three device columns, then the
        /// status block, then four message columns.
        /// </summary>
        const int ColMessage = ColStatus + StatusColumnCount;
        const int MessageColumnCount = 4;

        /// <summary>
        /// Device whose history fills dgHistory; it is null until one is chosen, so bClearHistory
        /// does nothing before that.
        /// </summary>
        Device HistoryDevice;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridView dgDevices;
        private System.Windows.Forms.Button bAddDevice;
        private System.Windows.Forms.Button bRemoveDevice;
        private System.Windows.Forms.Button bDeleteMessage;
        private System.Windows.Forms.Button bPosition;
        private System.Windows.Forms.Button bSettings;
        private System.Windows.Forms.Button bHistory;
        private System.Windows.Forms.Button bClearHistory;
        private System.Windows.Forms.Label lHistory;
        private System.Windows.Forms.DataGridView dgHistory;
        private System.Windows.Forms.Label lEvents;
        private System.Windows.Forms.ListBox lbEvents;
        private System.Windows.Forms.Timer tRefresh;

        #region Vom Windows Form-Designer generierter Code

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.dgDevices = new System.Windows.Forms.DataGridView();
            this.bAddDevice = new System.Windows.Forms.Button();
            this.bRemoveDevice = new System.Windows.Forms.Button();
            this.bDeleteMessage = new System.Windows.Forms.Button();
            this.bPosition = new System.Windows.Forms.Button();
            this.bSettings = new System.Windows.Forms.Button();
            this.bHistory = new System.Windows.Forms.Button();
            this.bClearHistory = new System.Windows.Forms.Button();
            this.lHistory = new System.Windows.Forms.Label();
            this.dgHistory = new System.Windows.Forms.DataGridView();
            this.lEvents = new System.Windows.Forms.Label();
            this.lbEvents = new System.Windows.Forms.ListBox();
            this.tRefresh = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dgDevices)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgHistory)).BeginInit();
            this.SuspendLayout();
            // 
            // dgDevices
            // 
            this.dgDevices.AllowUserToAddRows = false;
            this.dgDevices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.dgDevices.Location = new System.Drawing.Point(16, 16);
            this.dgDevices.Name = "dgDevices";
            this.dgDevices.Size = new System.Drawing.Size(1248, 264);
            this.dgDevices.TabIndex = 0;
            this.dgDevices.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgDevices_CellEndEdit);
            // 
            // bAddDevice
            // 
            this.bAddDevice.Location = new System.Drawing.Point(16, 288);
            this.bAddDevice.Name = "bAddDevice";
            this.bAddDevice.Size = new System.Drawing.Size(128, 32);
            this.bAddDevice.TabIndex = 1;
            this.bAddDevice.Text = "Gerät hinzufügen";
            this.bAddDevice.UseVisualStyleBackColor = true;
            this.bAddDevice.Click += new System.EventHandler(this.bAddDevice_Click);
            // 
            // bRemoveDevice
            // 
            this.bRemoveDevice.Location = new System.Drawing.Point(152, 288);
            this.bRemoveDevice.Name = "bRemoveDevice";
            this.bRemoveDevice.Size = new System.Drawing.Size(128, 32);
            this.bRemoveDevice.TabIndex = 2;
            this.bRemoveDevice.Text = "Gerät entfernen";
            this.bRemoveDevice.UseVisualStyleBackColor = true;
            this.bRemoveDevice.Click += new System.EventHandler(this.bRemoveDevice_Click);
            // 
            // bDeleteMessage
            // 
            this.bDeleteMessage.Location = new System.Drawing.Point(288, 288);
            this.bDeleteMessage.Name = "bDeleteMessage";
            this.bDeleteMessage.Size = new System.Drawing.Size(128, 32);
            this.bDeleteMessage.TabIndex = 3;
            this.bDeleteMessage.Text = "Nachricht löschen";
            this.bDeleteMessage.UseVisualStyleBackColor = true;
            this.bDeleteMessage.Click += new System.EventHandler(this.bDeleteMessage_Click);
            // 
            // bPosition
            // 
            this.bPosition.Location = new System.Drawing.Point(424, 288);
            this.bPosition.Name = "bPosition";
            this.bPosition.Size = new System.Drawing.Size(128, 32);
            this.bPosition.TabIndex = 4;
            this.bPosition.Text = "Position anzeigen";
            this.bPosition.UseVisualStyleBackColor = true;
            this.bPosition.Click += new System.EventHandler(this.bPosition_Click);
            // 
            // bSettings
            // 
            this.bSettings.Location = new System.Drawing.Point(560, 288);
            this.bSettings.Name = "bSettings";
            this.bSettings.Size = new System.Drawing.Size(128, 32);
            this.bSettings.TabIndex = 5;
            this.bSettings.Text = "Einstellungen";
            this.bSettings.UseVisualStyleBackColor = true;
            this.bSettings.Click += new System.EventHandler(this.bSettings_Click);
            // 
            // bHistory
            // 
            this.bHistory.Location = new System.Drawing.Point(16, 336);
            this.bHistory.Name = "bHistory";
            this.bHistory.Size = new System.Drawing.Size(128, 32);
            this.bHistory.TabIndex = 6;
            this.bHistory.Text = "Historie anzeigen";
            this.bHistory.UseVisualStyleBackColor = true;
            this.bHistory.Click += new System.EventHandler(this.bHistory_Click);
            // 
            // bClearHistory
            // 
            this.bClearHistory.Location = new System.Drawing.Point(152, 336);
            this.bClearHistory.Name = "bClearHistory";
            this.bClearHistory.Size = new System.Drawing.Size(128, 32);
            this.bClearHistory.TabIndex = 7;
            this.bClearHistory.Text = "Historie löschen";
            this.bClearHistory.UseVisualStyleBackColor = true;
            this.bClearHistory.Click += new System.EventHandler(this.bClearHistory_Click);
            // 
            // lHistory
            // 
            this.lHistory.Location = new System.Drawing.Point(288, 344);
            this.lHistory.Name = "lHistory";
            this.lHistory.Size = new System.Drawing.Size(400, 16);
            this.lHistory.TabIndex = 8;
            this.lHistory.Text = "Historie";
            // 
            // dgHistory
            // 
            this.dgHistory.AllowUserToAddRows = false;
            this.dgHistory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.dgHistory.Location = new System.Drawing.Point(16, 376);
            this.dgHistory.Name = "dgHistory";
            this.dgHistory.ReadOnly = true;
            this.dgHistory.Size = new System.Drawing.Size(864, 304);
            this.dgHistory.TabIndex = 9;
            // 
            // lEvents
            // 
            this.lEvents.Location = new System.Drawing.Point(896, 344);
            this.lEvents.Name = "lEvents";
            this.lEvents.Size = new System.Drawing.Size(368, 16);
            this.lEvents.TabIndex = 10;
            this.lEvents.Text = "Ereignisse";
            // 
            // lbEvents
            // 
            this.lbEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lbEvents.HorizontalScrollbar = true;
            this.lbEvents.Location = new System.Drawing.Point(896, 376);
            this.lbEvents.Name = "lbEvents";
            this.lbEvents.Size = new System.Drawing.Size(368, 304);
            this.lbEvents.TabIndex = 11;
            // 
            // tRefresh
            // 
            this.tRefresh.Interval = 1000;
            this.tRefresh.Tick += new System.EventHandler(this.tRefresh_Tick);
            // 
            // JalraRa
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1280, 696);
            this.Controls.Add(this.lbEvents);
            this.Controls.Add(this.lEvents);
            this.Controls.Add(this.dgHistory);
            this.Controls.Add(this.lHistory);
            this.Controls.Add(this.bClearHistory);
            this.Controls.Add(this.bHistory);
            this.Controls.Add(this.bSettings);
            this.Controls.Add(this.bPosition);
            this.Controls.Add(this.bDeleteMessage);
            this.Controls.Add(this.bRemoveDevice);
            this.Controls.Add(this.bAddDevice);
            this.Controls.Add(this.dgDevices);
            this.Name = "JalraRa";
            this.Text = "JalraRa";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.JalraRa_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.dgDevices)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgHistory)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        public JalraRa()
        {
            InitializeComponent();

            // Data is loaded before the server starts, because the server port comes from the
            // loaded settings.
            LoadData();
            Settings.CheckSettings();

            DataGridMethods.AddDataGridViewColumn(dgDevices, "Identity", "Identität", 72);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "Name", "Name", 100);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "Password", "Passwort", 80);
            AddStatusColumns(dgDevices);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "MessageSource", "Quelle", 110);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "MessageSourceAddress", "Absender", 100);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "MessageTime", "Nachricht Zeit", 130);
            DataGridMethods.AddDataGridViewColumn(dgDevices, "Message", "Nachricht", 300);
            // Only identity, name and password stay editable; status and message cells are filled
            // by code.
            for (int Col = ColStatus; Col < dgDevices.ColumnCount; Col++)
                dgDevices.Columns[Col].ReadOnly = true;
            // The history grid has only the status block, starting at column 0.
            AddStatusColumns(dgHistory);

            foreach (Device device in Device.DeviceList)
            {
                int Row = DataGridMethods.AddDataGridViewRow(dgDevices, "");
                DataGridMethods.SetCellValue(dgDevices, Row, ColIdentity, device.Identity.ToString());
                DataGridMethods.SetCellValue(dgDevices, Row, ColName, device.Name);
                DataGridMethods.SetCellValue(dgDevices, Row, ColPassword, device.Password);
                ShowStatus(dgDevices, Row, ColStatus, device.GetLastDeviceStatus());
            }

            // A changed port takes effect at the next start.
            Network.StartServer(Convert.ToInt32(Settings.ServerPort));
            // The timer starts last, after all rows exist, so its first tick finds a complete
            // table.
            tRefresh.Enabled = true;
        }

        /// <summary>
        /// Reads the devices with their history and messages, and the settings, from DataFilePath.
        /// </summary>
        public static void LoadData()
        {
            // Without a file, the device list and the settings stay as they are.
            if (!File.Exists(DataFilePath))
                return;
            using (FileStream Stream = File.OpenRead(DataFilePath))
            {
                BinaryFormatter Formatter = new BinaryFormatter();
                // Objects are read in the order SaveData wrote them, so changing one side without
                // the other breaks loading of existing files. AddRange appends to whatever the
                // list already holds.
                Device.DeviceList.AddRange((ArrayList)Formatter.Deserialize(Stream));
                Settings.BrowserPath = (string)Formatter.Deserialize(Stream);
                Settings.ServerPort = (string)Formatter.Deserialize(Stream);
                Settings.HistoryPeriodHours = (uint)Formatter.Deserialize(Stream);
                Settings.MessageLifetimeDays = (uint)Formatter.Deserialize(Stream);
            }
        }

        public static void SaveData()
        {
            // Creates the application data folder if it does not exist yet, because File.Create
            // needs it.
            Directory.CreateDirectory(Path.GetDirectoryName(DataFilePath));
            using (FileStream Stream = File.Create(DataFilePath))
            {
                BinaryFormatter Formatter = new BinaryFormatter();
                // Only the device list is locked, because the receive side changes it while the
                // window is open.
                lock (Device.DeviceList)
                {
                    Formatter.Serialize(Stream, Device.DeviceList);
                }
                Formatter.Serialize(Stream, Settings.BrowserPath);
                Formatter.Serialize(Stream, Settings.ServerPort);
                Formatter.Serialize(Stream, Settings.HistoryPeriodHours);
                Formatter.Serialize(Stream, Settings.MessageLifetimeDays);
            }
        }

        /// <summary>
        /// The column order here matches the order of Values in ShowStatus.
        /// </summary>
        private static void AddStatusColumns(DataGridView Grid)
        {
            DataGridMethods.AddDataGridViewColumn(Grid, "StatusTime", "Zeit", 130);
            DataGridMethods.AddDataGridViewColumn(Grid, "IpAddress", "IP Adresse", 100);
            for (int Channel = 0; Channel < Device.WlChannelCount; Channel++)
            {
                DataGridMethods.AddDataGridViewColumn(Grid, "NetworkNumber" + Channel, "Netz " + Channel, 64);
                DataGridMethods.AddDataGridViewColumn(Grid, "CellLac" + Channel, "LAC " + Channel, 56);
                DataGridMethods.AddDataGridViewColumn(Grid, "CellId" + Channel, "Zelle " + Channel, 80);
            }
            DataGridMethods.AddDataGridViewColumn(Grid, "Longitude", "Länge", 80);
            DataGridMethods.AddDataGridViewColumn(Grid, "Latitude", "Breite", 80);
        }

        private static string Degrees(int Millionths, IFormatProvider Format)
        {
            // Example: 52500000 gives 52.5 and 13404954 gives 13.404954. Trailing zeros are
            // dropped, and the decimal separator comes from Format.
            return (Millionths / 1000000.0).ToString("0.######", Format);
        }

        /// <summary>
        /// Fills StatusColumnCount cells from Col onward. A null Status leaves every value null,
        /// which clears the cells.
        /// </summary>
        private static void ShowStatus(DataGridView Grid, int Row, int Col, DeviceStatus Status)
        {
            string[] Values = new string[StatusColumnCount];
            if (Status != null)
            {
                int i = 0;
                Values[i++] = Status.GetTimestamp().ToString();
                Values[i++] = Status.IpAddress;
                for (int Channel = 0; Channel < Device.WlChannelCount; Channel++)
                {
                    Values[i++] = Status.NetworkNumber[Channel].ToString();
                    Values[i++] = Status.CellLac[Channel].ToString();
                    Values[i++] = Status.CellId[Channel].ToString();
                }
                Values[i++] = Degrees(Status.GeoPositionLongitude, CultureInfo.CurrentCulture);
                Values[i] = Degrees(Status.GeoPositionLatitude, CultureInfo.CurrentCulture);
            }
            for (int i = 0; i < StatusColumnCount; i++)
                DataGridMethods.SetCellValue(Grid, Row, Col + i, Values[i]);
        }

        /// <summary>
        /// The four message cells turn orange while GetDeviceAlert is true, and Color.Empty sets
        /// them back.
        /// </summary>
        private void ShowMessage(int Row, Device device)
        {
            DataGridMethods.SetCellValue(dgDevices, Row, ColMessage, device.GetLatestMessageSourceChannel());
            DataGridMethods.SetCellValue(dgDevices, Row, ColMessage + 1, device.GetLatestMessageSourceAddress());
            DataGridMethods.SetCellValue(dgDevices, Row, ColMessage + 2, device.GetLatestMessageTimestampString());
            DataGridMethods.SetCellValue(dgDevices, Row, ColMessage + 3, device.GetLatestMessage());
            for (int Col = ColMessage; Col < ColMessage + MessageColumnCount; Col++)
                DataGridMethods.SetCellColor(dgDevices, Row, Col, device.GetDeviceAlert() ? Color.Orange : Color.Empty);
        }

        private void ShowHistory()
        {
            // Rows are cleared first, so with no chosen device the grid stays empty.
            dgHistory.Rows.Clear();
            if (HistoryDevice == null)
                return;
            lHistory.Text = "Historie " + HistoryDevice.Name;
            // Walks from GetLastDeviceStatus until GetNextDeviceStatus returns null. Every caller
            // holds the lock on Device.DeviceList while this runs.
            for (DeviceStatus Status = HistoryDevice.GetLastDeviceStatus(); Status != null; Status = HistoryDevice.GetNextDeviceStatus())
            {
                ShowStatus(dgHistory, DataGridMethods.AddDataGridViewRow(dgHistory, ""), 0, Status);
            }
        }

        /// <summary>
        /// Maps a table row to the device with the same identity and gives null when no device
        /// matches. Every caller holds the lock on Device.DeviceList.
        /// </summary>
        private Device FindDevice(int Row)
        {
            long Identity = DataGridMethods.GetLongValue(dgDevices, Row, ColIdentity);
            foreach (Device device in Device.DeviceList)
            {
                if (device.Identity == Identity)
                    return device;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the device list from the table: every row whose identity is a number from 1 to
        /// uint.MaxValue becomes a device; known devices keep their history and messages.
        /// </summary>
        internal void UpdateDeviceList()
        {
            // The whole rebuild runs under one lock, so a received message is handled either
            // before the rebuild or after it.
            lock (Device.DeviceList)
            {
                Device.StartUpdateDeviceList();
                for (int Row = 0; Row < dgDevices.RowCount; Row++)
                {
                    long Identity = DataGridMethods.GetLongValue(dgDevices, Row, ColIdentity);
                    // Rows whose identity is zero, negative or above uint.MaxValue are skipped, so
                    // they get no device and, in the second pass, empty status cells.
                    if (Identity >= 1 && Identity <= uint.MaxValue)
                        new Device((uint)Identity, DataGridMethods.GetStringValue(dgDevices, Row, ColName), DataGridMethods.GetStringValue(dgDevices, Row, ColPassword));
                }
                // The second pass refreshes status cells, because a changed identity can point a
                // row at another device or at none.
                for (int Row = 0; Row < dgDevices.RowCount; Row++)
                {
                    Device device = FindDevice(Row);
                    ShowStatus(dgDevices, Row, ColStatus, device == null ? null : device.GetLastDeviceStatus());
                }
            }
        }

        private void dgDevices_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only the editable columns 0 to 2 trigger a rebuild.
            if (e.ColumnIndex <= ColPassword)
                UpdateDeviceList();
        }

        private void bAddDevice_Click(object sender, EventArgs e)
        {
            int Row = DataGridMethods.AddDataGridViewRow(dgDevices, "");
            // The new row gets a device only when its identity edit ends with a valid number,
            // through CellEndEdit.
            DataGridMethods.BeginEdit(dgDevices, Row, ColIdentity);
        }

        private void bRemoveDevice_Click(object sender, EventArgs e)
        {
            // Rebuilds only when rows were actually removed.
            if (DataGridMethods.RemoveDataGridViewSelectedRows(dgDevices))
                UpdateDeviceList();
        }

        private void bDeleteMessage_Click(object sender, EventArgs e)
        {
            // Acts on the row of the current cell; ShowMessage then shows whatever
            // GetLatestMessage returns after the deletion.
            int Row = dgDevices.CurrentCellAddress.Y;
            lock (Device.DeviceList)
            {
                Device device = FindDevice(Row);
                if (device != null)
                {
                    device.DeleteLatestMessage();
                    ShowMessage(Row, device);
                }
            }
        }

        private void bPosition_Click(object sender, EventArgs e)
        {
            DeviceStatus Status = null;
            // The status is fetched under the lock, but the browser starts outside it so receiving
            // is not held up.
            lock (Device.DeviceList)
            {
                Device device = FindDevice(dgDevices.CurrentCellAddress.Y);
                if (device != null)
                    Status = device.GetLastDeviceStatus();
            }
            // Invariant culture keeps a dot as the decimal point in the URL; for example, latitude
            // 52500000 gives mlat=52.5.
            if (Status != null)
                Process.Start(Settings.BrowserPath, "https://www.openstreetmap.org/?mlat=" + Degrees(Status.GeoPositionLatitude, CultureInfo.InvariantCulture) + "&mlon=" + Degrees(Status.GeoPositionLongitude, CultureInfo.InvariantCulture));
        }

        private void bSettings_Click(object sender, EventArgs e)
        {
            new Settings();
        }

        private void bHistory_Click(object sender, EventArgs e)
        {
            ArrayList Devices;
            ArrayList Names = new ArrayList();
            lock (Device.DeviceList)
            {
                // The copy keeps the selected index pointing at the same device even if the list
                // changes while the dialog is open. The lock is not held during the modal dialog.
                Devices = new ArrayList(Device.DeviceList);
                foreach (Device device in Devices)
                    Names.Add(device.Name);
            }
            Selection DeviceSelection = new Selection("Gerät für die Historie", Names, 200, "");
            // A negative selected index means nothing was chosen, and the current history stays.
            if (DeviceSelection.ShowDialog() == DialogResult.OK && DeviceSelection.GetSelectedIndex() >= 0)
            {
                HistoryDevice = (Device)Devices[DeviceSelection.GetSelectedIndex()];
                lock (Device.DeviceList)
                {
                    ShowHistory();
                }
            }
        }

        private void bClearHistory_Click(object sender, EventArgs e)
        {
            if (HistoryDevice == null)
                return;
            lock (Device.DeviceList)
            {
                // Clearing and redrawing happen under one lock.
                HistoryDevice.ClearHistory();
                ShowHistory();
            }
        }

        private void tRefresh_Tick(object sender, EventArgs e)
        {
            // Timestamp and TimestampValid are passed by reference to every
            // NewDeviceStatusReceived call in this tick.
            DateTime Timestamp = DateTime.MinValue;
            bool TimestampValid = false;

            lock (Device.DeviceList)
            {
                // Runs before the rows are drawn, so the rows show the state after CheckLifetimes.
                Device.CheckLifetimes();
                for (int Row = 0; Row < dgDevices.RowCount; Row++)
                {
                    Device device = FindDevice(Row);
                    if (device == null)
                        continue;
                    // Status cells are rewritten only when NewDeviceStatusReceived reports new
                    // data, while message cells are rewritten on every tick.
                    if (device.NewDeviceStatusReceived(1, ref Timestamp, ref TimestampValid))
                        ShowStatus(dgDevices, Row, ColStatus, device.GetLastDeviceStatus());
                    ShowMessage(Row, device);
                }
                if (HistoryDevice != null && HistoryDevice.NewDeviceStatusReceived(2, ref Timestamp, ref TimestampValid))
                    ShowHistory();
                // Copying and clearing happen under the same lock the receive side uses, so no
                // event line is lost between the two steps.
                lbEvents.Items.AddRange(DeviceControl.EventLines.ToArray());
                DeviceControl.EventLines.Clear();
            }
        }

        private void JalraRa_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer stops first, so no tick runs during or after saving.
            tRefresh.Enabled = false;
            SaveData();
            // StopServer closes the socket, which ends the receive loop.
            Network.StopServer();
        }
    }
}
