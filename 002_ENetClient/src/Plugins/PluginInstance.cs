/*
 * Wraps one plug-in object that is created by reflection from a plug-in's assembly, and drives its
 * life cycle: creation on its own canvas, initialisation, delivery of design, project and user
 * data, running, showing, hiding, configuration state, broadcasts and disposal. In this class,
 * calls to the plug-in object's methods go through MainForm.Invoke with a delegate to one of the
 * *Real methods, and each of those wraps the plug-in call in a try/catch that logs the error. A
 * configuration passed to SetConfiguration is turned into project and user data. After
 * initialisation, it re-creates the object only when that data has changed, then runs the object.
 * The show, hide, position and configuration-mode methods are Synchronized, so they lock on the
 * instance while they read and change m_showing, m_configurationMode, m_suppressedConfigMode and
 * m_hiddingThread. A delayed hide runs on a short background thread that a later Show or Hide
 * cancels by clearing m_hiddingThread.
 */
using ENetClient.Logging;
using ENetClient.Plugins.Parameters;
using ENetClient.Visualisation;
using hs_client_framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Xml.Linq;
using WebBrowser = ENetClient.Visualisation.WebBrowser;

namespace ENetClient.Plugins
{

    /// <summary>
    /// One instance per UUID of a Plugin. Dispose detaches it from that plugin through
    /// RemoveInstance.
    /// </summary>
    public class PluginInstance
    {

        private static Logger LOG = LoggerFactory.GetLogger("plugin.instance");

        private const String HIDDING_THREAD_NAME = "Hidding Plugin";
        /// <summary>
        /// Milliseconds HideDelayed waits before hiding. A Show, Hide or newer HideDelayed within
        /// that window replaces or clears m_hiddingThread, so the waiting thread then does nothing.
        /// </summary>
        private const int HIDE_DELAY = 50;
        private const int HIDE_CONFIGURATION_DELAY = 1000;

        private Plugin m_plugin;
        private String m_uuid;
        private int m_id;
        /// <summary>
        /// Name taken from a configuration's "name" entry; when empty, GetName falls back to the
        /// plugin's name.
        /// </summary>
        private String m_name;
        /// <summary>
        /// False until the first SetConfiguration has delivered data and run the object. After
        /// that, changed data re-creates the object, and non-temporary configurations are ignored
        /// in configuration mode.
        /// </summary>
        private bool m_initialized;
        /// <summary>
        /// Last state forwarded to the plug-in. Only SetConfigurationModeEnabled changes it, and
        /// only when CanConfigure allows it.
        /// </summary>
        private bool m_configurationMode;
        /// <summary>
        /// Set by SuppressConfigMode while in configuration mode. It makes the next Show skip
        /// PrepareConfiguration and ShowReal skip StartBuiltInConfiguration, and ShowReal or
        /// SetConfigurationStateReal clears it again.
        /// </summary>
        private bool m_suppressedConfigMode;
        // A Canvas; typed object so that this class also loads where WPF is missing.
        private object m_canvas;
        private bool m_showing;
        /// <summary>
        /// Token for the pending delayed hide; null means no hide is pending.
        /// </summary>
        private System.Threading.Thread m_hiddingThread;
        private bool m_disposed;
        /// <summary>
        /// Null until CreateReal succeeds and again after HaltReal, which is why most callers check
        /// it before invoking.
        /// </summary>
        private IQuadContent m_object;
        /// <summary>
        /// Value handed to the plug-in's show call. SetPosition re-shows only when it changes.
        /// </summary>
        private int m_position;
        private EventHandler m_layoutHandler;
        /// <summary>
        /// Becomes true once the configuration element has appeared on the framework canvas, so its
        /// later removal can be reported to the JavaScript side. ShowReal resets it.
        /// </summary>
        private bool m_showingConfiguration;
        /// <summary>
        /// Data delivered by the last SetConfiguration, kept so an identical configuration does not
        /// re-create the object.
        /// </summary>
        private byte[] m_oldProjectData;
        private byte[] m_oldUserData;

        internal PluginInstance(Plugin plugin, String uuid, int id)
        {
            LOG.LogInfo("Creating plug-in instance: " + plugin.GetName() + ", UUID: " + uuid);
            m_plugin = plugin;
            m_uuid = uuid;
            m_id = id;
            // The object and its canvas exist from construction on, before any configuration
            // arrives.
            CreateAssemblyInstance();
            // Runs on every layout pass of the framework canvas. While CTastatur._item is one of
            // its children, the configuration counts as shown. Once it is absent after having been
            // shown, the JavaScript plug-in manager is told to close the configuration for this
            // UUID.
            m_layoutHandler = (sender, e) =>
            {
                if (MainForm.GetInstance().GetPluginFrameworkCanvas().Children.IndexOf((UIElement)CTastatur._item) >= 0)
                {
                    m_showingConfiguration = true;
                }
                else
                {
                    if (m_showingConfiguration)
                    {
                        WebBrowser.GetInstance().GetJSPluginManager().closeConfiguration(m_uuid);
                    }
                }
            };
        }

        /// <summary>
        /// Tears down any previous object and canvas, then builds a fresh canvas, instantiates the
        /// plug-in's main class, initialises it and sends the design data. Each step runs on the
        /// main form's thread through Invoke. A new canvas is created even when the assembly or
        /// main class is missing, so Show always has a canvas to add.
        /// </summary>
        private void CreateAssemblyInstance()
        {
            MainForm mainForm = MainForm.GetInstance();
            // dispose old object:
            if (m_object != null)
            {
                // The plug-in with ID "1-6" first gets an "EXIT" broadcast under its own ID before
                // its old object is halted.
                if ("1-6".Equals(m_plugin.GetID()))
                {
                    ReceiveBroadcast("1-6", "EXIT");
                }
                // halt old object on correct main form timer thread
                mainForm.Invoke(new MainForm.RunHaltReal(HaltReal));
            }
            // dispose old canvas (may exist after plug-in code update):
            if (m_canvas != null)
            {
                // A canvas remains from a previous creation when this is called again from
                // SetConfiguration.
                mainForm.Invoke(new MainForm.AddRemoveCanvasCallBack(mainForm.DisposeCanvas), new Object[] { m_canvas });
            }
            // create (new) canvas:
            m_canvas = mainForm.Invoke(new MainForm.CreateCanvasCallBack(mainForm.CreateCanvas));
            // create new object:
            Assembly assembly = m_plugin.GetAssembly();
            // Returning here leaves m_object null, because HaltReal above cleared any old object.
            if (assembly == null)
            {
                return;
            }
            String mainClassName = m_plugin.GetMainClassName();
            // Assembly.GetType returns null when no type of that full name exists, which the
            // following check handles.
            Type mainClass = assembly.GetType(mainClassName);
            if (mainClass == null)
            {
                LOG.LogWarning("Can't instanciate plug-in because main class was not found: " + m_uuid + ", main class: " + mainClassName);
                return;
            }
            // CreateReal returns null both when construction throws and when the type is not an
            // IQuadContent.
            Object pluginObject = mainForm.Invoke(new MainForm.CreateInstanceReal(CreateReal), new Object[] { mainClass });
            if (pluginObject == null)
            {
                return;  // exception handled and logged above
            }
            m_object = (IQuadContent)pluginObject;
            // The title given to init is the configured name if one was attached, otherwise the
            // plugin's name.
            mainForm.Invoke(new MainForm.InitReal(InitReal), new Object[] { m_id, GetName() });
            // Only the first creation is logged, since m_initialized stays false until
            // SetConfiguration has run the object.
            if (!m_initialized)
            {
                LOG.LogInfo("Plug-in object created: " + m_uuid + ", ID: " + m_object._id + ", title: " + m_object._title);
            }
            // fire design data event:
            mainForm.Invoke(new MainForm.OnDataReal(OnDesignDataReal), new Object[] { m_plugin.GetDesignData() });
        }

        /// <summary>
        /// Reference comparison against the current plug-in object, used to map an IQuadContent
        /// back to its wrapper.
        /// </summary>
        public bool Contains(IQuadContent obj)
        {
            return m_object == obj;
        }

        public Plugin GetPlugin()
        {
            return m_plugin;
        }

        public int GetID()
        {
            return m_id;
        }

        public String GetUUID()
        {
            return m_uuid;
        }

        /// <summary>
        /// Does not touch the plug-in object. It parses raw bytes with the plug-in's parameters
        /// into a dictionary and forwards it as JSON to the JavaScript plug-in manager for this
        /// UUID. Nothing happens when the plug-in has no parameters or parsing yields null.
        /// </summary>
        public void SetConfiguration(byte[] data)
        {
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                IDictionary<String, Object> configuration = parameters.Parse(data);
                // configuration may be null if data was not sufficient for constructing a configuration:
                if (configuration != null)
                {
                    WebBrowser.GetInstance().GetJSPluginManager().setConfiguration(m_uuid, fastJSON.JSON.Instance.ToJSON(configuration));
                }
            }
        }

        /// <summary>
        /// Converts a configuration dictionary into project and user data, delivers both to the
        /// plug-in object, runs it and then resends the current configuration mode. After
        /// initialisation, the object is re-created first, and only when the data differs from the
        /// last delivery.
        /// </summary>
        public void SetConfiguration(IDictionary<String, Object> configuration)
        {
            // ignore configuration in configuration mode iff configuration is not temporary:
            if (m_initialized && m_configurationMode)
            {
                Object temporaryValue;
                bool temporary;
                // Passes only when "temporary" is present and its text parses as a boolean true,
                // e.g. true or "True". A missing entry, "false" or "yes" makes the configuration
                // be ignored.
                if (!configuration.TryGetValue("temporary", out temporaryValue) || !bool.TryParse(temporaryValue.ToString(), out temporary) || !temporary)
                {
                    return;
                }
            }

            // name could have been attached by now, update name if so:
            Object nameObj;
            if (configuration.TryGetValue("name", out nameObj) && nameObj != null)
            {
                m_name = nameObj.ToString();
                // Pushes the new name into the live object's title at once.
                OnLanguageChanged();
            }

            byte[] projectData = null;
            byte[] userData = null;
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                try
                {
                    // Failures in either conversion are only logged, leaving that data null so the
                    // fallbacks below apply.
                    projectData = parameters.CreateProjectData(configuration);
                }
                catch (Exception e)
                {
                    LOG.LogWarning("Can't create project data for plug-in configuration of plug-in: " + m_plugin.GetID() + ", configuration: " + fastJSON.JSON.Instance.ToJSON(configuration) + ", error: " + e);
                }
                try
                {
                    userData = parameters.CreateUserData(configuration);
                }
                catch (Exception e)
                {
                    LOG.LogWarning("Can't create user data for plug-in configuration of plug-in: " + m_plugin.GetID() + ", configuration: " + fastJSON.JSON.Instance.ToJSON(configuration) + ", error: " + e);
                }
            }

            if (projectData == null)
            {
                try
                {
                    // Fallback project data is a single empty project element, encoded with the
                    // system default encoding.
                    XElement xml = new XElement("project");
                    String xmlData = xml.ToString(SaveOptions.DisableFormatting);
                    projectData = Encoding.Default.GetBytes(xmlData);
                }
                catch (Exception e)
                {
                    LOG.LogError("Error occurred while calling 'onProjectData' on plug-in instance: " + m_uuid + ", error: " + e);
                    projectData = new byte[0];
                }
            }
            if (userData == null)
            {
                // User data falls back to an empty array, so the comparison and delivery below
                // never see null.
                userData = new byte[0];
            }
            MainForm mainForm = MainForm.GetInstance();
            // only recreate plug-in once it has been initialized and its data has changed:
            if (m_initialized)
            {
                // Compares contents byte by byte. Resending an unchanged configuration returns
                // here without re-creating, re-running or resending the configuration mode.
                if (m_oldProjectData != null && m_oldUserData != null && m_oldProjectData.SequenceEqual(projectData) && m_oldUserData.SequenceEqual(userData))
                {
                    return;
                }
                // Halts the running object, replaces the canvas and builds a new object before the
                // new data is delivered.
                CreateAssemblyInstance();
            }
            // Project data is delivered before user data, and both before run.
            mainForm.Invoke(new MainForm.OnDataReal(OnProjectDataReal), new Object[] { projectData });
            mainForm.Invoke(new MainForm.OnDataReal(OnUserDataReal), new Object[] { userData });
            m_oldProjectData = projectData;
            m_oldUserData = userData;
            // run new object:
            if (!m_initialized && m_object != null)
            {
                // Logged only on the first configuration, when the object from the constructor is
                // run for the first time.
                LOG.LogInfo("Plug-in object initialization: " + m_uuid + ", ID: " + m_object._id + ", title: " + m_object._title);
            }
            m_initialized = true;
            // Runs on the main form's thread once the data has been delivered.
            mainForm.Invoke(new MainForm.RunHaltReal(RunReal));
            // fire configuration state event:
            SetConfigurationModeEnabled(PluginManager.IsConfigurationModeEnabled());
        }

        /// <summary>
        /// Has an effect only in configuration mode. Outside it, the call is ignored and the next
        /// show behaves normally.
        /// </summary>
        public void SuppressConfigMode()
        {
            if (m_configurationMode)
            {
                m_suppressedConfigMode = true;
            }
        }

        /// <summary>
        /// Uses the parameterless constructor. Any exception, or a type that is not an
        /// IQuadContent, yields null after logging.
        /// </summary>
        private IQuadContent CreateReal(Type mainClass)
        {
            try
            {
                Object pluginObject = Activator.CreateInstance(mainClass);
                if (!(pluginObject is IQuadContent))
                {
                    LOG.LogWarning("Can't instanciate plug-in because it does not implement the IQuadContent interface: " + m_uuid);
                    return null;
                }
                return (IQuadContent)pluginObject;
            }
            catch (Exception e)
            {
                LOG.LogError("Can't instanciate plug-in: " + m_uuid + ", error: " + e);
                return null;
            }
        }

        /// <summary>
        /// Runs on the main form's thread. A throwing init is logged, and the object is kept.
        /// </summary>
        private void InitReal(int id, String title)
        {
            try
            {
                m_object.init(id, title);
            }
            catch (Exception e)
            {
                LOG.LogError("Can't initialize plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

        /// <summary>
        /// Receives the plugin's design data, once per object creation.
        /// </summary>
        private void OnDesignDataReal(byte[] data)
        {
            try
            {
                m_object.onDesignData(data);
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onDesignData' on plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

        /// <summary>
        /// Called from SetConfiguration with the converted or fallback project data.
        /// </summary>
        private void OnProjectDataReal(byte[] data)
        {
            try
            {
                m_object.onProjectData(data);
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onProjectData' on plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

        /// <summary>
        /// Called right after OnProjectDataReal with the user data, possibly empty.
        /// </summary>
        private void OnUserDataReal(byte[] data)
        {
            try
            {
                m_object.onUserDefData(data);
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onUserDefData' on plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

        /// <summary>
        /// Wraps the plug-in's run with the parameters' OnBeforeRun and OnAfterRun hooks. Only run
        /// itself is inside the try, so exceptions from the hooks are not caught here.
        /// </summary>
        private void RunReal()
        {
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                parameters.OnBeforeRun(this);
            }
            try
            {
                m_object.run((Canvas)m_canvas);
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'run' on plug-in instance: " + m_uuid + ", error: " + e);
            }
            if (parameters != null)
            {
                parameters.OnAfterRun(this);
            }
        }

        /// <summary>
        /// A plug-in whose parameters report CanConfigure false is forced to false. The plug-in is
        /// notified only on an actual change; e.g. enabling twice sends one onSetConfigState(true).
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetConfigurationModeEnabled(bool enabled)
        {
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                // prevent plug-ins that are declared non-configurable from entering config mode:
                enabled = enabled && parameters.CanConfigure();
            }
            if (m_configurationMode != enabled)
            {
                m_configurationMode = enabled;
                MainForm.GetInstance().Invoke(new MainForm.SetConfigurationStateReal(SetConfigurationStateReal), new Object[] { enabled });
            }
        }

        /// <summary>
        /// The plug-in with ID "1-6" never receives onSetConfigState, and its suppression flag is
        /// left as it is.
        /// </summary>
        private void SetConfigurationStateReal(bool enabled)
        {
            try
            {
                if (!(m_plugin.GetID().Equals("1-6")))
                {
                    m_object.onSetConfigState(enabled);
                    m_suppressedConfigMode = false;
                }
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onSetConfigState' on plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

        /// <summary>
        /// A configured name wins; null or empty falls back to the plugin's name.
        /// </summary>
        internal String GetName()
        {
            if (!String.IsNullOrEmpty(m_name))
            {
                return m_name;
            }
            return m_plugin.GetName();
        }

        /// <summary>
        /// Sets the title property directly, without going through Invoke.
        /// </summary>
        internal void OnLanguageChanged()
        {
            if (m_object != null)
            {
                m_object._title = GetName();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void SetPosition(int position)
        {
            // Only a real change while showing re-runs ShowReal. Since m_showing is already true
            // then, ShowReal does not start the built-in configuration again.
            if (m_position != position)
            {
                m_position = position;
                // update visuals if currently showing:
                if (m_showing && m_object != null)
                {
                    MainForm.GetInstance().Invoke(new MainForm.ShowHideReal(ShowReal));
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Show(int x, int y, int width, int height)
        {
            // A zero width or height is treated as nothing to show, and a disposed instance is
            // never shown again.
            if (m_disposed || width == 0 || height == 0)
            {
                return;
            }
            // kill hidding thread:
            m_hiddingThread = null;
            MainForm mainForm = MainForm.GetInstance();
            // configuration:
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            // Checked only on the first show in unsuppressed configuration mode. If
            // PrepareConfiguration refuses, the JavaScript configuration is closed and the
            // instance stays hidden.
            if (m_configurationMode && parameters != null && !m_suppressedConfigMode && !m_showing && !parameters.PrepareConfiguration(this))
            {
                WebBrowser.GetInstance().GetJSPluginManager().closeConfiguration(m_uuid);
                return;
            }
            if (!m_showing)
            {
                LOG.LogInfo("Showing plug-in instance: " + m_uuid + ", x: " + x + ", y: " + y + ", width: " + width + ", height: " + height);
            }
            if (mainForm.IsClosingOrClosed())
            {
                return;
            }
            if (!m_showing)
            {
                // The canvas is added only on the transition to showing; later calls just move and
                // resize it.
                mainForm.Invoke(new MainForm.AddRemoveCanvasCallBack(mainForm.AddCanvas), new Object[] { m_canvas });
            }
            if (parameters != null)
            {
                // Position and size are applied on every call, so Show also serves to move an
                // already visible instance.
                mainForm.Invoke(new MainForm.CanvasXYWHCallBack(parameters.SetCanvasPositionAndSize), new Object[] { this, m_canvas, x, y, width, height });
            }
            if (!m_showing)
            {
                if (parameters != null)
                {
                    parameters.OnPluginInstanceVisible(this, true);
                }
                if (m_object != null)
                {
                    // Called before m_showing is set, so ShowReal sees a first show and may start
                    // the built-in configuration. The canvas is then sized again afterwards.
                    mainForm.Invoke(new MainForm.ShowHideReal(ShowReal));
                    // set position & size again:
                    if (parameters != null)
                    {
                        mainForm.Invoke(new MainForm.CanvasXYWHCallBack(parameters.SetCanvasPositionAndSize), new Object[] { this, m_canvas, x, y, width, height });
                    }
                }
                m_showing = true;
            }
        }

        /// <summary>
        /// Picks which host becomes visible, lays out the canvas, calls the plug-in's show and, on
        /// a first unsuppressed show in configuration mode, starts the built-in configuration. In
        /// configuration mode, a new configuration uses the framework host, while a suppressed or
        /// repeated show uses the plug-in host.
        /// </summary>
        public void ShowReal()
        {
            try
            {
                if (m_configurationMode)
                {
                    m_showingConfiguration = false;
                    // Removed first: ShowReal runs again on a position change while showing.
                    MainForm.GetInstance().GetPluginFrameworkCanvas().LayoutUpdated -= m_layoutHandler;
                    MainForm.GetInstance().GetPluginFrameworkCanvas().LayoutUpdated += m_layoutHandler;
                    if (m_suppressedConfigMode || m_showing)
                    {
                        MainForm.GetInstance().GetPluginHost().Visible = true;
                    }
                    else
                    {
                        MainForm.GetInstance().GetPluginFrameworkHost().Visible = true;
                    }
                }
                else
                {
                    MainForm.GetInstance().GetPluginHost().Visible = true;
                }
                ((Canvas)m_canvas).UpdateLayout();
                // UpdateLayout just before this lets the plug-in see the canvas already measured
                // at its new size.
                m_object.show(m_position);
                // do not start configuration when suppressed or already showing:
                if (m_suppressedConfigMode || m_showing)
                {
                    // A suppression lasts for one show only.
                    m_suppressedConfigMode = false;
                }
                else if (m_configurationMode)
                {
                    AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
                    if (parameters != null)
                    {
                        parameters.StartBuiltInConfiguration(this, (Canvas)m_canvas);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'show' on plug-in instance: " + m_uuid + ", position parameter: " + m_position + ", error: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void HideDelayed()
        {
            // Nothing to hide when disposed or not visible; no thread is started then.
            if (m_disposed || !m_showing)
            {
                return;
            }
            System.Threading.Thread thread = null;
            // The lambda captures the local variable, which is assigned before Start, so the
            // thread can recognise whether it is still the current token after sleeping.
            thread = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(HIDE_DELAY);
                if (thread == m_hiddingThread)
                {
                    Hide();
                }
            });
            m_hiddingThread = thread;
            m_hiddingThread.Name = HIDDING_THREAD_NAME;
            m_hiddingThread.IsBackground = true;
            // Background thread, so a pending hide does not keep the process alive.
            m_hiddingThread.Start();
        }

        /// <summary>
        /// Carries out a pending delayed hide at once; without one pending, it does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void HideIfHidding()
        {
            if (m_hiddingThread != null)
            {
                m_hiddingThread = null;
                Hide();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Hide()
        {
            if (m_disposed || !m_showing)
            {
                return;
            }
            m_hiddingThread = null;
            // Cleared before the closing check, so the instance counts as hidden even when the
            // form is closing and the UI teardown is skipped.
            m_showing = false;
            LOG.LogInfo("Hiding plug-in instance: " + m_uuid);
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                parameters.OnPluginInstanceVisible(this, false);
            }
            MainForm mainForm = MainForm.GetInstance();
            if (mainForm.IsClosingOrClosed())
            {
                return;
            }
            if (m_object != null)
            {
                mainForm.Invoke(new MainForm.ShowHideReal(HideReal));
            }
            // The canvas is removed from the form, not disposed; Show adds the same canvas again.
            mainForm.Invoke(new MainForm.AddRemoveCanvasCallBack(mainForm.RemoveCanvas), new Object[] { m_canvas });
        }

        /// <summary>
        /// Stops watching the framework canvas, lets the plug-in abort and clear, then hides both
        /// hosts. Each plug-in call has its own try, so clear runs even if onAbortAction throws.
        /// </summary>
        public void HideReal()
        {
            MainForm.GetInstance().GetPluginFrameworkCanvas().LayoutUpdated -= m_layoutHandler;
            try
            {
                m_object.onAbortAction();
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onAbortAction' on plug-in instance: " + m_uuid + ", error: " + e);
            }
            try
            {
                m_object.clear();
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'clear' on plug-in instance: " + m_uuid + ", error: " + e);
            }
            MainForm.GetInstance().GetPluginHost().Visible = false;
            MainForm.GetInstance().GetPluginFrameworkHost().Visible = false;
        }

        public bool IsShowing()
        {
            return m_showing;
        }

        /// <summary>
        /// Hides if visible, marks the instance disposed, notifies the parameters, detaches from
        /// the plugin, then halts the object and disposes the canvas. When the form is closing, the
        /// last two steps are skipped.
        /// </summary>
        internal void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            if (m_showing)
            {
                Hide();
            }
            // Set after the hide, which a disposed instance refuses, so that repeated Dispose calls
            // return at once and Show is refused from now on.
            m_disposed = true;
            LOG.LogInfo("Disposing plug-in instance: " + m_uuid);
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                parameters.OnPluginInstanceDisposed(this);
            }
            // After this, the plugin no longer lists this UUID.
            m_plugin.RemoveInstance(m_uuid);
            MainForm mainForm = MainForm.GetInstance();
            if (mainForm.IsClosingOrClosed())
            {
                return;
            }
            if (m_object != null)
            {
                mainForm.Invoke(new MainForm.RunHaltReal(HaltReal));
            }
            mainForm.Invoke(new MainForm.AddRemoveCanvasCallBack(mainForm.DisposeCanvas), new Object[] { m_canvas });
        }

        /// <summary>
        /// m_object is cleared even when onHaltPlugin throws, so later guarded calls skip the
        /// halted object.
        /// </summary>
        private void HaltReal()
        {
            try
            {
                m_object.onHaltPlugin();
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onHaltPlugin' on plug-in instance: " + m_uuid + ", error: " + e);
            }
            m_object = null;
        }

        /// <summary>
        /// The plug-in's parameters may consume a message first. When they return false, the object
        /// never sees it; when they return true, or there are no parameters, it is forwarded on the
        /// main form's thread.
        /// </summary>
        public void ReceiveBroadcast(String key, String value)
        {
            LOG.LogDebug("Plug-in instance '" + m_uuid + "' has received broadcast message: " + key + " -> " + value);
            AbstractParameters parameters = ParametersManager.GetParameters(m_plugin.GetID());
            if (parameters != null)
            {
                // consume message for broadcast receiver plug-in if supported:
                if (!parameters.ReceiveBroadcast(this, key, value))
                {
                    return;
                }
            }
            if (m_object != null)
            {
                MainForm.GetInstance().Invoke(new MainForm.ReceiveBroadcastReal(ReceiveBroadcastReal), new Object[] { key, value });
            }
        }

        /// <summary>
        /// Runs on the main form's thread. A throwing handler is logged and does not reach the
        /// sender.
        /// </summary>
        internal void ReceiveBroadcastReal(String key, String value)
        {
            try
            {
                m_object.onBroadcast(key, value);
            }
            catch (Exception e)
            {
                LOG.LogError("Error occurred while calling 'onBroadcast' on plug-in instance: " + m_uuid + ", error: " + e);
            }
        }

    }

}
