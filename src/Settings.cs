/*
 * A settings dialog plus static fields holding the browser path, server port, status history
 * length in hours and message lifetime in days. CheckSettings replaces an empty path or an invalid
 * port with built-in defaults; the constructor copies the static values into the text boxes and
 * shows the form. OK validates each field in turn and writes all four back only if every check
 * passes, while Cancel hides the form and leaves the fields unchanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JalraRa
{
    public class Settings : System.Windows.Forms.Form
        {
        /// <summary>
        /// Shared across the program; the two numeric defaults come from the Device class.
        /// </summary>
        public static string BrowserPath="";
        public static string ServerPort = "";
        public static uint HistoryPeriodHours=Device.DefaultHistoryPeriodHours;
        public static uint MessageLifetimeDays=Device.DefaultMessageLifetimeDays;

        const string DefaultBrowserPath = "c:\\programme\\internet explorer\\iexplore.exe";
        const string DefaultServerPort = "1023";


        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button bOK;
        private System.Windows.Forms.Label lBrowserPath;
        private System.Windows.Forms.TextBox tBrowserPath;
        private System.Windows.Forms.TextBox tServerPort;
        private System.Windows.Forms.Label lServerPort;
        private System.Windows.Forms.Button bCancel;
        private System.Windows.Forms.TextBox tHistoryPeriod;
        private System.Windows.Forms.Label lHistoryPeriod;
        private System.Windows.Forms.TextBox tMessageLifetime;
        private System.Windows.Forms.Label lMessageLifetime;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.bOK = new System.Windows.Forms.Button();
            this.lBrowserPath = new System.Windows.Forms.Label();
            this.tBrowserPath = new System.Windows.Forms.TextBox();
            this.tServerPort = new System.Windows.Forms.TextBox();
            this.lServerPort = new System.Windows.Forms.Label();
            this.bCancel = new System.Windows.Forms.Button();
            this.tHistoryPeriod = new System.Windows.Forms.TextBox();
            this.lHistoryPeriod = new System.Windows.Forms.Label();
            this.tMessageLifetime = new System.Windows.Forms.TextBox();
            this.lMessageLifetime = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // bOK
            // 
            this.bOK.Location = new System.Drawing.Point(216, 264);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(128, 32);
            this.bOK.TabIndex = 0;
            this.bOK.Text = "OK";
            this.bOK.UseVisualStyleBackColor = true;
            this.bOK.Click += new System.EventHandler(this.bOK_Click);
            // 
            // lBrowserPath
            // 
            this.lBrowserPath.Location = new System.Drawing.Point(16, 32);
            this.lBrowserPath.Name = "lBrowserPath";
            this.lBrowserPath.Size = new System.Drawing.Size(328, 16);
            this.lBrowserPath.TabIndex = 1;
            this.lBrowserPath.Text = "Browser Pfad";
            this.lBrowserPath.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tBrowserPath
            // 
            this.tBrowserPath.Location = new System.Drawing.Point(16, 48);
            this.tBrowserPath.Name = "tBrowserPath";
            this.tBrowserPath.Size = new System.Drawing.Size(328, 20);
            this.tBrowserPath.TabIndex = 2;
            this.tBrowserPath.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // tServerPort
            // 
            this.tServerPort.Location = new System.Drawing.Point(144, 104);
            this.tServerPort.Name = "tServerPort";
            this.tServerPort.Size = new System.Drawing.Size(72, 20);
            this.tServerPort.TabIndex = 4;
            this.tServerPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lServerPort
            // 
            this.lServerPort.Location = new System.Drawing.Point(144, 88);
            this.lServerPort.Name = "lServerPort";
            this.lServerPort.Size = new System.Drawing.Size(72, 14);
            this.lServerPort.TabIndex = 3;
            this.lServerPort.Text = "Server Port";
            this.lServerPort.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // bCancel
            // 
            this.bCancel.Location = new System.Drawing.Point(16, 264);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(128, 32);
            this.bCancel.TabIndex = 5;
            this.bCancel.Text = "Abbrechen";
            this.bCancel.UseVisualStyleBackColor = true;
            this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
            // 
            // tHistoryPeriod
            // 
            this.tHistoryPeriod.Location = new System.Drawing.Point(144, 160);
            this.tHistoryPeriod.Name = "tHistoryPeriod";
            this.tHistoryPeriod.Size = new System.Drawing.Size(72, 20);
            this.tHistoryPeriod.TabIndex = 7;
            this.tHistoryPeriod.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lHistoryPeriod
            // 
            this.lHistoryPeriod.Location = new System.Drawing.Point(16, 144);
            this.lHistoryPeriod.Name = "lHistoryPeriod";
            this.lHistoryPeriod.Size = new System.Drawing.Size(328, 16);
            this.lHistoryPeriod.TabIndex = 6;
            this.lHistoryPeriod.Text = "Länge der Status Historie in Stunden";
            this.lHistoryPeriod.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tMessageLifetime
            // 
            this.tMessageLifetime.Location = new System.Drawing.Point(144, 216);
            this.tMessageLifetime.Name = "tMessageLifetime";
            this.tMessageLifetime.Size = new System.Drawing.Size(72, 20);
            this.tMessageLifetime.TabIndex = 9;
            this.tMessageLifetime.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lMessageLifetime
            // 
            this.lMessageLifetime.Location = new System.Drawing.Point(16, 200);
            this.lMessageLifetime.Name = "lMessageLifetime";
            this.lMessageLifetime.Size = new System.Drawing.Size(328, 16);
            this.lMessageLifetime.TabIndex = 8;
            this.lMessageLifetime.Text = "Lebenszeit der Nachrichten in Tagen";
            this.lMessageLifetime.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(362, 311);
            this.Controls.Add(this.tMessageLifetime);
            this.Controls.Add(this.lMessageLifetime);
            this.Controls.Add(this.tHistoryPeriod);
            this.Controls.Add(this.lHistoryPeriod);
            this.Controls.Add(this.bCancel);
            this.Controls.Add(this.tServerPort);
            this.Controls.Add(this.lServerPort);
            this.Controls.Add(this.tBrowserPath);
            this.Controls.Add(this.lBrowserPath);
            this.Controls.Add(this.bOK);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Settings";
            this.Text = "Einstellungen";
            this.ResumeLayout(false);
            this.PerformLayout();
            }
        #endregion
        
        public Settings()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            tServerPort.Text = ServerPort;
            tBrowserPath.Text = BrowserPath;
            tHistoryPeriod.Text = HistoryPeriodHours.ToString();
            tMessageLifetime.Text = MessageLifetimeDays.ToString();

            // The form shows itself modelessly, so constructing it is enough to open it.
            this.Show();
            }

        /// <summary>
        /// Port text that does not parse, e.g. "abc", counts as 0 and is replaced by 1023, as is
        /// anything outside 1 to 65535; the hour and day values are not checked here.
        /// </summary>
        public static void CheckSettings()
            {
            if (BrowserPath=="") BrowserPath=DefaultBrowserPath;

            long l;
            try
                {
                l = System.Convert.ToInt64(ServerPort);
                }
            catch
                {
                    l = 0;
                }

            if (l < 1 || l > 65535)
                ServerPort = DefaultServerPort;

            }


        /// <summary>
        /// Each failed check puts a replacement value into its text box, shows a message and
        /// returns with the form still open and nothing stored, so the user must press OK again to
        /// accept the corrected value.
        /// </summary>
        private void bOK_Click(object sender, System.EventArgs e)
            {
            long l;
            uint Hours, Days;

            if (tBrowserPath.Text == "")
                {
                MessageBox.Show("Es wird der Standardpfad für den Browser eingesetzt !");
                tBrowserPath.Text = DefaultBrowserPath;
                return ;
                }
            try
            {
                l = System.Convert.ToInt64(tServerPort.Text);
            }
            catch
            {
                l = 0;
            }
            if (l < 1 || l > 65535)
                {
                MessageBox.Show("Es wird der Standardpfad für den Server Port eingesetzt !");
                tServerPort.Text = DefaultServerPort;
                return;
                }

            try
                {
                // Text that is not a non-negative whole number, e.g. "-5", makes the conversion
                // throw, counts as 0 and brings in the default.
                Hours =System.Convert.ToUInt32(tHistoryPeriod.Text);
                }
            catch
                {
                Hours = 0;
                }

            if (Hours < 1)
                {
                MessageBox.Show("Es wird der Standardwert für die Länge der Status Historie eingesetzt !");
                tHistoryPeriod.Text = Device.DefaultHistoryPeriodHours.ToString();
                return;
                }
            // Values above the Device limit are cut down to the limit rather than rejected.
            if (Hours > Device.HistoryPeriodHoursLimit)
                {
                MessageBox.Show("Die Länge der Status Historie wurde begrenzt !");
                tHistoryPeriod.Text = Device.HistoryPeriodHoursLimit.ToString();
                return;
                }

            try
                {
                Days = System.Convert.ToUInt32(tMessageLifetime.Text);
                }
            catch
                {
                Days = 0;
                }

            if (Days < 1)
                {
                MessageBox.Show("Es wird der Standardwert für die Lebenszeit der Nachrichten eingesetzt !");
                tMessageLifetime.Text = Device.DefaultMessageLifetimeDays.ToString();
                return;
                }
            if (Days > Device.MessageLifetimeDaysLimit)
                {
                MessageBox.Show("Die Lebenszeit der Nachrichten wurde begrenzt !");
                tMessageLifetime.Text = Device.MessageLifetimeDaysLimit.ToString();
                return;
                }

            // Reached only when all checks passed; the port is kept as its entered text, not as
            // the parsed number.
            ServerPort = tServerPort.Text;
            HistoryPeriodHours = Hours;
            MessageLifetimeDays = Days;
            BrowserPath = tBrowserPath.Text;

            this.Hide();
            }

        /// <summary>
        /// Hides without copying the text boxes back, so the static values stay as they were.
        /// </summary>
        private void bCancel_Click(object sender, System.EventArgs e)
            {
            this.Hide();

            }
    }
}
