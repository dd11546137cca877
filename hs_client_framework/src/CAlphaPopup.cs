using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>
    /// A popup: a half transparent layer over the whole parent canvas that takes all clicks, with
    /// a box in its middle (sized by the header) that holds the header, the input fields and the
    /// click areas (their x/y are inside the box). run puts it on the parent hidden, show brings
    /// it up in front, hide takes it down for a later show, clear takes it off the parent with all
    /// it holds.
    /// </summary>
    public class CAlphaPopupBase : Canvas
    {
        private static readonly List<CAlphaPopupBase> myOpen = new List<CAlphaPopupBase>();

        protected CAlphaPopupFieldList myInputList;
        internal Canvas myBox = new Canvas();

        public CAlphaPopupBase()
        {
            myInputList = new CAlphaPopupFieldList(this);
        }

        public void run(Canvas _parent)
        {
            CUi.place(this, 0, 0, CUi.width(_parent), CUi.height(_parent));
            Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
            Visibility = Visibility.Collapsed;
            if (myBox.Parent == null) Children.Add(myBox);
            if (Parent == null) _parent.Children.Add(this);
        }

        public void show()
        {
            Panel parent = Parent as Panel;
            if (parent != null) CUi.place(this, 0, 0, CUi.width(parent), CUi.height(parent));
            Canvas.SetLeft(myBox, (CUi.width(this) - CUi.width(myBox)) / 2);
            Canvas.SetTop(myBox, (CUi.height(this) - CUi.height(myBox)) / 2);
            Panel.SetZIndex(this, 1000);
            Visibility = Visibility.Visible;
            lock (myOpen) if (!myOpen.Contains(this)) myOpen.Add(this);
        }

        public void hide()
        {
            Visibility = Visibility.Collapsed;
            lock (myOpen) myOpen.Remove(this);
        }

        public void clear()
        {
            hide();
            myBox.Children.Clear();
            CUi.remove(this);
        }

        /// <summary>
        /// A key of the popup, from a click area (its key). Here 2 closes the popup; a popup gives
        /// the keys their meaning.
        /// </summary>
        public virtual void onKeyUp(int _key, bool _isPrimary)
        {
            if (_key == 2) hide();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        internal static void hideAll()
        {
            CAlphaPopupBase[] open;
            lock (myOpen) open = myOpen.ToArray();
            foreach (CAlphaPopupBase popup in open)
                popup.Dispatcher.Invoke(new System.Action(popup.hide));
        }
    }

    /// <summary>The input fields of a popup.</summary>
    public class CAlphaPopupFieldList
    {
        private CAlphaPopupBase myPopup;
        private List<CAlphaPopupField> myFields = new List<CAlphaPopupField>();

        internal CAlphaPopupFieldList(CAlphaPopupBase _popup)
        {
            myPopup = _popup;
        }

        public CAlphaPopupField createInputField(CAlphaPopupFieldData _data)
        {
            CAlphaPopupField field = new CAlphaPopupField(_data);
            myPopup.myBox.Children.Add(field);
            myFields.RemoveAll(f => f.Parent == null);
            myFields.Add(field);
            return field;
        }
    }

    /// <summary>The box of a popup: its size, fill and title (see CAlphaPopupHeaderData).</summary>
    public class CAlphaPopupHeader : Canvas
    {
        private CAlphaPopupHeaderData myData;

        public CAlphaPopupHeader(CAlphaPopupHeaderData _data)
        {
            myData = _data;
        }

        public void run(CAlphaPopupBase _popup)
        {
            _popup.myBox.Width = myData.width;
            _popup.myBox.Height = myData.height;
            CUi.place(this, 0, 0, myData.width, myData.height);
            Background = CUi.brush(myData.background, new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)));
            if (myData.icon != null)
                CIconVector.create(myData.icon, myData.width, myData.height, this);
            if (myData.text != null)
                Children.Add(CUi.text(myData, myData.text, 0, 0, myData.width, myData.fontSize * 2.5, TextAlignment.Center));
            _popup.myBox.Children.Insert(0, this);
        }

        public void clear()
        {
            CUi.remove(this);
        }
    }

    /// <summary>A labelled input field of a popup (see CAlphaPopupFieldData).</summary>
    public class CAlphaPopupField : Canvas
    {
        private Control myBox;

        internal CAlphaPopupField(CAlphaPopupFieldData _data)
        {
            CUi.place(this, _data.x, _data.y, _data.width, _data.height);
            double labelWidth = _data.text == null ? 0 : _data.width * 0.4;
            if (_data.text != null)
                Children.Add(CUi.text(_data, _data.text, 0, 0, labelWidth - 8, _data.height, TextAlignment.Right));
            myBox = _data.password ? (Control)new PasswordBox() : new TextBox();
            myBox.FontSize = _data.fontSize;
            myBox.VerticalContentAlignment = VerticalAlignment.Center;
            myBox.GotKeyboardFocus += (s, e) => CTastatur.myTarget = myBox;
            CUi.place(myBox, labelWidth, 0, _data.width - labelWidth, _data.height);
            Children.Add(myBox);
        }

        public bool _isDisabled
        {
            set { myBox.IsEnabled = !value; }
        }

        public string _value
        {
            get { return myBox is PasswordBox ? ((PasswordBox)myBox).Password : ((TextBox)myBox).Text; }
            set
            {
                if (myBox is PasswordBox) ((PasswordBox)myBox).Password = value ?? "";
                else ((TextBox)myBox).Text = value ?? "";
            }
        }

        public void clear()
        {
            if (CTastatur.myTarget == myBox) CTastatur.myTarget = null;
            CUi.remove(this);
        }
    }

    /// <summary>
    /// A click area of a popup: a click hands its key to the popup's onKeyUp. It has a second
    /// state (e.g. a ticked box) that shows icon_sec instead of icon.
    /// </summary>
    public class CPopupClickArea : Canvas
    {
        private CAlphaPopupBase myPopup;
        private CPopupClickAreaData myData;
        private bool mySecState;
        private Image myIcon = new Image();

        public CPopupClickArea(CAlphaPopupBase _popup, CPopupClickAreaData _data)
        {
            myPopup = _popup;
            myData = _data;
        }

        public void run(CAlphaPopupBase _popup)
        {
            myPopup = _popup;
            CUi.place(this, myData.x, myData.y, myData.width, myData.height);
            Background = CUi.brush(myData.background, Brushes.Transparent);
            myIcon.Stretch = Stretch.Uniform;
            myIcon.IsHitTestVisible = false;
            CUi.place(myIcon, 0, 0, myData.height, myData.height);
            Children.Add(myIcon);
            showState();
            double left = myData.icon == null ? 0 : myData.height + 8;
            if (myData.text != null)
                Children.Add(CUi.text(myData, myData.text, left, 0, System.Math.Max(0, myData.width - left), myData.height, TextAlignment.Left));
            _popup.myBox.Children.Add(this);
        }

        public bool _secState
        {
            get { return mySecState; }
            set
            {
                mySecState = value;
                showState();
            }
        }

        public void clear()
        {
            CUi.remove(this);
        }

        private void showState()
        {
            string icon = mySecState && myData.iconSec != null ? myData.iconSec : myData.icon;
            myIcon.Source = icon == null ? null : CIconVector.image(icon);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            e.Handled = true;
            myPopup.onKeyUp(myData.key, true);
        }
    }
}
