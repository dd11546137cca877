/*
 * Embeds an external communicator program in a quad area of the client. It starts the program with
 * login and layout arguments, keeps it placed and sized over the display, shows or hides it, and
 * exchanges short ASCII commands with it over UDP on localhost. A background receive callback only
 * queues incoming datagrams. A 500 ms dispatcher poll timer handles them on the UI thread, and a
 * 10 s ping timer, started after the first reply, restarts a silent program. Per-machine logins
 * are read from and written back to the user-defined data. run must precede show, and a null ping
 * timer marks the halted state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using hs_client_framework;
using System.Net;
using System.Diagnostics;

namespace hs_client_quad_vWS
{
    /// <summary>
    /// Quad content plugin that drives the external communicator process; all UI-related work runs
    /// on the dispatcher thread except onReceiveUDP, which only appends to the command queue under
    /// lock(this).
    /// </summary>
    public class CQuadVWS : IQuadContent
    {
        #region members
        // logging
        private const int VISU_ID = 0;
        private const string LOG_TAG = "TKS-C";
        // attribute
        private int myId;
        /// <summary>
        /// Backing field for _title; set either through the property or through init.
        /// </summary>
        private string myTitel = "";
        private string icoConfigureAccount = "";
        /// <summary>
        /// Popup used to edit one login entry; created in run and wired to onSetupOk and
        /// onSetupAbort each time an account is configured.
        /// </summary>
        private CConfigVWS popupConfig;
        private CPopupMessage popupMessage;
        /// <summary>
        /// First open WinForms form when the plugin is built; when present, window moves, size
        /// changes and coordinates come from it instead of the WPF main window.
        /// </summary>
        private System.Windows.Forms.Form mainForm;
        // display
        private Canvas myDisplay;
        // button
        private CButtonData dataBtnConfig;
        /// <summary>
        /// Config button currently on the display; only one exists at a time, because every
        /// ShowConfigButton call is paired with ClearConfigButton in the click handlers.
        /// </summary>
        private CButton myConfigBtn;
        private CButtonData dataBtnDeleteAccount;
        // list
        private CQuadListe lstLogin;
        // timer
        private DispatcherTimer pingTimer;
        /// <summary>
        /// Dispatcher timer that drains myCommandQueue every 500 ms; it runs from run until
        /// onHaltPlugin.
        /// </summary>
        private DispatcherTimer pollTimer;
        // touch state
        private bool isFront = true;
        // config state
        private bool myConfigState;
        /// <summary>
        /// True while the account must still be configured, for example after a failed start; show
        /// then offers the account config button instead of showing the communicator.
        /// </summary>
        private bool myConfigAccountState;
        /// <summary>
        /// Set when an account was saved during config mode; onSetConfigState restarts the
        /// communicator once config mode ends.
        /// </summary>
        private bool myRestart;
        /// <summary>
        /// Daily restart time from the design data, parsed with DateTime.TryParse in onPingTimer;
        /// the value "off" (any case) disables the check.
        /// </summary>
        private string myRestartTime = "off";
        // visible state
        private bool myVisible;
        /// <summary>
        /// True between a SHOW and a HIDE sent to the communicator; myVisible instead tracks
        /// whether this quad is on screen.
        /// </summary>
        private bool myCommunicatorIsVisible;
        // tksc state
        private bool isReady;
        /// <summary>
        /// True after a ready message ("ACK" or "TKS-C") has shown or hidden the window and started
        /// the ping timer; tksc_Exit resets it so the next start repeats that step.
        /// </summary>
        private bool myAccountCreated;
        /// <summary>
        /// Ticks of the ping timer since the last "ACK"; reaching 3 triggers a restart, after which
        /// it is set to -6 to wait longer before the next check.
        /// </summary>
        private int pingCount;
        /// <summary>
        /// Counts ping ticks between restart-time checks so the clock is compared only every sixth
        /// tick, about once a minute.
        /// </summary>
        private int myCheckTime;
        // communcator
        private Process myTKSC;
        /// <summary>
        /// Unbound socket used only for sending to the communicator on localhost.
        /// </summary>
        private UdpClient udpClient;
        private IPEndPoint endP;
        private UdpClient udpServer;
        /// <summary>
        /// State object passed to BeginReceive and passed again on each re-arm, so every callback
        /// finds the same socket and endpoint.
        /// </summary>
        private UdpState receiveState;
        // polling
        private delegate void DlgVWSCommand();
        /// <summary>
        /// Result of the check for the program path in the registry and for the EC.txt file; only
        /// Complete allows the communicator to be started.
        /// </summary>
        private enum InstallationState
        {
            Complete = 0,
            NoTKSC = 1,
            NoECTXT = 2
        };
        // logindaten
        private string myMAC;
        /// <summary>
        /// Login chosen for the current user on this machine, or null when none matches; the popup
        /// edits this object in place.
        /// </summary>
        private TKSLoginData myLoginData;
        /// <summary>
        /// All login entries from the user-defined data, across machines; entries are told apart by
        /// their MAC value.
        /// </summary>
        private List<TKSLoginData> myLogIns = new List<TKSLoginData>();
        // project data
        private string myIPAddress = "";
        /// <summary>
        /// Defaults are replaced by the "login" element of the project data; the plugin listens on
        /// myReceivePort and sends to mySendPort.
        /// </summary>
        private int myReceivePort = 55554;
        private int mySendPort = 55555;
        /// <summary>
        /// First address that DNS returns for this host; it is passed to the communicator and
        /// compared against the sender address written into incoming messages.
        /// </summary>
        private string myLocalAddress = "";
        private int myDesignType = 1;
        // message queue
        private List<string> myCommandQueue;
        // installation status
        private InstallationState myInstallationState = InstallationState.NoTKSC;
        // start
        private bool myWillShow;
        /// <summary>
        /// myFirstStart is true until the first show or the first processed command; on the first
        /// show with a complete installation, myWillShow defers showing until the communicator
        /// first replies.
        /// </summary>
        private bool myFirstStart = true;

        private int myStartUpCounter;
        #endregion

        #region construction

        /// <summary>
        /// Takes the first open WinForms form, if any, as the window to follow; otherwise the
        /// handlers fall back to CQuadEnvironment's WPF main window.
        /// </summary>
        public CQuadVWS()
        {
            System.Windows.Forms.FormCollection AllForms = System.Windows.Forms.Application.OpenForms;
            if (AllForms.Count > 0)
            {
                mainForm = AllForms[0];
            }
        }

        #endregion

        #region IQuadContent implementation

        public int _id
        {
            get { return myId; }
            set { myId = value; }
        }

        public string _title
        {
            get { return myTitel; }
            set { myTitel = value; }
        }

        /// <summary>
        /// Only broadcasts keyed "1-6" are handled; the value picks an action, so other plugins can
        /// start, stop, show, hide or raise this one, and failures are only logged.
        /// </summary>
        public void onBroadcast(string _msg, string _value)
        {
            if (_msg == "1-6")
            {
                try
                {
                    switch (_value)
                    {
                        case "START":
                            tksc_Start();
                            break;
                        case "EXIT":
                            tksc_Exit();
                            break;
                        case "SHOW":
                            tksc_Show();
                            break;
                        case "HIDE":
                            tksc_Hide();
                            break;
                        case "TEST":
                            bringOnTop();
                            break;
                        case "CLICK":
                            tksc_Click();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    CLog.logError(VISU_ID, LOG_TAG, ex);
                }
            }
        }

        /// <summary>
        /// Closes the config popup and aborts the message popup; either may be null if run or the
        /// design data never created it.
        /// </summary>
        public void onAbortAction()
        {
            if (popupConfig != null)
            {
                popupConfig.hide();
            }
            if (popupMessage != null)
            {
                popupMessage.abort();
            }
        }

        /// <summary>
        /// tksc_Exit must run before the lock block, because it returns early once pingTimer is
        /// null and would then never send QUIT. Nulling pingTimer here also makes SendTKSC and
        /// onReceiveUDP return without touching the closed sockets.
        /// </summary>
        public void onHaltPlugin()
        {
            tksc_Exit();

            lock (this)
            {
                if (pingTimer != null)
                {
                    pingTimer.Stop();
                    pingTimer = null;
                }
                if (pollTimer != null)
                {
                    pollTimer.Stop();
                    pollTimer = null;
                }

                if (udpClient != null)
                {
                    try
                    {
                        udpClient.Close();
                    }
                    catch (Exception) { }
                    udpClient = null;
                }
                endP = null;

                if (udpServer != null)
                {
                    try
                    {
                        udpServer.Close();
                    }
                    catch (Exception) { }
                    udpServer = null;
                }
                receiveState = null;
            }
        }

        /// <summary>
        /// The communicator is always hidden first. Entering config mode while visible shows the
        /// login list and config button. Leaving config mode removes them and then either performs
        /// a restart that onSetupOk deferred or shows the communicator again.
        /// </summary>
        public void onSetConfigState(bool _state)
        {
            myConfigState = _state;
            myConfigAccountState = false;
            tksc_Hide();
            if ((_state == true) && (myVisible == true))
            {
                ShowConfigTouch();
            }
            else
            {
                ClearConfigTouch();
                if (myRestart == true)
                {
                    tksc_Restart();
                }
                else if (myVisible == true)
                {
                    tksc_Show();
                }
            }
        }

        /// <summary>
        /// Reads the design XML element by element until the root's end tag, taking the design
        /// type, the restart time, button layouts, popup layouts and the account icon. An empty
        /// root element leaves all settings unchanged.
        /// </summary>
        public void onDesignData(byte[] _data)
        {
            XmlReader xmlDesign = XmlReader.Create(new MemoryStream(_data));
            xmlDesign.MoveToContent();
            if (!xmlDesign.IsEmptyElement)
            {
                string rootName = xmlDesign.Name;
                while (xmlDesign.Read())
                {
                    if (xmlDesign.NodeType == XmlNodeType.EndElement)
                    {
                        if (xmlDesign.Name == rootName)
                        {
                            break;
                        }
                    }
                    if (xmlDesign.NodeType == XmlNodeType.Element)
                    {
                        int imDesignType;
                        switch (xmlDesign.Name)
                        {
                            case "qc_design":
                                imDesignType = 1;
                                int.TryParse(xmlDesign.GetAttribute("type"), out imDesignType);
                                myDesignType = imDesignType;
                                // A missing restart attribute becomes "off", which onPingTimer
                                // treats as disabled.
                                myRestartTime = xmlDesign.GetAttribute("restart") ?? "off";
                                break;
                            case "btn_config":
                                dataBtnConfig = new CButtonData(xmlDesign);
                                break;
                            case "popup_config":
                                CConfigVWS.loadXmlData(xmlDesign);
                                break;
                            case "popup_message":
                                popupMessage = new CPopupMessage();
                                popupMessage.onDesignData(xmlDesign);
                                break;
                            case "btn_delete_account":
                                dataBtnDeleteAccount = new CButtonData(xmlDesign);
                                break;
                            case "icons":
                                icoConfigureAccount = xmlDesign.GetAttribute("configure_account");
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the "login" element is used; it supplies the address passed as /I and the two UDP
        /// ports. run binds the receive port, so this data must arrive before run.
        /// </summary>
        public void onProjectData(byte[] _data)
        {
            XmlReader prjFile = XmlReader.Create(new MemoryStream(_data));
            prjFile.MoveToContent();
            if (!prjFile.IsEmptyElement)
            {
                string rootName = prjFile.Name;
                while (prjFile.Read())
                {
                    if (prjFile.NodeType == XmlNodeType.EndElement)
                    {
                        if (prjFile.Name == rootName)
                        {
                            break;
                        }
                    }
                    if (prjFile.NodeType == XmlNodeType.Element)
                    {
                        switch (prjFile.Name)
                        {
                            case "login":
                                myIPAddress = prjFile.GetAttribute("ipaddress");
                                int.TryParse(prjFile.GetAttribute("receive_port"), out myReceivePort);
                                int.TryParse(prjFile.GetAttribute("send_port"), out mySendPort);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds myLogIns from the stored XML, one entry per "login" element, then picks the
        /// entry for the current user on this machine. Null or empty data keeps the existing list
        /// but still runs the selection.
        /// </summary>
        public void onUserDefData(byte[] _data)
        {
            try
            {
                if ((_data != null) && (_data.Length > 0))
                {
                    XmlReader userFile = XmlReader.Create(new MemoryStream(_data));
                    userFile.MoveToContent();
                    if (!userFile.IsEmptyElement)
                    {
                        myLogIns.Clear();
                        string rootName = userFile.Name;
                        TKSLoginData addData = null;
                        while (userFile.Read())
                        {
                            if (userFile.NodeType == XmlNodeType.EndElement)
                            {
                                if (userFile.Name == rootName)
                                {
                                    break;
                                }
                            }
                            if (userFile.NodeType == XmlNodeType.Element)
                            {
                                switch (userFile.Name)
                                {
                                    case "login":
                                        addData = new TKSLoginData(userFile.GetAttribute("mac"), userFile.GetAttribute("qcuser"), userFile.GetAttribute("username"), userFile.GetAttribute("password"));
                                        // bool.TryParse sets boValue to false when an attribute is
                                        // missing or invalid, so reusing it does not carry the
                                        // send_mute value into is_mainstation.
                                        bool boValue = false;
                                        bool.TryParse(userFile.GetAttribute("send_mute"), out boValue);
                                        addData.SendMute = boValue;
                                        bool.TryParse(userFile.GetAttribute("is_mainstation"), out boValue);
                                        addData.CanBringToFront = boValue;
                                        myLogIns.Add(addData);
                                        break;
                                }
                            }
                        }
                    }
                }
                // May be null when no entry matches both the current user and this machine's MAC;
                // show and tksc_TryStart then ask for an account.
                myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, "onUserDefData", ex);
            }
        }

        public void init(int _id, string _titel)
        {
            myId = _id;
            myTitel = _titel;
        }

        /// <summary>
        /// Creates the command queue and timers before any UDP socket, because the receive callback
        /// appends to the queue and checks pingTimer. The ping timer is only created here;
        /// tksc_Ready starts it once the communicator first reports.
        /// </summary>
        public void run(Canvas _display)
        {
            try
            {
                myCommandQueue = new List<string>();
                lock (this)
                {
                    // init timer
                    pingTimer = new DispatcherTimer();
                    pingTimer.Tick += new EventHandler(onPingTimer);
                    pingTimer.Interval = new TimeSpan(0, 0, 0, 10, 0);

                    pollTimer = new DispatcherTimer();
                    pollTimer.Tick += new EventHandler(onPollTimer);
                    pollTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                    pollTimer.Start();
                }

                CQuadEnvironment._item.registerForegroundChange(new CQuadEnvironment.DelegateOnForegroundChanged(foregroundChanged));
                // popups
                popupConfig = new CConfigVWS();
                popupConfig.run();
                if (popupMessage != null)
                {
                    popupMessage.run();
                }

                myMAC = NetUtils.RequestMACAddress();
                // display
                myDisplay = _display;
                pos = new Point();
                // local ip address
                string name = Dns.GetHostName();
                // The first resolved address is used as the local address; a host whose list
                // begins with an unexpected address family will not match the sender address in
                // incoming messages.
                IPHostEntry ipEntry = Dns.GetHostByName(name);
                myLocalAddress = ipEntry.AddressList[0].ToString();

                try
                {
                    lock (this)
                    {
                        udpClient = new UdpClient();
                        endP = new IPEndPoint(IPAddress.Any, myReceivePort);
                        // Bound on all interfaces at the receive port; if the port is taken the
                        // exception is logged and the plugin continues without receiving.
                        udpServer = new UdpClient(endP);

                        receiveState = new UdpState();
                        receiveState.endP = endP;
                        receiveState.udp = udpServer;
                        // Starts the receive loop; onReceiveUDP re-arms it after every datagram.
                        udpServer.BeginReceive(new AsyncCallback(onReceiveUDP), receiveState);
                        CLog.logInfo(VISU_ID, LOG_TAG, "UDP-Server now listening on Port " + myReceivePort);
                    }
                }
                catch (Exception ex)
                {
                    CLog.logError(VISU_ID, LOG_TAG, "run", ex);
                }

                // installed test
                string sCommon = GetCommonDocumentsFolder();
                string sEC = sCommon + "\\GIRA\\TKS-Communicator\\EC.txt";
                CLog.logInfo(VISU_ID, LOG_TAG, "EC-Path = " + sEC);
                bool bTKSCexists = File.Exists(GetTKSPath());
                bool bECexists = File.Exists(sEC);
                if (bTKSCexists && (bECexists == true))
                {
                    myInstallationState = InstallationState.Complete;
                    tksc_TryStart();
                }
                else if (bTKSCexists)
                {
                    myInstallationState = InstallationState.NoECTXT;
                }
                else
                {
                    myInstallationState = InstallationState.NoTKSC;
                }
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
            }
        }

        /// <summary>
        /// The installation check is repeated on every show until it succeeds, so a program
        /// installed while the client runs is detected. myVisible is set only from the second show
        /// on; on the first show, display waits for the communicator's first message through
        /// myWillShow.
        /// </summary>
        public void show(int _pos)
        {
            if (myInstallationState != InstallationState.Complete)
            {
                // installed test
                string sCommon = GetCommonDocumentsFolder();
                string sEC = sCommon + "\\GIRA\\TKS-Communicator\\EC.txt";
                CLog.logInfo(VISU_ID, LOG_TAG, "EC-Path = " + sEC);
                bool bTKSCexists = File.Exists(GetTKSPath());
                bool bECexists = File.Exists(sEC);
                if (bTKSCexists && (bECexists == true))
                {
                    myInstallationState = InstallationState.Complete;
                    tksc_TryStart();
                }
                else if (bTKSCexists)
                {
                    myInstallationState = InstallationState.NoECTXT;
                }
                else
                {
                    myInstallationState = InstallationState.NoTKSC;
                }
            }

            if (!myFirstStart)
            {
                myVisible = true;
            }

            if (myInstallationState != InstallationState.Complete)
            {
                if (myInstallationState == InstallationState.NoTKSC)
                {
                    // no program
                    CLog.logInfo(VISU_ID, LOG_TAG, "TKS-C not exists");
                    // Assumes popupMessage was created from a "popup_message" design element.
                    popupMessage.onStart(myDisplay, CTranslate.translate("#1-6.No_TKSC_Header"), CTranslate.translate("#1-6.No_TKSC_Body"));
                }
                else if (myInstallationState == InstallationState.NoECTXT)
                {
                    // no ec.txt
                    CLog.logInfo(VISU_ID, LOG_TAG, "EC.TXT not exists");
                    popupMessage.onStart(myDisplay, CTranslate.translate("#1-6.No_EC_Header"), CTranslate.translate("#1-6.No_EC_Body"));
                }
            }
            else
            {
                try
                {
                    if (mainForm != null)
                    {
                        // Handlers are added on every show with a complete installation; clear
                        // removes them using new delegate instances, which match because delegates
                        // compare equal by target and method.
                        mainForm.LocationChanged += new EventHandler(onLocationChanged);
                        mainForm.Resize += new EventHandler(onStateChanged);
                    }
                    else
                    {
                        CQuadEnvironment._item.mainWindow.LocationChanged += new EventHandler(onLocationChanged);
                        CQuadEnvironment._item.mainWindow.StateChanged += new EventHandler(onStateChanged);
                    }
                    // Config mode takes priority, then a missing or failed account, then a direct
                    // show; the first show only sets myWillShow.
                    if (myConfigState)
                    {
                        ShowConfigTouch();
                    }
                    else if ((myLoginData == null) || (myConfigAccountState == true))
                    {
                        ShowConfigAccount();
                    }
                    else if (!myFirstStart)
                    {
                        tksc_Show();
                    }
                    else
                    {
                        myWillShow = true;
                    }
                }
                catch (Exception ex)
                {
                    CLog.logError(VISU_ID, LOG_TAG, ex);
                    // On a failure the quad is cleared so that no handlers or buttons are left
                    // half attached.
                    clear();
                }
            }
            myFirstStart = false;
        }

        /// <summary>
        /// Marks the quad as not visible, hides the communicator, detaches the window handlers and
        /// removes any config controls; errors are only logged.
        /// </summary>
        public void clear()
        {
            myVisible = false;
            try
            {
                tksc_Hide();
                if (mainForm != null)
                {
                    mainForm.LocationChanged -= new EventHandler(onLocationChanged);
                    mainForm.Resize -= new EventHandler(onStateChanged);
                }
                else
                {
                    CQuadEnvironment._item.mainWindow.LocationChanged -= new EventHandler(onLocationChanged);
                    CQuadEnvironment._item.mainWindow.StateChanged -= new EventHandler(onStateChanged);
                }
                ClearConfigTouch();
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
            }
        }

        #endregion

        #region foregroundChanged
        //	foregroundChanged
        public void foregroundChanged(bool _isFront)
        {
            CLog.logInfo(VISU_ID, LOG_TAG, "foregroundChanged = " + _isFront);
            try
            {
                if (isFront != _isFront)
                {
                    isFront = _isFront;
                    if (_isFront)
                    {
                        if (myVisible)
                        {
                            tksc_Show();
                        }
                    }
                    else
                    {
                        tksc_Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
            }
        }
        #endregion

        #region timer

        /// <summary>
        /// Runs every 10 s after the first ready message. pingCount counts ticks without an "ACK":
        /// ticks 1 and 2 send PING; tick 3 re-sends SHOW if the quad and window should be visible,
        /// restarts the program and sets the count to -6. From -6 it takes nine more ticks (about
        /// 90 s) to reach 3 again.
        /// </summary>
        private void onPingTimer(object sender, EventArgs e)
        {
            try
            {
                pingCount++;
                CLog.logInfo(VISU_ID, LOG_TAG, "PingCount = " + pingCount);
                if ((pingCount > 2) && (myVisible == true) && (myCommunicatorIsVisible == true))
                {
                    tksc_Show();
                }
                if (pingCount == 3)
                {
                    tksc_TryStart();
                    pingCount = -6;
                }
                else
                {
                    tksc_Ping();
                }
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
            }

            try
            {
                // The restart time is compared with the current clock only on every sixth tick
                // (about 60 s at the 10 s interval), so a given hour and minute is matched at most
                // once.
                if (myRestartTime.ToLower() != "off")
                {
                    myCheckTime++;
                    if (myCheckTime > 5)
                    {
                        myCheckTime = 0;
                        DateTime dtCheckTime;
                        if (DateTime.TryParse(myRestartTime, out dtCheckTime) == true)
                        {
                            if (dtCheckTime.Hour == DateTime.Now.Hour)
                            {
                                if (dtCheckTime.Minute == DateTime.Now.Minute)
                                {
                                    // After a restart the counter drops to 0 - 8500 = -8500, so
                                    // the next comparison waits 8506 ticks, roughly 23.6 hours.
                                    // The same minute therefore cannot trigger twice.
                                    myCheckTime = myCheckTime - 8500;
                                    tksc_Restart();
                                }
                            }
                        }
                        else
                        {
                            CLog.logInfo(VISU_ID, LOG_TAG, "RestartTime invalid: " + myRestartTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, "RestartTime invalid: " + myRestartTime, ex);
            }
        }

        /// <summary>
        /// Takes the oldest command under the lock and processes it; ProcessCommand calls back
        /// here, so one poll tick drains the whole queue recursively. Count is read outside the
        /// lock, while the callback thread may be appending.
        /// </summary>
        private void CheckCommandQueue()
        {
            if (myCommandQueue.Count > 0)
            {
                CLog.logInfo(VISU_ID, LOG_TAG, "CommandQueue = " + myCommandQueue.Count);
                string command;
                lock (this)
                {
                    command = myCommandQueue[0];
                    myCommandQueue.RemoveAt(0);
                }
                ProcessCommand(command);
            }
        }

        /// <summary>
        /// Every received command is first broadcast as "tksc.command". "ACK" and "TKS-C" mark the
        /// program as ready, and "ACK" also resets the ping counter. Unknown words and the listed
        /// error words are only broadcast.
        /// </summary>
        private void ProcessCommand(string _cmd)
        {
            // show if not shown
            if (myWillShow == true)
            {
                tksc_Show();
                myWillShow = false;
            }
            myFirstStart = false;
            CQuadEnvironment._item.sendBroadcast("tksc.command", _cmd);
            switch (_cmd)
            {
                case "ACK":
                    tksc_Ready();
                    tksc_Ack();
                    break;
                case "CLICK":
                    tksc_Click();
                    break;
                case "INVITE":
                    tksc_Invite();
                    break;
                case "BYE":
                    tksc_Bye();
                    break;
                case "STARTER":
                    break;
                case "TKS-C":
                    tksc_Ready();
                    break;
                case "ERROR_TIMEOUT":
                    break;
                case "ERROR_LOGIN":
                    break;
                case "ERROR_LICENCE":
                    break;
                case "UPDATE":
                    break;
            }

            // check commands
            CheckCommandQueue();
        }

        private void onPollTimer(object sender, EventArgs e)
        {
            // check commands
            CheckCommandQueue();

            // Asks WPF to re-evaluate command CanExecute states after each poll.
            CommandManager.InvalidateRequerySuggested();
        }
        #endregion

        /// <summary>
        /// Runs on a thread pool thread. Messages have the form "COMMAND SENDERIP". A message
        /// without a space throws on the second index; msg already holds the whole text and the
        /// sender becomes "", for example "CLICK" is queued as "CLICK". Messages from another
        /// sender address are dropped.
        /// </summary>
        private void onReceiveUDP(IAsyncResult ar)
        {
            lock (this)
            {
                // A null ping timer means onHaltPlugin ran; the loop then stops without re-arming.
                if (pingTimer == null)
                {
                    return;
                }

                UdpClient u = ((UdpState)(ar.AsyncState)).udp;
                IPEndPoint e = ((UdpState)(ar.AsyncState)).endP;

                try
                {
                    Byte[] receiveBytes = u.EndReceive(ar, ref e);
                    string receiveString = Encoding.ASCII.GetString(receiveBytes);
                    string msg = "";
                    string rIp = "";
                    string[] receiveArray;
                    try
                    {
                        receiveArray = receiveString.Split(' ');
                        msg = receiveArray[0];
                        rIp = receiveArray[1];
                    }
                    catch
                    {
                        rIp = "";
                        CLog.logInfo(VISU_ID, LOG_TAG, "Command without IP-Address");
                    }

                    if ((myLocalAddress == rIp) || (rIp == ""))
                    {
                        CLog.logInfo(VISU_ID, LOG_TAG, "received: " + receiveString);
                        myCommandQueue.Add(msg);
                    }
                }
                finally
                {
                    // Re-arms the receive in finally so that a failed EndReceive or parse does not
                    // end the listening loop.
                    u.BeginReceive(new AsyncCallback(onReceiveUDP), receiveState);
                }
            }
        }

        private void SendTKSC(string _cmd)
        {
            SendTKSC(_cmd, mySendPort);
        }

        /// <summary>
        /// Sends one ASCII datagram to localhost; nothing is sent after halt. Errors and short
        /// sends are only logged, and no retry or reply is expected.
        /// </summary>
        private void SendTKSC(string _cmd, int _port)
        {
            lock (this)
            {
                if (pingTimer == null)
                {
                    return;
                }

                CLog.logInfo(VISU_ID, LOG_TAG, "UDP Send (Port " + _port + "): " + _cmd);
                Byte[] sendBytes = Encoding.ASCII.GetBytes(_cmd);
                int intSend = 0;
                try
                {
                    intSend = udpClient.Send(sendBytes, sendBytes.Length, "localhost", _port);
                }
                catch (Exception ex)
                {
                    CLog.logError(LOG_TAG, "Error on send UDP: ", ex);
                    CLog.logInfo(LOG_TAG, "Error on send UDP: " + ex.ToString());
                }
                finally
                {
                    if (sendBytes.Length != intSend)
                    {
                        CLog.logInfo(LOG_TAG, "UDP-Send (Error): " + sendBytes.Length + " / " + intSend);
                    }
                }
            }
        }

        /// <summary>
        /// Kills every process with the given name; the first failure stops the loop and is
        /// ignored.
        /// </summary>
        private void Kill(string _procName)
        {
            Process[] localByName = Process.GetProcessesByName(_procName);
            try
            {
                foreach (Process proc in localByName)
                {
                    proc.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Brings the main window of every process with the given name to the foreground.
        /// </summary>
        private void ActivateApplication(string _procName)
        {
            Process[] localByName = Process.GetProcessesByName(_procName);
            try
            {
                foreach (Process proc in localByName)
                {
                    SetForegroundWindow(proc.MainWindowHandle);
                }
            }
            catch { }
        }

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath", SetLastError = true)]
        public static extern int SHGetSpecialFolderPath(int hwndOwner, StringBuilder lpszPath, uint nFolder, int fCreate);
        /// <summary>
        /// Asks the shell for the common documents folder into a 1024-character buffer; the return
        /// value of the call is not checked.
        /// </summary>
        private string GetCommonDocumentsFolder()
        {
            const uint CSIDL_COMMON_DOCS = 0x002e;
            StringBuilder path = new StringBuilder(1024);
            SHGetSpecialFolderPath(0, path, CSIDL_COMMON_DOCS, 0);
            return path.ToString();
        }
        /// <summary>
        /// True when at least one process with the given name is running.
        /// </summary>
        private bool ProcessExists(string _procName)
        {
            bool boExists = false;
            Process[] localByName = Process.GetProcessesByName(_procName);
            try
            {
                foreach (Process proc in localByName)
                {
                    boExists = true;
                }
            }
            catch { }
            return boExists;
        }

        /// <summary>
        /// Stops pinging and clears isReady, so the next ready message runs tksc_Ready again. QUIT
        /// is sent directly on the socket, and only if this plugin has started the program at least
        /// once.
        /// </summary>
        private void tksc_Exit()
        {
            lock (this)
            {
                if (pingTimer == null)
                {
                    return;
                }

                pingTimer.Stop();
                isReady = false;
                if (myTKSC != null)
                {
                    byte[] sendBytes = Encoding.ASCII.GetBytes("QUIT");
                    udpClient.Send(sendBytes, sendBytes.Length, "localhost", mySendPort);
                }
            }
        }

        /// <summary>
        /// Hides the shared message box whatever the answer.
        /// </summary>
        internal void onConfirm(bool _ok)
        {
            CMessageBox._item.hide();
        }

        /// <summary>
        /// An already running instance is first sent NOOSSTART on the fixed port 55555, given 3 s
        /// on the UI thread and then killed. Missing path, user name or password throw exceptions
        /// with "#..." messages, which tksc_TryStart catches to ask for an account.
        /// </summary>
        private void tksc_Start()
        {
            // start
            string sFileName = GetTKSPath();
            if (ProcessExists("tks-communicator") == true)
            {
                SendTKSC("NOOSSTART", 55555);
                System.Threading.Thread.Sleep(3000);
                CLog.logInfo(VISU_ID, LOG_TAG, "Kill process");
                Kill("tks-communicator");
            }
            if (sFileName == "")
            {
                CLog.logInfo(VISU_ID, LOG_TAG, "ApplicationPath not valid");
                throw new Exception("#noAppPath");
            }
            if ((myLoginData == null) || (myLoginData.Username == ""))
            {
                throw new Exception("#noUserName");
            }
            if (myLoginData.Password == "")
            {
                throw new Exception("#noPassword");
            }
            myTKSC = new Process();
            myTKSC.StartInfo.FileName = sFileName;
            // /T is 1 when the environment's ScreenMode is non-zero, otherwise 0.
            int imOsScale = 0;
            if (CQuadEnvironment._item.ScreenMode != 0)
            {
                imOsScale = 1;
            }
            // The port this plugin listens on is passed as /S and the port it sends to as /R;
            // values that may contain spaces or quotes go through QuoteArgument.
            myTKSC.StartInfo.Arguments =
                " /D=" + myDesignType +
                " " + QuoteArgument("/I=" + myIPAddress) +
                " " + QuoteArgument("/U=" + myLoginData.Username) +
                " " + QuoteArgument("/P=" + myLoginData.Password) +
                " /H=" + myLocalAddress +
                " /L=" + CTranslate.translate("#1-6.lcode") +
                " /S=" + myReceivePort +
                " /R=" + mySendPort +
                " /T=" + imOsScale;
            CLog.logInfo(VISU_ID, LOG_TAG, myTKSC.StartInfo.FileName);
            // Masks the password by replacing the exact quoted form built above, so the log shows
            // " /P=***" even when quoting changed the argument.
            CLog.logInfo(VISU_ID, LOG_TAG, "Paramater: " + myTKSC.StartInfo.Arguments.Replace(" " + QuoteArgument("/P=" + myLoginData.Password), " /P=***"));

            myTKSC.Start();
        }

        /// <summary>
        /// Quotes one argument for the usual Windows command-line parsing: backslashes count only
        /// before a quote or the closing quote. For `/U=a "b"` the result is `"/U=a \"b\""`. For
        /// `/I=C:\x y\` the trailing backslash is doubled, giving `"/I=C:\x y\\"`. Arguments
        /// without whitespace or quotes are returned unchanged.
        /// </summary>
        private static string QuoteArgument(string _arg)
        {
            if (_arg.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return _arg;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in _arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Does nothing in config mode. Otherwise it broadcasts visibility, places the window and
        /// sends the size. With ActualWidth 800, ActualHeight 600 and both scales 1.25, the message
        /// is SIZE|1000|700, because (600 - 40) * 1.25 = 700. The 40 units at the top stay free,
        /// matching the offset in tksc_Move.
        /// </summary>
        private void tksc_Show()
        {
            if (myConfigState == false)
            {
                CQuadEnvironment._item.sendBroadcast("tksc.visible", "true");
                CLog.logInfo(VISU_ID, LOG_TAG, "Move");
                tksc_Move();
                CLog.logInfo(VISU_ID, LOG_TAG, "Size");
                SendTKSC("SIZE|" + (int)(myDisplay.ActualWidth * CQuadEnvironment._item.scaleWidth) + "|" + (int)((myDisplay.ActualHeight - 40) * CQuadEnvironment._item.scaleHeight));
                CLog.logInfo(VISU_ID, LOG_TAG, "Show");
                SendTKSC("SHOW");
                myCommunicatorIsVisible = true;
            }
        }

        /// <summary>
        /// Clears the pending flag, stops the program and starts it again, then waits 500 ms on the
        /// UI thread before showing it. The ping timer stays stopped until the new instance reports
        /// ready.
        /// </summary>
        private void tksc_Restart()
        {
            myRestart = false;

            tksc_Exit();
            tksc_TryStart();
            System.Threading.Thread.Sleep(500);
            if (myVisible == true)
            {
                tksc_Show();
            }
        }

        /// <summary>
        /// Reused for each position calculation in tksc_Move; created in run.
        /// </summary>
        Point pos;
        /// <summary>
        /// Sends the screen position of the display's top-left corner, 40 units lower. Without a
        /// form, PointFromScreen of (0,0) on a display at screen (100,200) gives (-100,-200); with
        /// scale 1 the Y becomes -240, and MOVE|100|240 is sent. The form branch subtracts 40 a
        /// second time, so a client origin at (100,200) gives MOVE|100|280.
        /// </summary>
        private void tksc_Move()
        {
            pos.X = 0;
            pos.Y = 0;
            if (mainForm != null)
            {
                System.Drawing.Point posWin = new System.Drawing.Point((int)pos.X, (int)pos.Y);
                posWin = mainForm.PointToClient(posWin);
                pos.X = posWin.X;
                pos.Y = posWin.Y - 40;
            }
            else
            {
                pos = myDisplay.PointFromScreen(pos);
            }
            int ilMoveX = (int)(pos.X * CQuadEnvironment._item.scaleWidth);
            int ilMoveY = (int)((pos.Y - 40) * CQuadEnvironment._item.scaleHeight);

            SendTKSC("MOVE|" + (-ilMoveX) + "|" + (-ilMoveY));
        }

        private void onLocationChanged(object sender, EventArgs e)
        {
            tksc_Move();
        }

        /// <summary>
        /// Runs once per start, on "ACK" or "TKS-C". It shows or hides the new window to match the
        /// quad and then starts the ping timer, unless the plugin has halted.
        /// </summary>
        private void tksc_Ready()
        {
            if (isReady == false)
            {
                if (myVisible == true)
                {
                    tksc_Show();
                }
                else
                {
                    tksc_Hide();
                }
                isReady = true;
                CLog.logInfo(VISU_ID, LOG_TAG, "Start Ping-Timer");
                lock (this)
                {
                    if (pingTimer != null)
                    {
                        pingTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Minimizing hides the window; restoring shows it again only if the quad is visible and
        /// the window was shown before the minimize.
        /// </summary>
        private void onStateChanged(object sender, EventArgs e)
        {
            if (mainForm != null)
            {
                System.Windows.Forms.FormWindowState lastState = mainForm.WindowState;
                if (lastState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    tksc_Hide();
                }
                else
                {
                    if ((myVisible == true) && (myCommunicatorIsVisible == true))
                    {
                        tksc_Show();
                    }
                }
            }
            else
            {
                WindowState lastState = CQuadEnvironment._item.mainWindow.WindowState;
                if (lastState == WindowState.Minimized)
                {
                    tksc_Hide();
                }
                else
                {
                    if ((myVisible == true) && (myCommunicatorIsVisible == true))
                    {
                        tksc_Show();
                    }
                }
            }
        }

        /// <summary>
        /// Passes clicks from the communicator on to the host's touch timeout.
        /// </summary>
        private void tksc_Click()
        {
            CLog.logInfo(VISU_ID, LOG_TAG, "Reset Timeout MyTouch");
            CQuadEnvironment._item.resetMyTouchTimeout();
        }

        private void tksc_Ack()
        {
            pingCount = 0;
        }

        /// <summary>
        /// An incoming call mutes audio when the login asks for it and brings this quad to the
        /// front when the login allows that.
        /// </summary>
        private void tksc_Invite()
        {
            CLog.logInfo(VISU_ID, LOG_TAG, "INVITE");
            if ((myLoginData != null) && (myLoginData.SendMute == true))
            {
                CQuadEnvironment._item.sendBroadcast("audio.mute", "on");
            }
            if ((myLoginData != null) && (myLoginData.CanBringToFront == true))
            {
                bringOnTop();
                CLog.logInfo(VISU_ID, LOG_TAG, "...bring On Top");
            }
        }

        /// <summary>
        /// Ends the mute started by tksc_Invite for logins with SendMute.
        /// </summary>
        private void tksc_Bye()
        {
            if ((myLoginData != null) && (myLoginData.SendMute == true))
            {
                CQuadEnvironment._item.sendBroadcast("audio.mute", "off");
            }
        }

        private void tksc_Ping()
        {
            SendTKSC("PING");
        }

        /// <summary>
        /// The hide is always sent, even if the window is already hidden; with a non-zero
        /// ScreenMode the named client process is brought back to the foreground.
        /// </summary>
        private void tksc_Hide()
        {
            CQuadEnvironment._item.sendBroadcast("tksc.visible", "false");
            SendTKSC("HIDE");
            myCommunicatorIsVisible = false;
            if (CQuadEnvironment._item.ScreenMode != 0)
            {
                ActivateApplication("hs_client_net");
            }
        }

        /// <summary>
        /// With no login, a visible quad shows the account button at once. A hidden quad lets
        /// tksc_Start throw "#noUserName", which sets myConfigAccountState so that the next show
        /// offers the account button.
        /// </summary>
        private void tksc_TryStart()
        {
            if ((myLoginData == null) && (myVisible == true))
            {
                ShowConfigAccount();
                return;
            }
            try
            {
                tksc_Start();
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
                myConfigAccountState = true;
                if (myVisible == true)
                {
                    ShowConfigAccount();
                }
            }
        }

        /// <summary>
        /// A null myLoginData throws here and the exception is only logged.
        /// </summary>
        private void bringOnTop()
        {
            try
            {
                if (myLoginData.CanBringToFront == true)
                {
                    CQuadEnvironment._item.onTopAndClearPopups(this);
                }
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, "bringOnTop", ex);
            }
        }

        /// <summary>
        /// Reads the default value of the program's App Paths registry key; returns "" when the key
        /// is missing.
        /// </summary>
        private string GetTKSPath()
        {
            using (Microsoft.Win32.RegistryKey tksKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\tks-communicator.exe", false))
            {
                if (tksKey != null)
                {
                    return (string)tksKey.GetValue("", "");
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first entry for the given user whose MAC equals this machine's freshly
        /// requested MAC, or null.
        /// </summary>
        private TKSLoginData GetLogInData(string _qcUser)
        {
            string id = NetUtils.RequestMACAddress();
            foreach (TKSLoginData data in myLogIns)
            {
                if ((data.QCUser == _qcUser) && (data.MAC == id))
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the list only once until ClearLoginList; row clicks go to onConfigureAccount and
        /// the delete button goes to onDeleteAccount, both with the clicked row index.
        /// </summary>
        private void ShowLoginList()
        {
            if (lstLogin == null)
            {
                lstLogin = new CQuadListe();
                lstLogin.show(myDisplay, false, dataBtnDeleteAccount, false, true);
                lstLogin.setDataList(getLoginList(), 0,
                    new CQuadListe.DelegateOnClickCallback(onConfigureAccount),
                    new CQuadListe.DelegateOnClickCallback(onDeleteAccount),
                    false);
            }
        }
        private void ClearLoginList()
        {
            if (lstLogin != null)
            {
                lstLogin.clear(myDisplay);
                lstLogin = null;
            }
        }
        /// <summary>
        /// Lists only entries whose MAC equals this machine's, in myLogIns order; GetAccountByIndex
        /// counts the same way, so a row index maps back to the right entry.
        /// </summary>
        public List<CListeDataItem> getLoginList()
        {
            List<CListeDataItem> items = new List<CListeDataItem>();

            foreach (TKSLoginData data in myLogIns)
            {
                if (data.MAC == myMAC)
                {
                    CListeDataItem addItem = new CListeDataItem();
                    addItem.myText1 = CTranslate.translate("#1-6.User");
                    addItem.myText2 = data.QCUser;
                    addItem.myIcon = icoConfigureAccount;
                    items.Add(addItem);
                }
            }

            return items;
        }

        /// <summary>
        /// Creates the config button only when the design data defined one; otherwise nothing
        /// appears and the click path cannot run.
        /// </summary>
        private void ShowConfigButton(CButton.DelegateOnClick _onClick)
        {
            if (dataBtnConfig != null)
            {
                myConfigBtn = new CButton(dataBtnConfig);
                myConfigBtn.run(myDisplay, _onClick);
            }
        }
        private void ClearConfigButton()
        {
            if (myConfigBtn != null)
            {
                myConfigBtn.clear();
                myConfigBtn = null;
            }
        }

        /// <summary>
        /// The login list and button appear only while config mode is on.
        /// </summary>
        private void ShowConfigTouch()
        {
            if (myConfigState == true)
            {
                ShowLoginList();
                ShowConfigButton(onBtnConfigClick);
            }
        }
        private void ClearConfigTouch()
        {
            ClearConfigButton();
            ClearLoginList();
        }

        /// <summary>
        /// In config mode, creates and registers an empty login for the current user when none
        /// exists; it neither refreshes the list nor opens the popup.
        /// </summary>
        private void onBtnConfigClick()
        {
            ClearConfigButton();
            if (myLoginData == null)
            {
                myLoginData = new TKSLoginData(CQuadEnvironment._item.currentUser);
                myLogIns.Add(myLoginData);
            }
        }

        private void ShowConfigAccount()
        {
            ShowConfigButton(onBtnConfigAccountClick);
        }
        private void ClearConfigAccount()
        {
            ClearConfigButton();
        }

        /// <summary>
        /// A new login is created but not added to myLogIns; myAccountCreated defers adding it
        /// until onSetupOk, so aborting discards it.
        /// </summary>
        private void onBtnConfigAccountClick()
        {
            ClearConfigButton();
            if (myLoginData == null)
            {
                myLoginData = new TKSLoginData(CQuadEnvironment._item.currentUser);
                myAccountCreated = true;
            }
            ConfigureAccount(myLoginData);
        }

        /// <summary>
        /// Makes the given entry current, shows the on-screen keyboard and opens the popup on it
        /// with this plugin's OK and abort handlers.
        /// </summary>
        private void ConfigureAccount(TKSLoginData _data)
        {
            myLoginData = _data;
            CTastatur._item.show();
            popupConfig._onOk = onSetupOk;
            popupConfig._onAbort = onSetupAbort;
            popupConfig.show(_data);
        }

        private void onConfigureAccount(int _topLine, int _clickLine)
        {
            myLoginData = GetAccountByIndex(_clickLine);
            if (myLoginData != null)
            {
                ConfigureAccount(myLoginData);
            }
        }

        /// <summary>
        /// Removes the clicked entry, rebuilds the visible list, saves, then selects the current
        /// user's login again, which is null if that login was deleted.
        /// </summary>
        private void onDeleteAccount(int _topLine, int _clickLine)
        {
            myLoginData = GetAccountByIndex(_clickLine);
            myLogIns.Remove(myLoginData);
            lstLogin.setDataList(getLoginList(), 0,
                new CQuadListe.DelegateOnClickCallback(onConfigureAccount),
                new CQuadListe.DelegateOnClickCallback(onDeleteAccount),
                false);
            writeUserDefData();
            myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
        }

        #region Configuration popup
        /// <summary>
        /// Copies the edited values into the current login, adds it if it was newly created, and
        /// saves. In config mode the restart waits until onSetConfigState ends config; otherwise it
        /// happens at once.
        /// </summary>
        public void onSetupOk(TKSLoginData _data)
        {
            myConfigAccountState = false;
            popupConfig.hide();
            CTastatur._item.hide();

            myLoginData.Assign(_data);
            if (myAccountCreated)
            {
                myLogIns.Add(myLoginData);
                myAccountCreated = false;
            }

            writeUserDefData();
            if (myConfigState)
            {
                myRestart = true;
            }
            else
            {
                tksc_Restart();
            }
        }

        /// <summary>
        /// Discards the edit by selecting the stored login again. If none exists,
        /// myConfigAccountState stays as it was and the account button is shown again.
        /// </summary>
        public void onSetupAbort()
        {
            popupConfig.hide();
            CTastatur._item.hide();
            myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
            if (myLoginData != null)
            {
                myConfigAccountState = false;
            }
            else
            {
                ShowConfigAccount();
            }
        }
        #endregion

        #region user def file

        /// <summary>
        /// Writes all logins, from every machine, as
        /// &lt;userdef&gt;&lt;logins&gt;…&lt;/logins&gt;&lt;/userdef&gt; and uploads the bytes
        /// under this plugin's id. The writer must be closed before ToArray so that buffered output
        /// reaches the stream.
        /// </summary>
        private void writeUserDefData()
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                XmlWriter xmlWriter = XmlWriter.Create(stream);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("userdef");

                xmlWriter.WriteStartElement("logins");
                foreach (TKSLoginData userLogIn in myLogIns)
                {
                    userLogIn.WriteToXML(xmlWriter);
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Close();

                CQuadEnvironment._item.uploadUserDef(myId, stream.ToArray());
            }
            catch (Exception ex)
            {
                CLog.logError(VISU_ID, LOG_TAG, ex);
            }
        }

        /// <summary>
        /// Counts the entries that belong to this machine's MAC.
        /// </summary>
        private int AccountCount()
        {
            int imCount = 0;
            foreach (TKSLoginData userLogIn in myLogIns)
            {
                if (userLogIn.MAC == myMAC)
                {
                    imCount++;
                }
            }
            return imCount;
        }
        /// <summary>
        /// Maps a row index of getLoginList to its entry. imIdx counts matching entries from -1 and
        /// is checked right after each increment. For entries [A mine, B other, C mine], index 1
        /// passes A (0), skips B and returns C (1). An index beyond the matches gives null.
        /// </summary>
        private TKSLoginData GetAccountByIndex(int _idx)
        {
            int imIdx = -1;
            foreach (TKSLoginData userLogIn in myLogIns)
            {
                if (userLogIn.MAC == myMAC)
                {
                    imIdx++;
                }
                if (imIdx == _idx)
                {
                    return userLogIn;
                }
            }
            return null;
        }

        #endregion
    }
}
