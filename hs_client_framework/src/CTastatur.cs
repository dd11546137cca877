/*
 * Builds one keyboard canvas on first use of _item. It has five rows, each a one-row UniformGrid
 * so the keys share the width equally, and every key is a Border whose label Tag keeps its
 * lower-case text. A click goes to press, which either toggles shift and relabels every key from
 * its Tag, deletes on backspace, or inserts the text into myTarget, or into the focused element
 * when myTarget is null. show sizes the keyboard, docks it at the bottom of
 * CQuadEnvironment._item.mainCanvas and lifts it above lower-z children. hideIfOpen runs hide on
 * the keyboard's own thread.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace hs_client_framework
{
    /// <summary>
    /// The on-screen keyboard, one for all plug-ins, at the bottom of the main canvas. A key types
    /// into the input field that last had the focus (text or password box). The keys take no
    /// focus, so the field keeps it. show adds it to the main canvas, hide takes it off.
    /// </summary>
    public class CTastatur : Canvas
    {
        private const string BACK = "\u232B";
        private const string SHIFT = "\u21E7";
        /// <summary>
        /// The fifth row holds a single space, so the space bar spans the full width.
        /// </summary>
        private static readonly string[] ROWS = { "1234567890", "qwertzuiop\u00FC", "asdfghjkl\u00F6\u00E4", SHIFT + "yxcvbnm@.-_" + BACK, " " };

        private static CTastatur myItem;
        /// <summary>
        /// When null, press falls back to whichever element has keyboard focus.
        /// </summary>
        internal static Control myTarget;

        private bool myShift;
        private List<TextBlock> myLabels = new List<TextBlock>();

        public static CTastatur _item
        {
            // Created on the thread of the first access, which thereby becomes the Dispatcher
            // thread used by hideIfOpen.
            get { return myItem ?? (myItem = new CTastatur()); }
        }

        private CTastatur()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20));
            StackPanel rows = new StackPanel();
            foreach (string row in ROWS)
            {
                UniformGrid grid = new UniformGrid();
                grid.Rows = 1;
                foreach (char key in row)
                    grid.Children.Add(createKey(key.ToString()));
                rows.Children.Add(grid);
            }
            Children.Add(rows);
        }

        public void show()
        {
            Canvas main = CQuadEnvironment._item.mainCanvas;
            double width = CUi.width(main);
            // Height is the smaller of 30% of the width and 40% of the canvas height. For example,
            // a 1024×768 canvas gives min(307.2, 307.2) = 307.2, so each of the five rows is 61.44
            // high.
            double height = System.Math.Min(width * 0.3, CUi.height(main) * 0.4);
            CUi.place(this, 0, CUi.height(main) - height, width, height);
            StackPanel rows = (StackPanel)Children[0];
            rows.Width = width;
            foreach (UniformGrid grid in rows.Children)
                grid.Height = height / ROWS.Length;
            Panel.SetZIndex(this, 2000);
            if (Parent != main)
            {
                // An element may have only one parent, so it is detached from any other panel
                // first.
                CUi.remove(this);
                main.Children.Add(this);
            }
        }

        public void hide()
        {
            CUi.remove(this);
        }

        internal static void hideIfOpen()
        {
            // Does nothing if the keyboard was never created; otherwise Invoke blocks until hide
            // has run on the keyboard's thread.
            if (myItem != null) myItem.Dispatcher.Invoke(new System.Action(myItem.hide));
        }

        private Border createKey(string _key)
        {
            Border key = new Border();
            key.Margin = new Thickness(3);
            key.CornerRadius = new CornerRadius(4);
            key.Background = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50));
            TextBlock label = new TextBlock();
            label.Text = _key;
            // Tag keeps the original text, so shift can restore lower case after relabelling.
            label.Tag = _key;
            label.FontSize = 22;
            label.Foreground = Brushes.White;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            key.Child = label;
            myLabels.Add(label);
            key.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // press gets the key from this closure, not from the label, so SHIFT and BACK
                // still match after the labels change.
                press(_key);
            };
            return key;
        }

        private void press(string _key)
        {
            if (_key == SHIFT)
            {
                myShift = !myShift;
                foreach (TextBlock label in myLabels)
                    label.Text = myShift ? ((string)label.Tag).ToUpper() : (string)label.Tag;
                return;
            }
            // as binds tighter than ??, so a focused element that is not a Control gives null, and
            // neither box branch then acts.
            Control target = myTarget ?? Keyboard.FocusedElement as Control;
            TextBox text = target as TextBox;
            PasswordBox password = target as PasswordBox;
            if (_key == BACK)
            {
                // A selection is deleted first; otherwise the character before the caret is
                // removed. A PasswordBox exposes no caret, so only its last character is dropped.
                if (text != null && text.SelectionLength > 0)
                    text.SelectedText = "";
                else if (text != null && text.CaretIndex > 0)
                {
                    // For example, "abc" with the caret at 3 becomes "ab". Setting Text moves the
                    // caret, so it is put back at 2.
                    int caret = text.CaretIndex - 1;
                    text.Text = text.Text.Remove(caret, 1);
                    text.CaretIndex = caret;
                }
                else if (password != null && password.Password.Length > 0)
                    password.Password = password.Password.Substring(0, password.Password.Length - 1);
                return;
            }
            // Shift stays on after a key until it is pressed again.
            string typed = myShift ? _key.ToUpper() : _key;
            if (text != null)
            {
                text.SelectedText = typed;
                // SelectedText replaces or inserts and leaves the new text selected, so the caret
                // is moved to its end. For example, "ab|c" plus "x" gives "abx|c".
                text.CaretIndex = text.SelectionStart + text.SelectionLength;
            }
            else if (password != null)
                password.Password += typed;
        }
    }
}
