/*
 * Describes the settings of a mail plugin as a list of parameter descriptors, and turns a
 * filled-in configuration back into two UTF-8 XML payloads. The constructor fills m_parameterInfo
 * once, and GetParameterInfo hands out that same list to every caller. CreateProjectData writes
 * the global interval and, for each account, the protocol, server, chosen port, SSL flag, login
 * and optional data object. CreateUserData writes each account's display, removal and password
 * settings. Both expect the configuration's "account" entry to be a List<Object> of per-account
 * dictionaries whose keys match the descriptor keys declared in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace ENetClient.Plugins.Parameters
{
    /// <summary>
    /// Email Plugin
    /// </summary>
    public class Parameters_1_1: AbstractParameters
    {
        /// <summary>
        /// Plugin ID
        /// </summary>
        private const string PLUGIN_ID = "1-1";
        
        /// <summary>
        /// Parameter information of the plugin
        /// </summary>
        private IList<IDictionary<string, object>> m_parameterInfo = new List<IDictionary<string, object>>();

        /// <summary>
        /// Create instance of Parameters
        /// </summary>
        public Parameters_1_1()
        {
            // Each descriptor is a dictionary with fields such as "key", "name" and "type"; "key"
            // is the name under which the configured value is later looked up in CreateProjectData
            // and CreateUserData. The interval choices hold minute counts as strings, with "0" for
            // the off entry.
            IDictionary<string, object> intervall = new Dictionary<string, object>();
            intervall["key"] = "interval";
            intervall["name"] = "mail.interval";
            intervall["type"] = LIST_PARAMETER_TYPE;
            IList<IDictionary<string, object>> list = new List<IDictionary<string, object>>();
            IDictionary<string, object> off = new Dictionary<string, object>();
            off["value"] = "0";
            off["name"] = "mail.interval.off";
            list.Add(off);
            IDictionary<string, object> minute5 = new Dictionary<string, object>();
            minute5["value"] = "5";
            minute5["name"] = "mail.interval.5min";
            list.Add(minute5);
            IDictionary<string, object> minute15 = new Dictionary<string, object>();
            minute15["value"] = "15";
            minute15["name"] = "mail.interval.15min";
            list.Add(minute15);
            IDictionary<string, object> minute30 = new Dictionary<string, object>();
            minute30["value"] = "30";
            minute30["name"] = "mail.interval.30min";
            list.Add(minute30);
            IDictionary<string, object> hour1 = new Dictionary<string, object>();
            hour1["value"] = "60";
            hour1["name"] = "mail.interval.1h";
            list.Add(hour1);
            // The choice list is stored under a key equal to the type constant itself, the same
            // pattern the protocol list uses below.
            intervall[LIST_PARAMETER_TYPE] = list;
            m_parameterInfo.Add(intervall);
            // The factory entry with key "account" allows one to five instances. Every later
            // descriptor with "instance" = "account" is filled per instance, and CreateProjectData
            // reads those values from the per-account dictionaries in the "account" list.
            IDictionary<string, object> account = new Dictionary<string, object>();
            account["key"] = "account";
            account["name"] = "account.management";
            account["type"] = FACTORY_PARAMETER_TYPE;
            account["min"] = 1;
            account["max"] = 5;
            m_parameterInfo.Add(account);
            IDictionary<string, object> name = new Dictionary<string, object>();
            name["key"] = "accountname";
            name["instance"] = "account";
            // Marked primary; accountname is also read directly by both Create methods, so an
            // account without it is left out of both outputs.
            name["primary"] = true;
            name["name"] = "account.name";
            name["type"] = INLINE_TEXT_PARAMETER_TYPE;
            name["min"] = 1;
            name["max"] = 255;
            m_parameterInfo.Add(name);
            IDictionary<string, object> newmail = new Dictionary<string, object>();
            newmail["key"] = "display_newmail";
            newmail["instance"] = "account";
            newmail["name"] = "mail.display.newmail";
            newmail["type"] = CHECK_PARAMETER_TYPE;
            newmail["text"] = "mail.display.newmail.text";
            m_parameterInfo.Add(newmail);
            IDictionary<string, object> removemail = new Dictionary<string, object>();
            removemail["key"] = "remove_from_server";
            removemail["instance"] = "account";
            removemail["name"] = "mail.remove.from.server";
            removemail["type"] = CHECK_PARAMETER_TYPE;
            removemail["text"] = "mail.remove.from.server.text";
            m_parameterInfo.Add(removemail);
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["key"] = "data";
            data["instance"] = "account";
            data["name"] = "new.mail.data";
            data["type"] = INPUT_PARAMETER_TYPE;
            // Optional, because CreateProjectData adds the dpt attribute only when the account
            // contains a "data" key.
            data["allowempty"] = true;
            m_parameterInfo.Add(data);
            IDictionary<string, object> protocol = new Dictionary<string, object>();
            protocol["key"] = "protocol";
            protocol["instance"] = "account";
            protocol["name"] = "mail.protocol";
            protocol["type"] = LIST_PARAMETER_TYPE;
            IList<IDictionary<string, object>> options = new List<IDictionary<string, object>>();
            IDictionary<string, object> imap = new Dictionary<string, object>();
            // "IMAP" and "POP3" are compared case-sensitively in CreateProjectData, where only
            // "POP3" selects the POP3 ports and every other value falls through to the IMAP ports.
            imap["value"] = "IMAP";
            imap["name"] = "mail.protocol.imap";
            options.Add(imap);
            IDictionary<string, object> pop3 = new Dictionary<string, object>();
            pop3["value"] = "POP3";
            pop3["name"] = "mail.protocol.pop3";
            options.Add(pop3);
            protocol[LIST_PARAMETER_TYPE] = options;
            m_parameterInfo.Add(protocol);
            IDictionary<string, object> server = new Dictionary<string, object>();
            server["key"] = "server";
            server["instance"] = "account";
            server["name"] = "incoming.mail.server.host";
            server["type"] = INLINE_TEXT_PARAMETER_TYPE;
            server["max"] = 255;
            server["regex"] = URL_REGEX;
            m_parameterInfo.Add(server);
            IDictionary<string, object> ssl = new Dictionary<string, object>();
            ssl["key"] = "ssl";
            ssl["instance"] = "account";
            ssl["name"] = "incoming.mail.server.ssl";
            ssl["type"] = CHECK_PARAMETER_TYPE;
            ssl["text"] = "incoming.mail.server.ssl.text";
            m_parameterInfo.Add(ssl);
            // The four port descriptors share one display name but have separate keys, one for
            // each protocol and SSL combination, selected through the protocol and ssl conditions.
            // Their defaults 110, 995, 143 and 993 are the same numbers CreateProjectData falls
            // back to when the matching key is absent.
            IDictionary<string, object> port_pop3 = new Dictionary<string, object>();
            port_pop3["key"] = "port.pop3";
            port_pop3["instance"] = "account";
            port_pop3["option"] = "protocol";
            port_pop3["optionfun"] = "eq";
            port_pop3["optionref"] = "POP3";
            port_pop3["option2"] = "ssl";
            port_pop3["optionfun2"] = "neq";
            port_pop3["name"] = "incoming.mail.server.port";
            port_pop3["type"] = INLINE_INT_PARAMETER_TYPE;
            port_pop3["min"] = 1;
            port_pop3["default"] = 110;
            port_pop3["max"] = 65535;
            m_parameterInfo.Add(port_pop3);
            IDictionary<string, object> sslport_pop3 = new Dictionary<string, object>();
            sslport_pop3["key"] = "sslport.pop3";
            sslport_pop3["instance"] = "account";
            sslport_pop3["option"] = "protocol";
            sslport_pop3["optionfun"] = "eq";
            sslport_pop3["optionref"] = "POP3";
            sslport_pop3["option2"] = "ssl";
            sslport_pop3["name"] = "incoming.mail.server.port";
            sslport_pop3["type"] = INLINE_INT_PARAMETER_TYPE;
            sslport_pop3["min"] = 1;
            sslport_pop3["default"] = 995;
            sslport_pop3["max"] = 65535;
            m_parameterInfo.Add(sslport_pop3);
            IDictionary<string, object> port_imap = new Dictionary<string, object>();
            port_imap["key"] = "port.imap";
            port_imap["instance"] = "account";
            port_imap["option"] = "protocol";
            port_imap["optionfun"] = "eq";
            port_imap["optionref"] = "IMAP";
            port_imap["option2"] = "ssl";
            port_imap["optionfun2"] = "neq";
            port_imap["name"] = "incoming.mail.server.port";
            port_imap["type"] = INLINE_INT_PARAMETER_TYPE;
            port_imap["min"] = 1;
            port_imap["default"] = 143;
            port_imap["max"] = 65535;
            m_parameterInfo.Add(port_imap);
            IDictionary<string, object> sslport_imap = new Dictionary<string, object>();
            sslport_imap["key"] = "sslport.imap";
            sslport_imap["instance"] = "account";
            sslport_imap["option"] = "protocol";
            sslport_imap["optionfun"] = "eq";
            sslport_imap["optionref"] = "IMAP";
            sslport_imap["option2"] = "ssl";
            sslport_imap["name"] = "incoming.mail.server.port";
            sslport_imap["type"] = INLINE_INT_PARAMETER_TYPE;
            sslport_imap["min"] = 1;
            sslport_imap["default"] = 993;
            sslport_imap["max"] = 65535;
            m_parameterInfo.Add(sslport_imap);
            IDictionary<string, object> login = new Dictionary<string, object>();
            login["key"] = "login";
            login["instance"] = "account";
            login["name"] = "incoming.mail.server.login";
            login["type"] = INLINE_TEXT_PARAMETER_TYPE;
            login["min"] = 1;
            login["max"] = 255;
            m_parameterInfo.Add(login);
            IDictionary<string, object> password = new Dictionary<string, object>();
            password["key"] = "password";
            password["instance"] = "account";
            password["name"] = "incoming.mail.server.password";
            password["type"] = INLINE_PASSWORD_PARAMETER_TYPE;
            password["max"] = 255;
            m_parameterInfo.Add(password);
        }

        /// <summary>
        /// Get ID of the plugin
        /// </summary>
        /// <returns>ID of the plugin</returns>
        public override string GetPluginID()
        {
            return PLUGIN_ID;
        }

        /// <summary>
        /// Get collection of parameter information
        /// </summary>
        /// <returns>collection of parameter information</returns>
        public override IList<IDictionary<string, object>> GetParameterInfo()
        {
            // Returns the list built by the constructor rather than a copy, so a change made by
            // one caller is seen by every later call on this instance.
            return m_parameterInfo;
        }

        /// <summary>
        /// Create project.dat
        /// </summary>
        /// <param name="configuration">configured values</param>
        /// <returns>calculated project.dat</returns>
        public override byte[] CreateProjectData(IDictionary<string, object> configuration)
        {
            // dpt1 to dpt5 are always written as "0" and userdefine as "false". The interval
            // lookup sits outside the per-account try block, so a configuration without "interval"
            // throws KeyNotFoundException to the caller instead of being skipped.
            XElement module = new XElement("project",
                new XAttribute("userdefine", false),
                new XAttribute("dpt1", "0"),
                new XAttribute("dpt2", "0"),
                new XAttribute("dpt3", "0"),
                new XAttribute("dpt4", "0"),
                new XAttribute("dpt5", "0"),
                new XAttribute("interval", configuration["interval"]));
            object accounts;
            // A missing "account" entry, or one that is not a List<Object>, yields null rather
            // than an empty project element.
            if (configuration.TryGetValue("account", out accounts) == false || (accounts is List<Object>) == false)
            {
                return null;
            }
            // Each list element is cast to IDictionary<string, object>; an element of another type
            // throws InvalidCastException, which the catch inside the loop does not handle.
            foreach (IDictionary<string, object> account in (List<Object>)accounts)
            {
                // Only KeyNotFoundException is caught, so a missing required key drops just this
                // account. Other exceptions, such as a null value reaching ToString, leave the
                // method.
                try
                {
                    // protocol is required; without it the account is skipped.
                    string protocol = account["protocol"].ToString();
                    object value;
                    bool ssl = false;
                    if (account.TryGetValue("ssl", out value))
                    {
                        // bool.TryParse accepts "true" or "false" in any letter case. Any other
                        // text sets ssl to false, the same result as an absent key.
                        bool.TryParse(value.ToString(), out ssl);
                    }
                    int port;
                    // Example: protocol "POP3", ssl "True" and no "sslport.pop3" key give port
                    // 995; with ssl false and "port.pop3" = "2110" the port is 2110.
                    if (protocol.Equals("POP3"))
                    {
                        if (ssl)
                        {
                            // value is reused to hold the stored port; it no longer refers to the
                            // ssl setting from here on.
                            if (account.TryGetValue("sslport.pop3", out value))
                            {
                                // Parsed with NumberStyles.Any in the current thread's culture.
                                // Text that does not parse leaves port at 0, because TryParse sets
                                // its out value to 0 on failure.
                                int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Threading.Thread.CurrentThread.CurrentCulture, out port);
                            }
                            else
                            {
                                port = 995;
                            }
                        }
                        else
                        {
                            if (account.TryGetValue("port.pop3", out value))
                            {
                                // Same parsing rule, and the same result of 0 on failure, as for
                                // the SSL port above.
                                int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Threading.Thread.CurrentThread.CurrentCulture, out port);
                            }
                            else
                            {
                                port = 110;
                            }
                        }
                    }
                    else
                    {
                        // Reached for any protocol other than "POP3", so an unexpected value is
                        // handled with the IMAP keys and defaults.
                        if (ssl)
                        {
                            if (account.TryGetValue("sslport.imap", out value))
                            {
                                int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Threading.Thread.CurrentThread.CurrentCulture, out port);
                            }
                            else
                            {
                                port = 993;
                            }
                        }
                        else
                        {
                            if (account.TryGetValue("port.imap", out value))
                            {
                                int.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Threading.Thread.CurrentThread.CurrentCulture, out port);
                            }
                            else
                            {
                                port = 143;
                            }
                        }
                    }
                    // accountname, server and login are indexed directly, so an account lacking
                    // any of them is dropped by the catch below. The bool ssl is written as "true"
                    // or "false".
                    XElement line = new XElement("account",
                        new XAttribute("accountname", account["accountname"]),
                        new XAttribute("protocol", protocol),
                        new XAttribute("server", account["server"]),
                        new XAttribute("port", port),
                        new XAttribute("ssl", ssl),
                        new XAttribute("login", account["login"]));
                    if (account.ContainsKey("data"))
                    {
                        // The text of the data value is passed to PluginManager.GetKObject, and
                        // its result becomes the dpt attribute.
                        line.Add(new XAttribute("dpt",
                            PluginManager.GetKObject(account["data"].ToString())));
                    }
                    // The element is added only after all of its attributes are built, so a
                    // skipped account leaves no partial element behind.
                    module.Add(line);
                }
                catch (KeyNotFoundException)
                {
                    continue;
                }
            }
            // Serialised without indentation and without an XML declaration, then encoded as UTF-8
            // bytes.
            return Encoding.UTF8.GetBytes(module.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Create userdef.dat
        /// </summary>
        /// <param name="configuration">configured values</param>
        /// <returns>calculated userdef.dat</returns>
        public override byte[] CreateUserData(IDictionary<string, object> configuration)
        {
            // Uses the same account-list check as CreateProjectData, but the root is "userdef" and
            // no interval is read, so a missing interval does not affect this output.
            XElement module = new XElement("userdef");
            object accounts;
            if (configuration.TryGetValue("account", out accounts) == false || (accounts is List<Object>) == false)
            {
                return null;
            }
            foreach (IDictionary<string, object> account in (List<Object>)accounts)
            {
                try
                {
                    // All four looked-up keys are required: accountname, display_newmail,
                    // remove_from_server and password; if one is missing, the account is skipped.
                    // pin is always empty and state is always "active". The password value is
                    // written as given, with no change made in this method.
                    module.Add(new XElement("account",
                        new XAttribute("accountname", account["accountname"]),
                        new XAttribute("display_newmail", account["display_newmail"]),
                        new XAttribute("remove_from_server", account["remove_from_server"]),
                        new XAttribute("password", account["password"]),
                        new XAttribute("pin", ""),
                        new XAttribute("state", "active")));
                }
                catch (KeyNotFoundException)
                {
                    continue;
                }
            }
            return Encoding.UTF8.GetBytes(module.ToString(SaveOptions.DisableFormatting));
        }
    }
}
