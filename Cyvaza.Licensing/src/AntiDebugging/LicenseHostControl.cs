/*
 * A WinForms control that creates its own LicenseBase instance at construction and exposes it
 * read-only; on every paint it draws a fixed license-invalid warning at its top-left corner in the
 * control's font.
 */
using System.ComponentModel;
using System.Drawing;
using System.Security.Permissions;
using System.Security.Principal;
using System.Windows.Forms;

namespace AntiDebugging
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal class LicenseHostControl : Control
    {
        private LicenseBase license = new LicenseBase();

        public LicenseHostControl()
            : base()
        {
        }

        [Browsable(false)]
        public LicenseBase License
        {
            get
            {
                return license;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.DrawString("⚠ LICENSE INVALID ⚠", Font, SystemBrushes.WindowText, new PointF(0, 0));
        }
    }
}
