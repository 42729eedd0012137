/*
 * Builds an animated brush for a bar. It takes a base brush and the bar's width and height, and
 * returns a DrawingBrush in which a block of that brush, one bar-width wide, sweeps across the
 * bar, pauses for one second, and then repeats forever. Any input that is missing, of the wrong
 * type, or not a positive finite size gives null. ConvertBack is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    public class HighlightConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Type doubleType = typeof(double);
            // The converter expects exactly three values in this order: a Brush, then the width
            // and the height as doubles. Anything else returns null.
            if (values == null ||
                values.Length != 3 ||
                values[0] == null || values[1] == null || values[2] == null ||
                !(typeof(Brush).IsAssignableFrom(values[0].GetType()) && doubleType.IsAssignableFrom(values[1].GetType()) && doubleType.IsAssignableFrom(values[2].GetType()))
            )
            {
                return null;
            }

            Brush brush = (Brush)values[0];
            double barWidth = (double)values[1];
            double barHeight = (double)values[2];

            // Zero, negative, infinite or NaN sizes can't make a valid viewport, so they also
            // return null.
            if ((barWidth <= 0) || double.IsInfinity(barWidth) || double.IsNaN(barWidth)
                || (barHeight <= 0) || double.IsInfinity(barHeight) || double.IsNaN(barHeight))
            {
                return null;
            }
            DrawingBrush drawingBrush = new DrawingBrush();

            // The viewport and viewbox run from -barWidth to +barWidth. The block starts in the
            // left half, off the bar, which spans 0 to barWidth. For example, with barWidth 100
            // the brush covers -100 to 100.
            double rectWidth = barWidth * 2;
            drawingBrush.Viewport = drawingBrush.Viewbox = new Rect(
                -barWidth,
                0,
                rectWidth,
                barHeight);
            drawingBrush.ViewportUnits = drawingBrush.ViewboxUnits = BrushMappingMode.Absolute;

            drawingBrush.TileMode = TileMode.None;
            drawingBrush.Stretch = Stretch.None;
            DrawingGroup dg = new DrawingGroup();
            DrawingContext drawingContext = dg.Open();
            // The block fills -barWidth to 0, so before any translation it sits just to the left
            // of the visible bar.
            drawingContext.DrawRectangle(brush, null, new Rect(-barWidth, 0, barWidth, barHeight));

            // The sweep moves at 200 units per second. For example, barWidth 100 gives rectWidth
            // 200 and a 1 s sweep, and with the 1 s delay each cycle lasts 2 s.
            TimeSpan time = TimeSpan.FromSeconds(rectWidth / 200);
            TimeSpan delay = TimeSpan.FromSeconds(1);
            // create a transition from 0% to 100% along the block on a 1s delay
            DoubleAnimationUsingKeyFrames offsetTransition = new DoubleAnimationUsingKeyFrames();
            offsetTransition.BeginTime = TimeSpan.Zero;
            offsetTransition.Duration = new Duration(time + delay);
            offsetTransition.RepeatBehavior = RepeatBehavior.Forever;
            // The single key frame animates X from its base value of 0 to rectWidth over the sweep
            // time. The block ends at barWidth to 2×barWidth, past the right edge, and stays there
            // for the rest of the duration.
            offsetTransition.KeyFrames.Add(new LinearDoubleKeyFrame(rectWidth, time));

            TranslateTransform tt = new TranslateTransform();
            tt.BeginAnimation(TranslateTransform.XProperty, offsetTransition);
            drawingBrush.Transform = tt;
            // Closing the context commits the rectangle into the drawing group.
            drawingContext.Close();
            drawingBrush.Drawing = dg;
            return drawingBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
