/*
 * Shows a small panel with a text label above a progress bar; the three-argument constructor first
 * builds the layout through the parameterless one, then fills in the text and bar state.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AntiDebugging
{
    internal class ProgressPanel : UserControl
    {
        private Label label;
        private ProgressBar progressBar;

        private IContainer components = null;

        internal ProgressPanel()
        {
            InitializeComponent();
        }

        internal ProgressPanel(string text, int value, int maximum)
            : this()
        {
            // Clamps into the zero-based range so the later Value assignment stays inside the
            // bar's bounds, e.g. value 12 with maximum 10 becomes 10, and -3 becomes 0.
            if (value > maximum)
                value = maximum;
            if (value < 0)
                value = 0;

            label.Text = text;
            // Minimum and Maximum are set before Value so the clamped value is checked against the
            // new range.
            progressBar.Minimum = 0;
            progressBar.Maximum = maximum;
            progressBar.Value = value;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The code for initializing the winform components
        /// </summary>
        private void InitializeComponent()
        {
            this.label = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            this.label.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label.Location = new System.Drawing.Point(9, 10);
            this.label.Name = StringResources.GetString(46053);
            this.label.Size = new System.Drawing.Size(179, 34);
            this.label.TabIndex = 0;
            this.label.Text = StringResources.GetString(46074);
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(9, 45);
            this.progressBar.Name = StringResources.GetString(46085);
            this.progressBar.Size = new System.Drawing.Size(179, 20);
            this.progressBar.TabIndex = 1;
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.label);
            this.Name = StringResources.GetString(46092);
            this.Size = new System.Drawing.Size(201, 78);
            this.ResumeLayout(false);
        }
    }
}
