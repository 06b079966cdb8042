/*
 * Stand-in for the ProgressRing control of the MahApps.Metro library, which no registry here
 * serves. It has the one member that the program calls, IsActive: while true the ring is visible
 * and spins.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MahApps.Metro.Controls
{
    public class ProgressRing : ContentControl
    {
        private readonly RotateTransform spin = new RotateTransform();

        private readonly DoubleAnimation turn = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };

        public ProgressRing()
        {
            Content = new Ellipse { Stroke = Brushes.SeaGreen, StrokeThickness = 4, StrokeDashArray = new DoubleCollection { 3, 2 } };
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = spin;
            IsActive = false;
        }

        public bool IsActive
        {
            get { return Visibility == Visibility.Visible; }
            set
            {
                Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                spin.BeginAnimation(RotateTransform.AngleProperty, value ? turn : null);
            }
        }
    }
}
