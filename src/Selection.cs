/*
 * A small fixed dialog showing a headline and a combo box of choices; picking an entry stores its
 * text and index and ends the dialog with DialogResult.OK. The caller then reads the choice
 * through GetSelectedValue and GetSelectedIndex, which keep "" and -1 until the user picks
 * something.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JalraRa
{
    public class Selection : System.Windows.Forms.Form
    {
    string SelectedValue = "";
        int SelectedIndex = -1;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox cSel;
        private System.Windows.Forms.Label lSel;
        public Selection()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Preselects the first entry when there is one; the control widths follow SelectionWidth
        /// and the form width adds both side margins, e.g. 200 + 16 * 2 + 6 = 238 with the
        /// designer's left offset of 16.
        /// </summary>
        public Selection(string Headline, string[] Values,  int SelectionWidth)
        {
 	
            InitializeComponent();

            lSel.Text = Headline ;
   
            for(int i=0; i < Values.Length ; i ++) {
                cSel.Items.Add(Values[i]);
		   	}
            if (cSel.Items.Count > 0)
            {
                cSel.SelectedIndex = 0;
            }
            cSel.Width = SelectionWidth ;
            lSel.Width = SelectionWidth;
            // Besonderheit C# Funktion Width einer Form ist Aussenmaß inkl. Rand  !!!
            Width = SelectionWidth + cSel.Left * 2 + 6;
            }
        /// <summary>
        /// Unlike the array overload, nothing is preselected; Text puts initial text into the combo
        /// box instead.
        /// </summary>
        public Selection(string Headline, ArrayList Values,  int SelectionWidth, string Text)
        {
 	
            InitializeComponent();

            lSel.Text = Headline;

		    for(int i=0; i < Values.Count; i ++) {
                cSel.Items.Add(Values[i].ToString());
		    }
            cSel.Width = SelectionWidth ;
            cSel.Text = Text;
            lSel.Width = SelectionWidth;
            // Besonderheit C# Funktion Width einer Form ist Aussenmaß inkl. Rand  !!!
            Width = SelectionWidth + cSel.Left * 2 + 6;

            }

		public string GetSelectedValue() {
		    return SelectedValue;
		    }

		public int GetSelectedIndex() {
		    return SelectedIndex ;
		    }


        /// <summary>
        /// Wired to both SelectedIndexChanged and SelectionChangeCommitted; whichever call arrives
        /// second finds the form already hidden and returns at the Visible check.
        /// </summary>
        private void cSel_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (!Visible) return; // the preselection in a constructor is no choice
            SelectedValue = cSel.Text;
            SelectedIndex = cSel.SelectedIndex;

            DialogResult = DialogResult.OK; // diese Zeile bewirkt das die Form, die die Funktion aufrief, 
                                              // sofort abbricht und die Form schliesst

            Visible = false;
            }

        /// <summary>
        /// Die verwendeten Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }


        #region Vom Windows Form-Designer generierter Code
        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Selection));
            this.cSel = new System.Windows.Forms.ComboBox();
            this.lSel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cSel
            // 
            this.cSel.FormattingEnabled = true;
            this.cSel.Location = new System.Drawing.Point(16, 32);
            this.cSel.Name = "cSel";
            this.cSel.Size = new System.Drawing.Size(184, 21);
            this.cSel.TabIndex = 0;
            this.cSel.SelectedIndexChanged += new System.EventHandler(this.cSel_SelectedIndexChanged);
            this.cSel.SelectionChangeCommitted += new System.EventHandler(this.cSel_SelectedIndexChanged);
            // 
            // lSel
            // 
            this.lSel.Location = new System.Drawing.Point(16, 16);
            this.lSel.Name = "lSel";
            this.lSel.Size = new System.Drawing.Size(184, 16);
            this.lSel.TabIndex = 1;
            this.lSel.Text = "label1";
            this.lSel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Selection
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(212, 69);
            this.Controls.Add(this.lSel);
            this.Controls.Add(this.cSel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Selection";
            this.ResumeLayout(false);

            }
        #endregion

        }
}
