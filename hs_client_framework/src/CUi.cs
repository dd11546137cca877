/*
 * Gives the framework's controls shared absolute layout and styling on WPF canvases. Position is
 * set through Canvas attached properties together with an explicit size, and a size is read from
 * the explicit value, or the laid-out one when none is set. Colour strings fall back to a default
 * brush, and detaching works for any Panel parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>Drawing helpers shared by the controls.</summary>
    internal static class CUi
    {
        internal static void place(FrameworkElement _element, double _x, double _y, double _width, double _height)
        {
            Canvas.SetLeft(_element, _x);
            Canvas.SetTop(_element, _y);
            _element.Width = _width;
            _element.Height = _height;
        }

        internal static Brush brush(string _color, Brush _default)
        {
            if (string.IsNullOrEmpty(_color)) return _default;
            try
            {
                // Accepts whatever BrushConverter parses, such as colour names or #RRGGBB; a
                // failure is logged and the default is returned.
                return (Brush)new BrushConverter().ConvertFromInvariantString(_color);
            }
            catch (System.Exception)
            {
                CLog.logError("unknown colour: " + _color);
                return _default;
            }
        }

        /// <summary>A text line of the data's font and colour, vertically centred in the height.</summary>
        internal static TextBlock text(CElementData _data, string _text, double _x, double _y, double _width, double _height, TextAlignment _align)
        {
            TextBlock block = new TextBlock();
            block.Text = CTranslate.translate(_text) ?? "";
            block.FontSize = _data.fontSize;
            block.Foreground = brush(_data.color, Brushes.White);
            block.TextAlignment = _align;
            block.TextTrimming = TextTrimming.CharacterEllipsis;
            block.IsHitTestVisible = false;
            double line = _data.fontSize * 1.35;
            place(block, _x, _y + System.Math.Max(0, (_height - line) / 2), _width, line);
            return block;
        }

        internal static double width(FrameworkElement _element)
        {
            // NaN means no explicit width was set; ActualWidth stays 0 until layout has run.
            return double.IsNaN(_element.Width) ? _element.ActualWidth : _element.Width;
        }

        internal static double height(FrameworkElement _element)
        {
            return double.IsNaN(_element.Height) ? _element.ActualHeight : _element.Height;
        }

        internal static void remove(FrameworkElement _element)
        {
            Panel parent = _element.Parent as Panel;
            // Parents that are not a Panel leave the element where it is.
            if (parent != null) parent.Children.Remove(_element);
        }
    }
}
