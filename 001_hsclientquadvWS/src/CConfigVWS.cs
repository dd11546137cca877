/*
 * Holds the login details for a station and presents a popup in which they are edited.
 * TKSLoginData carries the MAC address, user names, password and two flags, can copy itself from
 * another instance and writes itself out as a login XML element. CConfigVWS takes its layout from
 * static data parsed by loadXmlData, builds its header, two input fields and four click areas in
 * run, and loads a TKSLoginData into them in show. On confirm it writes the edited values back
 * into that same object before passing it to the okay callback, and clear tears the controls down
 * so run can build them again.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using hs_client_framework;

namespace hs_client_quad_vWS
{
    /// <summary>
    /// Plain carrier of login values. The one- and three-argument constructors fill the MAC from
    /// NetUtils, while the four-argument one takes it as given; every string starts as empty rather
    /// than null.
    /// </summary>
    public class TKSLoginData
    {
        public string MAC
        {
            get { return myMAC; }
            set { myMAC = value; }
        }
        public string QCUser
        {
            get { return myQCUser; }
            set { myQCUser = value; }
        }
        public string Username
        {
            get { return myUsername; }
            set { myUsername = value; }
        }
        public string Password
        {
            get { return myPassword; }
            set { myPassword = value; }
        }

        private string myMAC = "";
        private string myQCUser = "";
        private string myUsername = "";
        private string myPassword = "";
        /// <summary>
        /// Written out as is_mainstation; it defaults to true under every constructor, as SendMute
        /// does.
        /// </summary>
        public bool CanBringToFront = true;
        public bool SendMute = true;

        public TKSLoginData(string _qcuser)
        {
            myMAC = NetUtils.RequestMACAddress();
            myQCUser = _qcuser; myUsername = ""; myPassword = "";
        }

        public TKSLoginData(string _qcuser, string _user, string _password)
        {
            myMAC = NetUtils.RequestMACAddress();
            myQCUser = _qcuser;
            myUsername = _user;
            myPassword = _password;
        }

        public TKSLoginData(string _mac, string _qcuser, string _user, string _password)
        {
            myMAC = _mac;
            myQCUser = _qcuser;
            myUsername = _user;
            myPassword = _password;
        }

        /// <summary>
        /// Writes a single login element with six attributes; the flags go out through
        /// bool.ToString, so as True or False. A writer failure is logged here and not passed to
        /// the caller.
        /// </summary>
        public void WriteToXML(XmlWriter _xml)
        {
            try
            {
                _xml.WriteStartElement("login");
                _xml.WriteAttributeString("mac", myMAC);
                _xml.WriteAttributeString("qcuser", myQCUser);
                _xml.WriteAttributeString("username", myUsername);
                _xml.WriteAttributeString("password", myPassword);
                _xml.WriteAttributeString("is_mainstation", CanBringToFront.ToString());
                _xml.WriteAttributeString("send_mute", SendMute.ToString());
                _xml.WriteEndElement();
            }
            catch (Exception err)
            {
                CLog.logError(0, "TKS-C", err);
            }
        }

        /// <summary>
        /// Copies every value, flags included, from _data into this instance, so each object keeps
        /// its own fields afterwards; a null _data throws here.
        /// </summary>
        public void Assign(TKSLoginData _data)
        {
            myMAC = _data.MAC;
            myQCUser = _data.QCUser;
            myUsername = _data.Username;
            myPassword = _data.Password;
            CanBringToFront = _data.CanBringToFront;
            SendMute = _data.SendMute;
        }
    }

    /// <summary>
    /// Pairs a UDP client with an endpoint so both can be passed around as one object.
    /// </summary>
    public class UdpState
    {
        public System.Net.Sockets.UdpClient udp;
        public System.Net.IPEndPoint endP;
    }

    /// <summary>
    /// Login settings popup. The layout data fields are static and shared by every instance, while
    /// the controls built from them belong to each instance.
    /// </summary>
    public class CConfigVWS : CAlphaPopupBase
    {
        public CConfigVWS() : base() { }

        /// <summary>
        /// Callback shapes: okay receives the edited login data, and the action callback takes
        /// nothing.
        /// </summary>
        public delegate void dlgOnOkay(TKSLoginData _data);
        public delegate void dlgOnAction();

        private delegate void dlgOnRefreshDisplay();
        
        /// <summary>
        /// Write-only hooks set by the owner; while they are unset, onOk and onAbort do nothing.
        /// </summary>
        internal dlgOnOkay _onOk { set { myOnOk = value; } }
        internal dlgOnAction _onAbort { set { myOnAbort = value; } }


        /// <summary>
        /// Reads the children of the element the reader is on until its matching end tag, storing
        /// each known one in a static field. Unknown names are skipped and a repeated name replaces
        /// the earlier data. It has to run before run, since run builds only the controls whose
        /// data is present; on a parse error the data read so far stays in place and the error is
        /// logged.
        /// </summary>
        public static void loadXmlData(XmlReader _xml)
        {
            try
            {
                if (!_xml.IsEmptyElement)
                {
                    string resName = _xml.Name;
                    while (_xml.Read())
                    {
                        if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == resName)
                            break;
                        if (_xml.NodeType == XmlNodeType.Element)
                        {
                            switch (_xml.Name)
                            {
                                case "popup_header": popupMainHeaderData = new CAlphaPopupHeaderData(_xml); break;
                                case "username": fldUsernameData = new CAlphaPopupFieldData(_xml); break;
                                case "password": fldPasswordData = new CAlphaPopupFieldData(_xml); break;
                                case "can_bring_to_front": clickCanBringtoFrontData = new CPopupClickAreaData(_xml); break;
                                case "send_mute": clickSendMuteData = new CPopupClickAreaData(_xml); break;
                                case "click_ok": clickOkData = new CPopupClickAreaData(_xml); break;
                                case "click_esc": clickEscData = new CPopupClickAreaData(_xml); break;
                            }
                        }
                    }
                }
            }
            catch(Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Builds the editable part of the popup. Each control is created only when its layout data
        /// was loaded, and the input fields come from the base class input list and are enabled for
        /// typing.
        /// </summary>
        private void run_main()
        {
            if (popupMainHeaderData != null)
            {
                popupMainHeader = new CAlphaPopupHeader(popupMainHeaderData);
                popupMainHeader.run(this);
            }
            if (fldUsernameData != null)
            {
                fldUsername = myInputList.createInputField(fldUsernameData);
                fldUsername._isDisabled = false;
            }
            if (fldPasswordData != null)
            {
                fldPassword = myInputList.createInputField(fldPasswordData);
                fldPassword._isDisabled = false;
            }
            if (clickCanBringtoFrontData != null)
            {
                clickCanBringToFront = new CPopupClickArea(this, clickCanBringtoFrontData);
                clickCanBringToFront.run(this);
            }
            if (clickSendMuteData != null)
            {
                clickSendMute = new CPopupClickArea(this, clickSendMuteData);
                clickSendMute.run(this);
            }
        }
        /// <summary>
        /// Attaches the popup to the main canvas first so the controls built next have a host, then
        /// adds the okay and escape areas after the editable ones.
        /// </summary>
        public void run()
        {
            try
            {
                base.run(CQuadEnvironment._item.mainCanvas);
                run_main();
                if (clickOkData != null)
                {
                    clickOk = new CPopupClickArea(this, clickOkData);
                    clickOk.run(this);
                }
                if (clickEscData != null)
                {
                    clickEsc = new CPopupClickArea(this, clickEscData);
                    clickEsc.run(this);
                }
            }
            catch(Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Precondition: run has built both click areas and both fields; otherwise the resulting
        /// exception is logged and the assignments after it stay undone. The data object is kept by
        /// reference, not copied.
        /// </summary>
        public void show(TKSLoginData _data)
        {
            try
            {
                base.show();
                myConfigData = _data;
                clickCanBringToFront._secState = myConfigData.CanBringToFront;
                clickSendMute._secState = myConfigData.SendMute;
                fldUsername._value = myConfigData.Username;
                fldPassword._value = myConfigData.Password;
            }
            catch(Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Clears and drops each editable control, skipping those already null, so a repeated call,
        /// or a call after run built only some controls, passes over them.
        /// </summary>
        private void clear_main()
        {
            try
            {
                if (popupMainHeader != null)
                {
                    popupMainHeader.clear();
                    popupMainHeader = null;
                }
                if (fldUsername != null)
                {
                    fldUsername.clear();
                    fldUsername = null;
                }
                if (fldPassword != null)
                {
                    fldPassword.clear();
                    fldPassword = null;
                }
                if (clickCanBringToFront != null)
                {
                    clickCanBringToFront.clear();
                    clickCanBringToFront = null;
                }
                if (clickSendMute != null)
                {
                    clickSendMute.clear();
                    clickSendMute = null;
                }
            }
            catch(Exception err)
            {
                CLog.logError(err.ToString());
            }
        }
        /// <summary>
        /// Removes the editable controls, then the okay and escape areas, and only then the base
        /// popup, the reverse of the order in which run builds them.
        /// </summary>
        public void clear()
        {
            try
            {
                clear_main();
                if (clickOk != null)
                {
                    clickOk.clear();
                    clickOk = null;
                }
                if (clickEsc != null)
                {
                    clickEsc.clear();
                    clickEsc = null;
                }
                base.clear();
            }
            catch(Exception err)
            {
                CLog.logError(err.ToString());
            }
        }

        /// <summary>
        /// Copies the flags and field texts back into the object given to show, so the caller's
        /// instance changes in place, then hands it to the callback. With no callback set, nothing
        /// is copied.
        /// </summary>
        private void onOk()
        {
            if (myOnOk != null)
            {
                myConfigData.CanBringToFront = clickCanBringToFront._secState;
                myConfigData.SendMute = clickSendMute._secState;
                myConfigData.Username = fldUsername._value;
                myConfigData.Password = fldPassword._value; 
                myOnOk(myConfigData);
            }
        }
        private void onAbort() { if (myOnAbort != null) myOnAbort(); }

        /// <summary>
        /// Keys 1 and 2 confirm or abort only when _isPrimary is true. Keys 3 and 4 toggle the two
        /// flags whatever _isPrimary is, and change only the click areas until onOk copies them
        /// out.
        /// </summary>
        public override void onKeyUp(int _key, bool _isPrimary)
        {
            if (_isPrimary)
            {
                if (_key == 1)
                    onOk();
                else if (_key == 2)
                    onAbort();
            }
            if (_key == 3)
                clickCanBringToFront._secState = !clickCanBringToFront._secState;
            else if (_key == 4)
                clickSendMute._secState = !clickSendMute._secState;
        }

        private bool myCanBringToFront = true;
        private bool mySendMute = true;
        private string myUserName = "";
        private string myPassword = "";

        private TKSLoginData myConfigData;
        
        /// <summary>
        /// Layout data shared by all instances and filled by loadXmlData; each instance field after
        /// one of these holds the control that run builds from it.
        /// </summary>
        private static CAlphaPopupHeaderData popupMainHeaderData;
        private CAlphaPopupHeader popupMainHeader;

        private static CAlphaPopupFieldData fldUsernameData;
        private CAlphaPopupField fldUsername;

        private static CAlphaPopupFieldData fldPasswordData;
        private CAlphaPopupField fldPassword;

        private static CPopupClickAreaData clickCanBringtoFrontData;
        private CPopupClickArea clickCanBringToFront;

        private static CPopupClickAreaData clickSendMuteData;
        private CPopupClickArea clickSendMute;

        private static CPopupClickAreaData clickOkData;
        private CPopupClickArea clickOk;

        private static CPopupClickAreaData clickEscData;
        private CPopupClickArea clickEsc;

        private dlgOnOkay myOnOk;
        private dlgOnAction myOnAbort;
    }
}
