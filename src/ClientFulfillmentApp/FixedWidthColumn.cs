/*
 * Makes a GridView column's Width follow FixedWidth through WPF value coercion. The static
 * constructor registers FixedWidth with a change callback and overrides Width's metadata on this
 * type only, adding a coerce callback. Any value set on Width, from code or a header drag, is
 * replaced by FixedWidth. A FixedWidth change triggers re-coercion so the new value takes effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Torritix.ClientFulfillmentApp
{
    /// <summary>
    /// Behavior for a single GridViewColumn that is not resizeable by the mouse:
    /// its width is always coerced to the value of FixedWidth.
    /// </summary>
    public class FixedWidthColumn : GridViewColumn
    {
        public static readonly DependencyProperty FixedWidthProperty;

        static FixedWidthColumn()
        {
            // The default is NaN, so a column with no FixedWidth set coerces Width to NaN, which
            // GridViewColumn treats as auto-size.
            FixedWidthProperty = DependencyProperty.Register(
                "FixedWidth",
                typeof(Double),
                typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(Double.NaN,
                    new PropertyChangedCallback(FixedWidthColumn.OnFixedWidthChanged)));

            GridViewColumn.WidthProperty.OverrideMetadata(typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(null,
                    new CoerceValueCallback(FixedWidthColumn.OnCoerceWidth)));
        }

        /// <summary>
        /// For a FixedWidthColumn the requested baseValue is always discarded in favour of
        /// FixedWidth.
        /// </summary>
        private static object OnCoerceWidth(DependencyObject o, object baseValue)
        {
            FixedWidthColumn c = o as FixedWidthColumn;
            if (c != null)
                return c.FixedWidth;
            return baseValue;
        }

        public double FixedWidth
        {
            get
            {
                return (Double)GetValue(FixedWidthProperty);
            }

            set
            {
                SetValue(FixedWidthProperty, value);
            }
        }

        /// <summary>
        /// Width's coercion would not rerun on its own when FixedWidth changes, so it is forced
        /// here.
        /// </summary>
        private static void OnFixedWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FixedWidthColumn c = o as FixedWidthColumn;
            if (c != null)
                c.CoerceValue(GridViewColumn.WidthProperty);
        }
    }
}
