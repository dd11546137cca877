using System;
using System.Windows;
using System.Windows.Controls;

namespace hs_client_framework
{
    /// <summary>
    /// What the plug-ins get from the client and hand to it. The client sets the values and the
    /// hooks; each method hands on to its hook and does nothing while the hook is unset. The
    /// canvas and window are kept in object fields, so the class also loads where WPF is missing.
    /// </summary>
    public class CQuadEnvironment
    {
        public static CQuadEnvironment _item = new CQuadEnvironment();

        public delegate void DelegateOnForegroundChanged(bool isFront);

        public Action<string, string> broadcastHandler;
        public Action<int, byte[]> uploadUserDefHandler;
        public Action<object> topAndClearPopupsHandler;
        public Action resetTouchTimeoutHandler;

        private object myMainCanvas;
        private object myMainWindow;
        private DelegateOnForegroundChanged myForegroundChanged;

        public Canvas mainCanvas
        {
            get { return (Canvas)myMainCanvas; }
            set { myMainCanvas = value; }
        }
        public Window mainWindow
        {
            get { return (Window)myMainWindow; }
            set { myMainWindow = value; }
        }
        public string currentUser { get; set; }
        public string systemId { get; set; }
        public int ScreenMode { get; set; }
        public double scaleWidth { get; set; } = 1;
        public double scaleHeight { get; set; } = 1;

        public void sendBroadcast(string _key, string _value)
        {
            if (broadcastHandler != null) broadcastHandler(_key, _value);
        }

        public void uploadUserDef(int _id, byte[] _data)
        {
            if (uploadUserDefHandler != null) uploadUserDefHandler(_id, _data);
        }

        /// <summary>Closes the framework's open popups and keyboard, then the client's part.</summary>
        public void onTopAndClearPopups(object _quad)
        {
            CAlphaPopupBase.hideAll();
            CTastatur.hideIfOpen();
            if (topAndClearPopupsHandler != null) topAndClearPopupsHandler(_quad);
        }

        public void resetMyTouchTimeout()
        {
            if (resetTouchTimeoutHandler != null) resetTouchTimeoutHandler();
        }

        public void registerForegroundChange(DelegateOnForegroundChanged _onChanged)
        {
            myForegroundChanged += _onChanged;
        }

        /// <summary>Called by the client when its window comes to the front or leaves it.</summary>
        public void setForeground(bool _isFront)
        {
            DelegateOnForegroundChanged handler = myForegroundChanged;
            if (handler != null) handler(_isFront);
        }
    }
}
