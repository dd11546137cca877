using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace hs_client_framework
{
    /// <summary>A line of text drawn from its design data (rectangle, font size, colour, align).</summary>
    public class CText : TextBlock
    {
        public delegate void DelegateOnSliceComplete(string _fitted);

        public static CText create(CTextData _data, Canvas _parent)
        {
            CText text = new CText();
            text.FontSize = _data.fontSize;
            text.Foreground = CUi.brush(_data.color, Brushes.White);
            text.TextAlignment = _data.align == "center" ? TextAlignment.Center : _data.align == "right" ? TextAlignment.Right : TextAlignment.Left;
            text.IsHitTestVisible = false;
            CUi.place(text, _data.x, _data.y, _data.width, _data.height);
            text.Text = CTranslate.translate(_data.text) ?? "";
            _parent.Children.Add(text);
            return text;
        }

        public string _text
        {
            set { Text = CTranslate.translate(value) ?? ""; }
        }

        /// <summary>
        /// Shows the part of the text that fits on one line of this control: up to the first line
        /// break (which is then included), else up to the last space that fits, else as many
        /// characters as fit. With a callback the shown part is reported back afterwards, through
        /// the dispatcher; "" when nothing fits.
        /// </summary>
        public void setMultilineText(string _text, DelegateOnSliceComplete _onComplete)
        {
            string fitted = fit(_text ?? "");
            Text = fitted.TrimEnd('\r', '\n');
            if (_onComplete != null)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, _onComplete, fitted);
        }

        private string fit(string _text)
        {
            int lineBreak = _text.IndexOf("\r\n");
            string line = lineBreak >= 0 ? _text.Substring(0, lineBreak) : _text;
            Typeface face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            int count = 0;
            for (int high = line.Length; count < high; )
            {
                int middle = (count + high + 1) / 2;
                if (new FormattedText(line.Substring(0, middle), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    face, FontSize, Foreground).Width <= CUi.width(this))
                    count = middle;
                else
                    high = middle - 1;
            }
            if (count == line.Length)
                return lineBreak >= 0 ? _text.Substring(0, lineBreak + 2) : _text;
            int space = count > 0 ? line.LastIndexOf(' ', count) : -1;
            return line.Substring(0, space > 0 ? space + 1 : count);
        }
    }
}
