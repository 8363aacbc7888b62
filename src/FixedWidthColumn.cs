/*
 * Provides a GridView column whose Width is pinned to a FixedWidth dependency property. A coerce
 * callback on Width replaces whatever width is requested, including a header drag, with
 * FixedWidth. A change to FixedWidth re-runs that coercion so the new value takes effect at once.
 * FixedWidth defaults to NaN, which GridViewColumn treats as auto-size.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroVan
{
    public class FixedWidthColumn : GridViewColumn
    {
        static FixedWidthColumn()
        {
            FixedWidthProperty =
                DependencyProperty.Register("FixedWidth"
                    , typeof(double)
                    , typeof(FixedWidthColumn)
                    , new FrameworkPropertyMetadata(double.NaN
                        , OnFixedWidthChanged)
                    );

            // Registers only a coerce callback for Width on this type, with no change callback, so
            // every Width assignment is passed through OnCoerceWidth.
            WidthProperty.OverrideMetadata(typeof(FixedWidthColumn)
                , new FrameworkPropertyMetadata(null
                    , OnCoerceWidth));
        }

        private static object OnCoerceWidth(DependencyObject o, object baseValue)
        {
            FixedWidthColumn gvc = o as FixedWidthColumn;
            return (gvc == null) ? baseValue : gvc.FixedWidth;
        }

        public double FixedWidth
        {
            get { return (double)GetValue(FixedWidthProperty); }
            set { SetValue(FixedWidthProperty, value); }
        }

        private static void OnFixedWidthChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            // Without this CoerceValue call, Width would keep its old coerced value until
            // something else set Width again.
            FixedWidthColumn gvc = o as FixedWidthColumn;
            if (gvc != null)
                gvc.CoerceValue(WidthProperty);
        }

        public static readonly DependencyProperty FixedWidthProperty;

    };

}
