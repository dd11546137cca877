using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>
    /// A button drawn from its design data: background colour, icon and text over the data's
    /// rectangle in the parent canvas. A click (press and release on it) calls its delegate while
    /// it is active; an inactive button is dimmed and ignores clicks.
    /// </summary>
    public class CButton : Canvas
    {
        public delegate void DelegateOnClick();

        private CButtonData myData;
        private DelegateOnClick onShortClick;
        private bool myActive = true;
        private bool myPressed;

        public CButton(CButtonData _data)
        {
            myData = _data;
        }

        public static CButton create(CButtonData _data, Canvas _parent, DelegateOnClick _onClick)
        {
            CButton button = new CButton(_data);
            button.run(_parent, _onClick);
            return button;
        }

        public bool _active
        {
            set
            {
                myActive = value;
                Opacity = value ? 1 : 0.4;
            }
        }

        public void run(Canvas _parent, DelegateOnClick _onClick)
        {
            onShortClick = _onClick;
            CUi.place(this, myData.x, myData.y, myData.width, myData.height);
            // a transparent fill still takes the clicks
            Background = CUi.brush(myData.background, Brushes.Transparent);
            if (myData.icon != null)
                CIconVector.create(myData.icon, myData.width, myData.height, this);
            if (myData.text != null)
                Children.Add(CUi.text(myData, myData.text, 0, 0, myData.width, myData.height, TextAlignment.Center));
            _parent.Children.Add(this);
        }

        public void clear()
        {
            CUi.remove(this);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            myPressed = myActive;
            e.Handled = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            myPressed = false;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            bool click = myPressed && myActive;
            myPressed = false;
            e.Handled = true;
            if (click && onShortClick != null)
                onShortClick();
        }
    }
}
