using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Cyvaza.Tests.Licensing
{
    // Needs a display: run under xvfb-run. Each screen runs on its own STA thread, closed by a timer.
    public class LicensingFormsTests
    {
        private static void OnUiThread(Action action)
        {
            Exception error = null;
            var thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "the screen did not close");
            if (error != null) throw new Exception("UI thread failed", error);
        }

        [Theory]
        [InlineData("btnYes", true)]
        [InlineData("btnNo", false)]
        public void ConfirmDialogAnswersWithTheButtonPressed(string button, bool expected)
        {
            bool? answer = null;
            string label = null;
            var images = false;
            OnUiThread(() =>
            {
                using (var dialog = (Form)LicensingInternals.New("AntiDebugging.LicenseDialog"))
                {
                    dialog.GetType().GetProperty("LicenseKey").SetValue(dialog, "Genesis");
                    var timer = new System.Windows.Forms.Timer { Interval = 300 };
                    timer.Tick += (s, e) => { timer.Stop(); label = dialog.Controls["label1"].Text; images = ((Button)dialog.Controls["btnYes"]).Image != null && ((Button)dialog.Controls["btnNo"]).Image != null; ((Button)dialog.Controls[button]).PerformClick(); };
                    dialog.Shown += (s, e) => timer.Start();
                    answer = (bool)LicensingInternals.Call(dialog, "ConfirmDialog", (IWin32Window)null);
                }
            });
            Assert.Equal(expected, answer);
            Assert.Equal("Genesis souscription?", label);
            Assert.True(images);
        }

        [Theory]
        [InlineData(150, 100, 100)]
        [InlineData(-5, 100, 0)]
        [InlineData(40, 80, 40)]
        public void ProgressPanelShowsItsValueWithinRange(int value, int maximum, int shown)
        {
            string seen = null;
            OnUiThread(() =>
            {
                using (var host = new Form())
                {
                    var panel = (UserControl)LicensingInternals.New("AntiDebugging.ProgressPanel", "Activating", value, maximum);
                    host.Controls.Add(panel);
                    host.Shown += (s, e) =>
                    {
                        seen = $"{panel.Visible} {panel.Controls.OfType<Label>().Single().Text} {panel.Controls.OfType<ProgressBar>().Single().Value}";
                        host.BeginInvoke(new Action(host.Close));
                    };
                    Application.Run(host);
                }
            });
            Assert.Equal($"True Activating {shown}", seen);
        }
    }
}
