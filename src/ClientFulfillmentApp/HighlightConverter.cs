/*
 * Turns a brush, a width and a height into an animated DrawingBrush. A band of the brush, as wide
 * as the element, sweeps left to right across it, then pauses one second and repeats forever.
 * Missing or wrongly typed inputs, or a size that is non-positive, infinite or NaN, produce null,
 * and ConvertBack always returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Torritix.ClientFulfillmentApp
{
    public class HighlightConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Type doubleType = typeof(double);

            if (values == null || values.Length != 3 ||
                values[0] == null || values[1] == null || values[2] == null ||
                !typeof(Brush).IsAssignableFrom(values[0].GetType()) ||
                !doubleType.IsAssignableFrom(values[1].GetType()) || !doubleType.IsAssignableFrom(values[2].GetType()))
            {
                return null;
            }

            Brush brush = (Brush)values[0];
            double width = (double)values[1];
            double height = (double)values[2];

            if (width <= 0 || double.IsInfinity(width) || double.IsNaN(width) ||
                height <= 0 || double.IsInfinity(height) || double.IsNaN(height))
            {
                return null;
            }

            DrawingBrush drawingBrush = new DrawingBrush();

            double imageWidth = width * 2;
            // Viewbox and viewport are both twice the width and start at -width, so drawing
            // coordinates map one to one onto the element and the band drawn in the left half
            // starts just off its left edge. For example, width 100 covers x from -100 to 100.
            drawingBrush.Viewport = drawingBrush.Viewbox = new Rect(-width, 0, imageWidth, height);
            drawingBrush.ViewportUnits = drawingBrush.ViewboxUnits = BrushMappingMode.Absolute;
            drawingBrush.TileMode = TileMode.None;

            drawingBrush.Stretch = Stretch.None;

            DrawingGroup group = new DrawingGroup();

            DrawingContext context = group.Open();

            context.DrawRectangle(brush, null, new Rect(-width, 0, width, height));

            // The sweep moves at 200 units per second. Width 100 gives imageWidth 200 and a
            // one-second slide; adding the one-second wait makes each cycle 2 seconds, with X held
            // at its final value during the wait.
            TimeSpan span = TimeSpan.FromSeconds(imageWidth / 200);
            TimeSpan wait = TimeSpan.FromSeconds(1);

            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
            animation.BeginTime = TimeSpan.Zero;
            animation.Duration = new Duration(span + wait);
            animation.RepeatBehavior = RepeatBehavior.Forever;
            // The single key frame moves X from 0 to imageWidth, carrying the band from just left
            // of the element to just past its right edge.
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(imageWidth, span));

            TranslateTransform transform = new TranslateTransform();
            transform.BeginAnimation(TranslateTransform.XProperty, animation);
            drawingBrush.Transform = transform;

            context.Close();

            drawingBrush.Drawing = group;

            return drawingBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
