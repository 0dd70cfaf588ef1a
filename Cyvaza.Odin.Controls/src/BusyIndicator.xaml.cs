/*
 * A busy indicator whose canvas animation runs only while the control is visible. Visibility
 * changes start or stop the storyboard. Two dependency properties set an optional wait message.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Cyvaza.Odin.Controls
{
    /// <summary>
    /// Interaction logic for BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator
    {
        /// <summary>
        /// Storyboard last begun on the canvas; stopAnimation relies on a prior startAnimation
        /// having set it.
        /// </summary>
        Storyboard _storyboard;

        public BusyIndicator()
        {
            this.InitializeComponent();
            // The animation follows visibility, so a hidden indicator does not keep the storyboard
            // running.
            this.IsVisibleChanged += this.handleVisibleChanged;
        }

        public static readonly DependencyProperty IsWaitTextVisibleProperty =
            DependencyProperty.Register("IsWaitTextVisible", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public bool IsWaitTextVisible
        {
            get { return (bool)this.GetValue(IsWaitTextVisibleProperty); }
            set { this.SetValue(IsWaitTextVisibleProperty, value); }
        }

        /// <summary>
        /// Defaults to "Loading..."; IsWaitTextVisible defaults to false.
        /// </summary>
        public static readonly DependencyProperty WaitTextProperty =
            DependencyProperty.Register("WaitText", typeof(string), typeof(BusyIndicator), new PropertyMetadata("Loading..."));

        public string WaitText
        {
            get { return (string)this.GetValue(WaitTextProperty); }
            set { this.SetValue(WaitTextProperty, value); }
        }

        private void handleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
                this.startAnimation();
            else
                this.stopAnimation();
        }

        private void startAnimation()
        {
            _storyboard = (Storyboard)this.FindResource("canvasAnimation");
            // Passing true makes the storyboard controllable, which the later Stop and Remove
            // calls on the same canvas need in order to take effect.
            _storyboard.Begin(this.canvas, true);
        }

        private void stopAnimation()
        {
            _storyboard.Stop(this.canvas);
            // Remove also clears the animated values, so the canvas properties return to their
            // base values.
            _storyboard.Remove(this.canvas);
        }
    }
}
