/*
 * Drives a loading indicator: Start turns the ring one full turn per second without end, Stop
 * removes that animation, and SetLabel shows the message of the running load.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for Loader.xaml: a turning ring with the message of the running load.
    /// </summary>
    public partial class Loader : UserControl
    {
        public Loader()
        {
            InitializeComponent();
        }

        public void Start()
        {
            DoubleAnimation turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }

        public void Stop()
        {
            // Passing null removes the animation, so the ring's angle goes back to its unanimated
            // value instead of freezing mid-turn.
            spinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        public void SetLabel(string message)
        {
            lblLoadermsg.Content = message;
        }
    }
}
