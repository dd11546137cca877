using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>One line of a CQuadListe: an icon and one or two texts.</summary>
    public class CListeDataItem
    {
        public string myText1;
        public string myText2;
        public string myIcon;
    }

    /// <summary>
    /// A list of lines over the whole parent canvas, from the top line down as far as it fits.
    /// A click on a line calls the line callback, a click on the line's button (drawn from the
    /// button data, placed in the line) the button callback, both with (top line, clicked line).
    /// </summary>
    public class CQuadListe : Canvas
    {
        public delegate void DelegateOnClickCallback(int topLine, int clickLine);

        private const double LINE_HEIGHT = 64;

        private bool mySingleLine;
        private bool myHideIcons;
        private CButtonData myBtnData;
        private List<CListeDataItem> myItems = new List<CListeDataItem>();
        private int myTopLine;
        private DelegateOnClickCallback myOnClick;
        private DelegateOnClickCallback myOnBtnClick;

        /// <summary>
        /// Puts the list on the parent. _singleLine shows only myText1 (else myText2 goes below
        /// it), _hideIcons leaves the icons out, _transparent leaves the list unfilled.
        /// </summary>
        public void show(Canvas _parent, bool _singleLine, CButtonData _btnData, bool _hideIcons, bool _transparent)
        {
            mySingleLine = _singleLine;
            myBtnData = _btnData;
            myHideIcons = _hideIcons;
            CUi.place(this, 0, 0, CUi.width(_parent), CUi.height(_parent));
            Background = _transparent ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20));
            ClipToBounds = true;
            _parent.Children.Add(this);
        }

        /// <summary>Sets (or with _append adds) the items and draws them from _topLine on.</summary>
        public void setDataList(List<CListeDataItem> _items, int _topLine, DelegateOnClickCallback _onClick, DelegateOnClickCallback _onBtnClick, bool _append)
        {
            if (!_append) myItems.Clear();
            myItems.AddRange(_items);
            myTopLine = _topLine;
            myOnClick = _onClick;
            myOnBtnClick = _onBtnClick;
            draw();
        }

        public void clear(Canvas _parent)
        {
            Children.Clear();
            _parent.Children.Remove(this);
        }

        private void draw()
        {
            Children.Clear();
            double width = CUi.width(this);
            for (int i = myTopLine; i < myItems.Count && (i - myTopLine) * LINE_HEIGHT < CUi.height(this); i++)
            {
                int line = i;
                CListeDataItem item = myItems[i];
                Canvas row = new Canvas();
                CUi.place(row, 0, (i - myTopLine) * LINE_HEIGHT, width, LINE_HEIGHT);
                row.Background = Brushes.Transparent;
                row.MouseLeftButtonUp += (s, e) => { if (myOnClick != null) myOnClick(myTopLine, line); };
                double left = 8;
                if (!myHideIcons && !string.IsNullOrEmpty(item.myIcon))
                {
                    Canvas icon = new Canvas();
                    CUi.place(icon, 8, 8, LINE_HEIGHT - 16, LINE_HEIGHT - 16);
                    CIconVector.create(item.myIcon, (int)LINE_HEIGHT - 16, (int)LINE_HEIGHT - 16, icon);
                    row.Children.Add(icon);
                    left = LINE_HEIGHT;
                }
                Border separator = new Border();
                CUi.place(separator, 0, LINE_HEIGHT - 1, width, 1);
                separator.Background = Brushes.Gray;
                row.Children.Add(separator);
                row.Children.Add(text(item.myText1, left, mySingleLine ? 18 : 6, 20, Brushes.White));
                if (!mySingleLine)
                    row.Children.Add(text(item.myText2, left, 36, 16, Brushes.LightGray));
                if (myBtnData != null)
                    CButton.create(myBtnData, row, () => { if (myOnBtnClick != null) myOnBtnClick(myTopLine, line); });
                Children.Add(row);
            }
        }

        private TextBlock text(string _text, double _left, double _top, double _size, Brush _color)
        {
            TextBlock block = new TextBlock();
            block.Text = _text ?? "";
            block.FontSize = _size;
            block.Foreground = _color;
            block.TextTrimming = TextTrimming.CharacterEllipsis;
            block.IsHitTestVisible = false;
            CUi.place(block, _left, _top, System.Math.Max(0, CUi.width(this) - _left - (myBtnData != null ? myBtnData.width + 8 : 8)), _size * 1.35);
            return block;
        }
    }
}
