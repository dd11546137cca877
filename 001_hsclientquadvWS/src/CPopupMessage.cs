/*
 * Shows a modal message popup centred over a given canvas, with a header, several body text lines
 * and okay, up and down buttons, and pages through a body longer than those lines. onDesignData
 * reads the size, icon and element layout, run builds the controls hidden, and onStart positions
 * the popup and starts splitting the body into line slices. The split works by handing pieces of
 * the body to the body texts in turn and taking back the text each reports through
 * onSliceComplete. Once the whole body is sliced, showFirstPage makes the popup and a transparent
 * blocking layer visible, and the buttons page through the slices.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using hs_client_framework;

namespace hs_client_quad_vWS
{
    class CPopupMessage : Canvas
    {
        /// <summary>
        /// Must be called before run, because it creates the lists that run fills. width and height
        /// go through int.Parse unguarded, so a missing or non-numeric attribute throws to the
        /// caller; a missing ico leaves myBgIcon null. Each body element adds one line of text
        /// layout, in document order.
        /// </summary>
        public void onDesignData(XmlReader _xml)
        {
            myBodyListData = new List<CTextData>();
            myBodyList = new List<CText>();
            sliceList = new List<int>();

            myWidth = int.Parse(_xml.GetAttribute("width"));
            myHeight = int.Parse(_xml.GetAttribute("height"));
            myBgIcon = _xml.GetAttribute("ico");

            if (!_xml.IsEmptyElement)
            {
                string resName = _xml.Name;
                while (_xml.Read())
                {
                    if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == resName) break;
                    if (_xml.NodeType == XmlNodeType.Element)
                    {
                        switch (_xml.Name)
                        {
                            case "btn_ok": myBtnOkData = new CButtonData(_xml); break;
                            case "btn_up": myBtnUpData = new CButtonData(_xml); break;
                            case "btn_down": myBtnDownData = new CButtonData(_xml); break;
                            case "header": myHeaderData = new CTextData(_xml); break;
                            case "body":
                                myBodyListData.Add(new CTextData(_xml));
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first call adds the blocking layer and then this canvas to the main canvas, so the
        /// popup sits above the layer; later calls reuse both.
        /// </summary>
        public void onStart(Canvas _quad, string _header, string _body)
        {
            try
            {
                if (blockingCanvas == null)
                {
                    blockingCanvas = new Canvas();
                    blockingCanvas.Width = CQuadEnvironment._item.mainCanvas.Width;
                    blockingCanvas.Height = CQuadEnvironment._item.mainCanvas.Height;
                    blockingCanvas.SetValue(Canvas.TopProperty, 0d);
                    blockingCanvas.SetValue(Canvas.LeftProperty, 0d);
                    blockingCanvas.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    blockingCanvas.Visibility = Visibility.Hidden;
                    CQuadEnvironment._item.mainCanvas.Children.Add(blockingCanvas);
                    CQuadEnvironment._item.mainCanvas.Children.Add(this);
                }

                // Centres the popup on _quad in the coordinates of _quad's parent. With a parent
                // left of 100, a _quad width of 500 and a popup width of 300, the left edge is 100
                // + (500 - 300) / 2 = 200.
                double myLeft = Canvas.GetLeft((Canvas)_quad.Parent) + ((_quad.Width - myWidth) / 2);
                double myTop = Canvas.GetTop((Canvas)_quad.Parent) + ((_quad.Height - myHeight) / 2);
                baseCanvas.SetValue(Canvas.TopProperty, myTop);
                baseCanvas.SetValue(Canvas.LeftProperty, myLeft);

                if (myHeader != null) myHeader._text = _header;

                sliceList.Clear();
                // The body is capped at 1000 characters before slicing.
                if (_body.Length > 1000) bodyValue = _body.Substring(0, 1000);
                else bodyValue = _body;
                bodyPos = 0;
                bodyCase = 0;

                myBtnUp._active = false;
                myBtnDown._active = false;

                // Slice offsets start at 0, and each later entry marks where the next line of the
                // body begins.
                sliceList.Add(0);
                topBodyPos = bodyPos;
                bodyLinePos = 0;

                // Slicing alternates between body texts 0 and 1, so it starts only when at least
                // two exist; the first measurement offers up to 80 characters.
                if(myBodyList.Count > 1)
                    myBodyList[0].setMultilineText(bodyValue.Substring(0, Math.Min(80, bodyValue.Length)), onSliceComplete);
            }
            catch (Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// _text is the part of the offered piece that the body text reported back. A line break in
        /// it ends the slice just after the break, skips the spaces that follow, and adds one slice
        /// per extra blank line; otherwise the slice ends where _text ends inside the remaining
        /// body. Example: for body Hello\r\nWorld at bodyPos 0 with Hello\r\nWorld reported, the
        /// break at 5 gives slice 7; a later reported World ends at 12, the body length, so slicing
        /// stops with offsets 0, 7 and 12.
        /// </summary>
        public void onSliceComplete(string _text)
        {
            try
            {
                bool isComplete = true;
                if (_text.Length > 0)
                {
                    int basePos = bodyValue.Substring(bodyPos).IndexOf(_text);
                    int newLine = _text.IndexOf("\r\n");
                    if (newLine >= 0 && newLine < _text.Length)
                    {
                        sliceList.Add(bodyPos + newLine + 2);
                        bodyPos += newLine + 2;
                        while (_text.Substring(newLine + 2).IndexOf(' ') == 0 && newLine < _text.Length)
                        {
                            newLine++;
                            bodyPos++;
                        }

                        while (_text.Substring(newLine + 2).IndexOf("\r\n") == 0 && newLine < _text.Length)
                        {
                            newLine += 2; bodyPos += 2;
                            sliceList.Add(bodyPos);
                            while (_text.Substring(newLine + 2).IndexOf(' ') == 0 && newLine < _text.Length)
                            {
                                newLine++;
                                bodyPos++;
                            }
                        }
                    }
                    else
                    {
                        bodyPos += basePos + _text.Length;
                        sliceList.Add(bodyPos);
                    }

                    if (bodyPos < bodyValue.Length)
                    {
                        isComplete = false;
                        // Flips bodyCase between 0 and 1 so the next measurement goes to the other
                        // body text; these later pieces offer up to 160 characters.
                        bodyCase = Math.Abs(bodyCase - 1);
                        myBodyList[bodyCase].setMultilineText(bodyValue.Substring(bodyPos, Math.Min(160, bodyValue.Length - bodyPos)), onSliceComplete);
                    }
                }
                // Reached once the whole body is sliced or an empty text comes back.
                if (isComplete)
                {
                    showFirstPage();
                }
            }
            catch (Exception err)
            {
                CLog.logInfo(err.ToString());
            }
        }

        private void showFirstPage()
        {
            if (blockingCanvas != null) blockingCanvas.Visibility = Visibility.Visible;
            topBodyPos = 0;
            scrollTo();
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills each body text with the slice at topBodyPos plus its index, or with empty text
        /// past the last slice. With 8 offsets there are 7 lines; with 3 body texts, down stays
        /// active while topBodyPos is below 4, the start of the last full page.
        /// </summary>
        private void scrollTo()
        {
            try
            {
                for (int i = 0; i < myBodyList.Count; i++)
                {
                    string resValue = "";
                    int posValue = topBodyPos + i;
                    if (posValue < sliceList.Count - 1)
                        resValue = bodyValue.Substring(sliceList[posValue], sliceList[posValue + 1] - sliceList[posValue]);
                    myBodyList[i].setMultilineText(resValue, null);
                }
                myBtnUp._active = (topBodyPos > 0);
                myBtnDown._active = (topBodyPos < sliceList.Count - myBodyList.Count - 1);
            }
            catch (Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Pages back by the number of body texts and stops at the first line.
        /// </summary>
        private void callListUp()
        {
            try
            {
                topBodyPos -= myBodyList.Count;
                if (topBodyPos < 0) topBodyPos = 0;
                scrollTo();
            }
            catch (Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Pages forward by the number of body texts but not past the start of the last full page.
        /// The second clamp to 0 covers a body with fewer lines than there are body texts.
        /// </summary>
        private void callListDown()
        {
            try
            {
                topBodyPos += myBodyList.Count;
                if (topBodyPos > sliceList.Count - myBodyList.Count - 1)
                    topBodyPos = sliceList.Count - myBodyList.Count - 1;
                if (topBodyPos < 0) topBodyPos = 0;
                scrollTo();
            }
            catch (Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Needs onDesignData first. The outer canvas spans the main canvas with a fully
        /// transparent brush, which WPF still hit-tests, so clicks outside the popup do not reach
        /// the controls below. The popup stays hidden until showFirstPage.
        /// </summary>
        public void run()
        {
            try
            {
                Width = CQuadEnvironment._item.mainCanvas.Width;
                Height = CQuadEnvironment._item.mainCanvas.Height;
                SetValue(Canvas.TopProperty, 0d);
                SetValue(Canvas.LeftProperty, 0d);
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

                baseCanvas = new Canvas();
                baseCanvas.Width = myWidth;
                baseCanvas.Height = myHeight;
                baseCanvas.SetValue(Canvas.TopProperty, 0d);
                baseCanvas.SetValue(Canvas.LeftProperty, 0d);

                if (myBgIcon != null)
                    bgIcon = CIconVector.create(myBgIcon, myWidth, myHeight, baseCanvas);

                // Okay closes the popup, and up and down page through the body.
                myBtnOk = CButton.create(myBtnOkData, baseCanvas, callClose);
                myBtnUp = CButton.create(myBtnUpData, baseCanvas, callListUp);
                myBtnDown = CButton.create(myBtnDownData, baseCanvas, callListDown);
                myHeader = CText.create(myHeaderData, baseCanvas);
                foreach (CTextData textData in myBodyListData)
                    myBodyList.Add(CText.create(textData, baseCanvas));

                Visibility = Visibility.Hidden;
                Children.Add(baseCanvas);
            }
            catch (Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        public void abort()
        {
            callClose();
        }

        /// <summary>
        /// Collapses the popup and the blocking layer but leaves both in the main canvas, so the
        /// next onStart reuses them.
        /// </summary>
        private void callClose()
        {
            Visibility = Visibility.Collapsed;
            if (blockingCanvas != null) blockingCanvas.Visibility = Visibility.Collapsed;
        }

        private string myBgIcon = "";
        private CIconVector bgIcon;
        private CButtonData myBtnOkData;
        private CButtonData myBtnDownData;
        private CButtonData myBtnUpData;
        private CButton myBtnOk;
        private CButton myBtnDown;
        private CButton myBtnUp;
        private int myWidth;
        private int myHeight;
        private Canvas baseCanvas;

        private CTextData myHeaderData;
        private CText myHeader;
        private List<CTextData> myBodyListData;
        private List<CText> myBodyList;

        private string bodyValue;
        /// <summary>
        /// Offset into bodyValue where the next slice measurement begins.
        /// </summary>
        private int bodyPos;
        private int bodyLinePos;
        private List<int> sliceList;
        /// <summary>
        /// Index into sliceList of the slice shown in the first body text.
        /// </summary>
        private int topBodyPos;
        private int bodyCase;
        private Canvas blockingCanvas;
    }
}
