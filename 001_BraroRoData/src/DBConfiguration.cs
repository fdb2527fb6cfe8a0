/*
 * Loads the service's settings from the executable's configuration file and a few registry keys,
 * and exposes them through read-only properties and procedure-name getters. Missing or
 * out-of-range entries get defaults, and those defaults are written back. The constructor calls
 * Reload, which reopens the configuration and reads the global appSettings values. Reload then
 * walks the program sections and fills one array slot per program, so every per-program array
 * follows the order of the program names. All setters share one opened Configuration object and
 * add or correct entries in it, and the single Save at the end of Reload persists them. Order
 * matters: the connection setter can seed dbtype and dbschema, the type and schema setters read
 * those next, and the schema and procedure-name logic depends on the database types already being
 * set.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.Win32;
using System.Reflection;
using Cryptography;
using System.Diagnostics;
using RegistryReflectionDataAccess;

namespace BraroRo.Data {
    public class DBConfiguration {

        /// <summary>
        /// Picks the registry path by process bitness. A 64-bit process (pointer size 8) reads the
        /// key under Wow6432Node, where keys of the 32-bit view appear to 64-bit processes. A
        /// 32-bit process uses the plain path, which 64-bit Windows redirects to that same place.
        /// </summary>
        private static readonly string RegistryBase = IntPtr.Size == 8 ? "SOFTWARE\\Wow6432Node\\Brabefen\\exchangePAM" :
            "SOFTWARE\\Brabefen\\exchangePAM";

        /// <summary>
        /// Rebuilt on each Reload with one settingsStruct per program section that exists; because
        /// null sections are skipped, an entry's position need not match the program index.
        /// </summary>
        public ArrayList settingsArray = new ArrayList();
        /// <summary>
        /// Snapshot of ConfigurationManager.AppSettings, taken in Reload after the appSettings
        /// section has been refreshed.
        /// </summary>
        public NameValueCollection appsetting;
        /// <summary>
        /// Wraps a section's NameValueCollection; as a struct it is boxed as a separate copy on
        /// each Add into settingsArray, so Reload can reuse one local for every program and still
        /// get distinct entries.
        /// </summary>
        public struct settingsStruct {
            public NameValueCollection setting;
        }

        /// <summary>
        /// Positions in this array are the indexes of every per-program array and of the index
        /// checks below, where 0 is the file section and 1 the exchange section.
        /// </summary>
        private string[] _programsNames;
        //it is possible to break the API execution Logic entering true.
        public bool _PauseProcessing;
        /// <summary>
        /// The empty start value fails the TCP/HTTP check, so an absent Protocol key on the first
        /// load resolves to TCP.
        /// </summary>
        private string _protocol = "";
        /// <summary>
        /// Starts at 0, outside 1..65535, so an absent ServerPort key on the first load resolves to
        /// 7780.
        /// </summary>
        private int _serverPort;
        private int _locationId;
        /// <summary>
        /// Overwritten by SetDebug early in Reload; it then gates the Reload entry trace.
        /// </summary>
        private bool _debug = true;
        private string[] _pluginsPath;
        /// <summary>
        /// Counts start at -1, below their minimum of 1, so when the key is absent on the first
        /// load the range check replaces them with the default and writes that default back.
        /// </summary>
        private int _checkInterval = -1;
        private int _maxThreadCount = -1;
        private int _maxThreadPerPlugin = -1;
        /// <summary>
        /// Per-program arrays are reallocated by their setters on every Reload with one slot per
        /// program name; int slots start at 0, below each minimum of 1, so an absent key resolves
        /// to the default each time.
        /// </summary>
        private bool[] _activePlugin;
        private bool[] _debugPlugin;
        private int[] _maxRunTime;
        private int[] _abortTime;
        private int[] _maxDocPerRound;
        private int[] _maxDocProcAttempts;
        private int[] _commandTimeout;
        /// <summary>
        /// Must be filled before SetSchema runs and before any GetPlugins or GetDocuments call,
        /// since both branch on it.
        /// </summary>
        private DatabaseType[] _dbType;
        /// <summary>
        /// Holds the in-memory connection strings, which can carry a user and a decrypted password;
        /// the credentials appended in SetConnString and in the registry helper are not written to
        /// the file, where dbpassword is kept encrypted.
        /// </summary>
        private string[] _connString;
        private string[] _schema;
        private string[] _getPlugins;
        private string[] _getDocuments;
        private string[] _getDocuments_Err;
        private string[] _getDocuments_Ver;
        private string[] _getDocuments_VerErr;
        private string[] _lucenefturi;
        private string[] _hsmserver;
        /// <summary>
        /// Opened in the field initializer so the constructor can check it; Reload replaces it with
        /// a fresh instance before reading anything.
        /// </summary>
        private System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        public DBConfiguration() {
            // The order of these names fixes every per-program index used in this class.
            _programsNames = new string[] { "file", "exchange", "share" };
            // Construction fails outright when OpenExeConfiguration gives null, so no instance
            // exists without a configuration object.
            if (config == null) {
                Trace.WriteLine("DataAcess >> DataConfig >> DBConfiguration: config is NULL");
                throw new Exception("Config is NULL");
            }
            // Loads every value before the object is returned, so all properties are populated
            // from construction on.
            Reload();
        }

        /// <summary>
        /// Rereads all settings, repairs missing or invalid entries with defaults, and saves the
        /// configuration file once at the end; callers can call it again to pick up file edits.
        /// </summary>
        public void Reload() {
            // Stays raised for the whole reload and is cleared only after Save, so it remains true
            // if any step throws before the end.
            _PauseProcessing = true;

            //first refrash configuration file
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Dropping the cached appSettings makes the ConfigurationManager snapshot taken
            // further down reflect the file on disk.
            ConfigurationManager.RefreshSection("appSettings");

            //setting actual values
            SetServerPort();
            SetLocationId();
            SetProtocol();
            SetDebug();
            // SetDebug runs just before this check so the trace honors the freshly read flag.
            if (_debug)
                Trace.WriteLine("DataAcess >> DataConfig >> Reload >> Entered");
            SetCheckInterval();
            SetMaxThreadCount();
            SetMaxThreadPerPlugin();

            //refrash all program sections
            for (int k = 0; k < _programsNames.Length; k++)
                ConfigurationManager.RefreshSection(_programsNames[k]);

            // Per-program settings; each setter loops over the program names and reads that
            // program's section from config.
            SetPluginsPath();
            SetActivePlugin();
            SetDebugPlugin();
            SetMaxRunTime();
            SetAbortTime();
            SetMaxDocPerRound();
            SetMaxDocProcAttempts();
            SetCommandTimeout();
            // Must precede SetDBType and SetSchema, because when the string comes from the
            // registry the helper seeds dbtype and dbschema where they are blank, and those
            // setters read them next.
            SetConnString();
            // Must precede SetSchema, which brackets names only for MSSQL, and the procedure-name
            // getters, which prefix names only for ORACLE.
            SetDBType();
            SetSchema();
            SetGetPlugins();
            SetGetDocuments();
            SetGetDocuments_Err();
            SetGetDocuments_Ver();
            SetGetDocuments_VerErr();
            SetLuceneFulltextURI();
            SetHSMServer();
            // Only seeds a downloadurlbase key in each section; no field keeps the value.
            SetDownloadBaseUrl();

            // ConfigurationManager reads the file, not the in-memory config, and keys added during
            // this pass reach the file only at the Save below, so they appear here only after a
            // later Reload.
            appsetting = ConfigurationManager.AppSettings;

            // Cleared and refilled so repeated reloads don't pile up entries.
            settingsArray.Clear();
            settingsStruct tempSetting = new settingsStruct();
            for (int j = 0; j < _programsNames.Length; j++) {
                ConfigurationManager.RefreshSection(_programsNames[j]);
                // Each program section is fetched as a NameValueCollection; a section that comes
                // back null is left out, so settingsArray can hold fewer entries than there are
                // program names.
                tempSetting.setting = (NameValueCollection)ConfigurationManager.GetSection(_programsNames[j]);
                if (tempSetting.setting != null)
                    settingsArray.Add(tempSetting);
            }
            // Writes every default and correction made by the setters above in a single save of
            // the executable's configuration file.
            config.Save();
            _PauseProcessing = false;
        }

        public int ProgramsCount {
            get {
                return _programsNames.Length;
            }
        }
        /// <summary>
        /// Returns the internal array itself rather than a copy, so changing an element changes the
        /// section names used by the next Reload.
        /// </summary>
        public string[] ProgramsNames {
            get {
                return _programsNames;
            }
        }
        public int ServerPort {
            get {
                return _serverPort;
            }
        }
        /// <summary>
        /// An absent key keeps the previous value, and anything outside 1..65535 becomes 7780 and
        /// is written back. For example, "70000" fails the upper bound, so both the field and the
        /// setting become 7780.
        /// </summary>
        protected void SetServerPort() {
            string key = "ServerPort";
            AppSettingsSection appSection = config.AppSettings;
            try {
                if (appSection.Settings[key] != null)
                    _serverPort = Convert.ToInt32(appSection.Settings[key].Value);
                if (_serverPort < 1 || _serverPort > 65535) {
                    _serverPort = 7780;
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, _serverPort.ToString());
                    else
                        appSection.Settings[key].Value = _serverPort.ToString();
                }
            } catch (Exception e) {
                // A non-numeric value such as "abc" makes Convert.ToInt32 throw and lands here;
                // the key exists in that case, so its value is overwritten with the default.
                Trace.WriteLine("DataAcess >> DataConfig >> ServerPort >> Exception: " + e.ToString());
                _serverPort = 7780;
                appSection.Settings[key].Value = _serverPort.ToString();
                Trace.WriteLine("DataAcess >> DataConfig >> ServerPort has been set to default value >> " +
                    _serverPort.ToString());
            }
        }

        public int LocationId {
            get {
                return _locationId;
            }
        }

        /// <summary>
        /// Reads MultiServerID from the local machine hive under RegistryBase. A missing value
        /// gives 1, and any registry or conversion error also gives 1. A missing key only logs and
        /// leaves the previous id in place, which is 0 on the first load.
        /// </summary>
        private void SetLocationId() {
            try {
                object locationIdValue;

                // The using block releases the key handle right after the read.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryBase)) {
                    if (key == null) {
                        Trace.WriteLine("Load registry key MultiServerID", "Registry key not found!");
                    } else {
                        locationIdValue = key.GetValue("MultiServerID");
                        // A stored "3" converts to 3, while a non-numeric value throws and the
                        // catch below sets 1.
                        _locationId = locationIdValue == null ? 1 : Convert.ToInt32(locationIdValue);
                    }
                }

            } catch (Exception e) {
                Trace.WriteLine("Load registry key MultiServerID >> Registry operation error >> " + e.ToString());
                _locationId = 1;
                Trace.WriteLine("Set default value for locationId: " + _locationId.ToString());
            }
        }

        public string Protocol {
            get {
                return _protocol;
            }
        }
        /// <summary>
        /// The value is uppercased first, so "http" is accepted as HTTP; anything other than TCP or
        /// HTTP is replaced by TCP and written back, and so is an absent key on the first load.
        /// </summary>
        protected void SetProtocol() {
            string key = "Protocol";
            AppSettingsSection appSection = config.AppSettings;
            try {
                if (appSection.Settings[key] != null)
                    _protocol = appSection.Settings[key].Value.ToUpper();
                if (_protocol != "TCP" && _protocol != "HTTP") {
                    _protocol = "TCP";
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, _protocol);
                    else
                        appSection.Settings[key].Value = _protocol;
                }
            } catch (Exception e) {
                // On a read failure the protocol and its stored value both fall back to TCP.
                Trace.WriteLine("DataAcess >> DataConfig >> Protocol >> Exception: " + e.ToString());
                _protocol = "TCP";
                appSection.Settings[key].Value = _protocol;
                Trace.WriteLine("DataAcess >> DataConfig >> Protocol has been set to default value >> " +
                    _protocol);
            }
        }

        public bool Debug {
            get {
                return _debug;
            }
        }
        /// <summary>
        /// Accepts only "1" or "0"; any other text, such as "true", "yes" or an absent key, is
        /// rewritten as "1" and turns debug on.
        /// </summary>
        protected void SetDebug() {
            string key = "debug";
            AppSettingsSection appSection = config.AppSettings;
            String debug = "";
            try {
                if (appSection.Settings[key] != null)
                    debug = appSection.Settings[key].Value;
                if (debug != "1" && debug != "0") {
                    debug = "1";
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, debug);
                    else
                        appSection.Settings[key].Value = debug;
                }
                if (debug == "1")
                    _debug = true;
                else
                    _debug = false;
            } catch (Exception e) {
                // On an exception the flag falls back to true and the stored value to "1".
                Trace.WriteLine("DataAcess >> DataConfig >> Debug >> Exception: " + e.ToString());
                _debug = true;
                appSection.Settings[key].Value = "1";
                Trace.WriteLine("DataAcess >> DataConfig >> Debug has been set to default value >> 1");
            }
        }

        public int CheckInterval {
            get {
                return _checkInterval;
            }
        }
        /// <summary>
        /// Accepts 1..10000000; outside that range, or when absent on the first load, the value
        /// becomes 10000 and is written back. For example, "0" fails the lower bound and becomes
        /// 10000.
        /// </summary>
        protected void SetCheckInterval() {
            string key = "checkinterval";
            AppSettingsSection appSection = config.AppSettings;
            try {
                if (appSection.Settings[key] != null)
                    _checkInterval = Convert.ToInt32(appSection.Settings[key].Value);
                if (_checkInterval < 1 || _checkInterval > 10000000) {
                    _checkInterval = 10000;
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, _checkInterval.ToString());
                    else
                        appSection.Settings[key].Value = _checkInterval.ToString();
                }
            } catch (Exception e) {
                Trace.WriteLine("DataAcess >> DataConfig >> Checkinterval >> Exception: " + e.ToString());
                _checkInterval = 10000;
                appSection.Settings[key].Value = _checkInterval.ToString();
                Trace.WriteLine("DataAcess >> DataConfig >> Checkinterval has been set to default value >> " +
                    _checkInterval.ToString());
            }
        }

        public int MaxThreadCount {
            get {
                return _maxThreadCount;
            }
        }
        /// <summary>
        /// Accepts 1..100 with a default of 50; for example, "150" exceeds the bound and is stored
        /// back as 50.
        /// </summary>
        protected void SetMaxThreadCount() {
            string key = "maxthreadcount";
            AppSettingsSection appSection = config.AppSettings;
            try {
                if (appSection.Settings[key] != null)
                    _maxThreadCount = Convert.ToInt32(appSection.Settings[key].Value);
                if (_maxThreadCount < 1 || _maxThreadCount > 100) {
                    _maxThreadCount = 50;
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, _maxThreadCount.ToString());
                    else
                        appSection.Settings[key].Value = _maxThreadCount.ToString();
                }
            } catch (Exception e) {
                Trace.WriteLine("DataAcess >> DataConfig >> Maxthreadcount >> Exception: " + e.ToString());
                _maxThreadCount = 50;
                appSection.Settings[key].Value = _maxThreadCount.ToString();
                Trace.WriteLine("DataAcess >> DataConfig >> Maxthreadcount has been set to default value >> " +
                    _maxThreadCount.ToString());
            }
        }

        public int MaxThreadPerPlugin {
            get {
                return _maxThreadPerPlugin;
            }
        }
        /// <summary>
        /// Accepts 1..100 with a default of 4, so "0" or a key absent on the first load yields 4.
        /// </summary>
        protected void SetMaxThreadPerPlugin() {
            AppSettingsSection appSection = config.AppSettings;
            string key = "maxthreadperplugin";
            try {
                if (appSection.Settings[key] != null)
                    _maxThreadPerPlugin = Convert.ToInt32(appSection.Settings[key].Value);
                if (_maxThreadPerPlugin < 1 || _maxThreadPerPlugin > 100) {
                    _maxThreadPerPlugin = 4;
                    if (appSection.Settings[key] == null)
                        appSection.Settings.Add(key, _maxThreadPerPlugin.ToString());
                    else
                        appSection.Settings[key].Value = _maxThreadPerPlugin.ToString();
                }
            } catch (Exception e) {
                Trace.WriteLine("DataAcess >> DataConfig >> Maxthreadperplugin >> Exception: " + e.ToString());
                _maxThreadPerPlugin = 4;
                appSection.Settings[key].Value = _maxThreadPerPlugin.ToString();
                Trace.WriteLine("DataAcess >> DataConfig >> Maxthreadperplugin has been set to default value >> " +
                    _maxThreadPerPlugin.ToString());
            }
        }

        public string[] PluginsPath {
            get {
                return _pluginsPath;
            }
        }
        /// <summary>
        /// Each program gets its own path. An absent or empty pluginspath resolves to a Plugins
        /// folder beside the executing assembly, and that path is stored back. For example, an
        /// assembly in directory X gives X\Plugins.
        /// </summary>
        protected void SetPluginsPath() {
            string key = "pluginspath";
            AppSettingsSection appSection;

            _pluginsPath = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                // Requires each program name to be declared in the configuration as an
                // AppSettingsSection; this setter has no try block, so a failure here propagates
                // out of Reload and out of the constructor.
                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (IsNullOrEmpty(appSection.Settings[key])) {
                    string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _pluginsPath[i] = Path.Combine(path, "Plugins");

                    SetIfNullOrEmpty(appSection, key, _pluginsPath[i]);
                } else {
                    _pluginsPath[i] = appSection.Settings[key].Value;
                }
            }
        }

        public bool[] ActivePlugin {
            get {
                return _activePlugin;
            }
        }
        /// <summary>
        /// Missing or invalid activeplugin values default to active ("1") and are written back. An
        /// exception instead sets the slot to false and stores "0", the opposite of the default
        /// used for bad text.
        /// </summary>
        protected void SetActivePlugin() {
            string key = "activeplugin";
            String active = "";
            AppSettingsSection appSection = null;
            _activePlugin = new bool[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                // Reset on every iteration so one program's value can't carry into the next.
                active = "";
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        active = appSection.Settings[key].Value;
                    if (active != "1" && active != "0") {
                        active = "1";
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, active);
                        else
                            appSection.Settings[key].Value = active;
                    }
                    if (active == "1")
                        _activePlugin[i] = true;
                    else
                        _activePlugin[i] = false;
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Activeplugin >> Exception: " + e.ToString());
                    _activePlugin[i] = false;
                    appSection.Settings[key].Value = "0";
                    Trace.WriteLine("DataAcess >> DataConfig >> Activeplugin has been set to default value >> 0");
                }
            }
        }

        public bool[] DebugPlugin {
            get {
                return _debugPlugin;
            }
        }
        /// <summary>
        /// Follows the same rules as SetActivePlugin, except that an exception also falls back to
        /// debug on, storing "1".
        /// </summary>
        protected void SetDebugPlugin() {
            string key = "debugplugin";
            String debug = "";
            AppSettingsSection appSection = null;
            _debugPlugin = new bool[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                debug = "";

                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        debug = appSection.Settings[key].Value;
                    if (debug != "1" && debug != "0") {
                        debug = "1";
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, debug);
                        else
                            appSection.Settings[key].Value = debug;
                    }
                    if (debug == "1")
                        _debugPlugin[i] = true;
                    else
                        _debugPlugin[i] = false;
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Debugplugin >> Exception: " + e.ToString());
                    _debugPlugin[i] = true;
                    appSection.Settings[key].Value = "1";
                    Trace.WriteLine("DataAcess >> DataConfig >> Debugplugin has been set to default value >> 1");
                }
            }
        }

        public int[] MaxRunTime {
            get {
                return _maxRunTime;
            }
        }
        /// <summary>
        /// Accepts 1..10000000 per program with a default of 30000; a value that fails to convert
        /// also gets 30000 through the catch.
        /// </summary>
        protected void SetMaxRunTime() {
            string key = "documentmaxruntime";
            AppSettingsSection appSection = null;
            _maxRunTime = new int[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        _maxRunTime[i] = Convert.ToInt32(appSection.Settings[key].Value);
                    if (_maxRunTime[i] < 1 || _maxRunTime[i] > 10000000) {
                        _maxRunTime[i] = 30000;
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, _maxRunTime[i].ToString());
                        else
                            appSection.Settings[key].Value = _maxRunTime[i].ToString();
                    }
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Documentmaxruntime >> Exception: " + e.ToString());
                    _maxRunTime[i] = 30000;
                    appSection.Settings[key].Value = _maxRunTime[i].ToString();
                    Trace.WriteLine("DataAcess >> DataConfig >> Documentmaxruntime has been set to default value >> " +
                        _maxRunTime[i].ToString());
                }
            }
        }

        public int[] AbortTime {
            get {
                return _abortTime;
            }
        }
        /// <summary>
        /// Accepts 1..10000000 per program with a default of 120000; for example, "-5" fails the
        /// lower bound and becomes 120000.
        /// </summary>
        protected void SetAbortTime() {
            string key = "threadaborttime";
            AppSettingsSection appSection = null;
            _abortTime = new int[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        _abortTime[i] = Convert.ToInt32(appSection.Settings[key].Value);
                    if (_abortTime[i] < 1 || _abortTime[i] > 10000000) {
                        _abortTime[i] = 120000;
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, _abortTime[i].ToString());
                        else
                            appSection.Settings[key].Value = _abortTime[i].ToString();
                    }
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Threadaborttime >> Exception: " + e.ToString());
                    _abortTime[i] = 120000;
                    appSection.Settings[key].Value = _abortTime[i].ToString();
                    Trace.WriteLine("DataAcess >> DataConfig >> Threadaborttime has been set to default value >> " +
                        _abortTime[i].ToString());
                }
            }
        }

        public int[] MaxDocPerRound {
            get {
                return _maxDocPerRound;
            }
        }
        /// <summary>
        /// Accepts 1..10000 per program with a default of 1000; for example, "20000" is replaced
        /// and stored back as 1000.
        /// </summary>
        protected void SetMaxDocPerRound() {
            string key = "maxdocsperround";
            AppSettingsSection appSection = null;
            _maxDocPerRound = new int[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        _maxDocPerRound[i] = Convert.ToInt32(appSection.Settings[key].Value);
                    if (_maxDocPerRound[i] < 1 || _maxDocPerRound[i] > 10000) {
                        _maxDocPerRound[i] = 1000;
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, _maxDocPerRound[i].ToString());
                        else
                            appSection.Settings[key].Value = _maxDocPerRound[i].ToString();
                    }
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Maxdocsperround >> Exception: " + e.ToString());
                    _maxDocPerRound[i] = 1000;
                    appSection.Settings[key].Value = _maxDocPerRound[i].ToString();
                    Trace.WriteLine("DataAcess >> DataConfig >> Maxdocsperround has been set to default value >> " +
                        _maxDocPerRound[i].ToString());
                }
            }
        }

        public int[] MaxDocProcAttempts {
            get {
                return _maxDocProcAttempts;
            }
        }
        /// <summary>
        /// Accepts 1..1000 per program with a default of 10, so an absent key or "0" yields 10.
        /// </summary>
        protected void SetMaxDocProcAttempts() {
            string key = "maxdocprocattempts";
            AppSettingsSection appSection = null;
            _maxDocProcAttempts = new int[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        _maxDocProcAttempts[i] = Convert.ToInt32(appSection.Settings[key].Value);
                    if (_maxDocProcAttempts[i] < 1 || _maxDocProcAttempts[i] > 1000) {
                        _maxDocProcAttempts[i] = 10;
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, _maxDocProcAttempts[i].ToString());
                        else
                            appSection.Settings[key].Value = _maxDocProcAttempts[i].ToString();
                    }
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Maxdocprocattempts >> Exception: " + e.ToString());
                    _maxDocProcAttempts[i] = 10;
                    appSection.Settings[key].Value = _maxDocProcAttempts[i].ToString();
                    Trace.WriteLine("DataAcess >> DataConfig >> Maxdocprocattempts has been set to default value >> " +
                        _maxDocProcAttempts[i].ToString());
                }
            }
        }

        public int[] CommandTimeout {
            get {
                return _commandTimeout;
            }
        }
        /// <summary>
        /// Accepts 1..100000 per program with a default of 300; for example, "100001" fails the
        /// upper bound and becomes 300.
        /// </summary>
        protected void SetCommandTimeout() {
            string key = "dbtimeout";
            AppSettingsSection appSection = null;
            _commandTimeout = new int[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                try {
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        _commandTimeout[i] = Convert.ToInt32(appSection.Settings[key].Value);
                    if (_commandTimeout[i] < 1 || _commandTimeout[i] > 100000) {
                        _commandTimeout[i] = 300;
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, _commandTimeout[i].ToString());
                        else
                            appSection.Settings[key].Value = _commandTimeout[i].ToString();
                    }
                } catch (Exception e) {
                    Trace.WriteLine("DataAcess >> DataConfig >> Dbtimeout >> Exception: " + e.ToString());
                    _commandTimeout[i] = 300;
                    appSection.Settings[key].Value = _commandTimeout[i].ToString();
                    Trace.WriteLine("DataAcess >> DataConfig >> Dbtimeout has been set to default value >> " +
                        _commandTimeout[i].ToString());
                }
            }
        }

        public DatabaseType[] dbType {
            get {
                return _dbType;
            }
        }
        /// <summary>
        /// Accepts MSSQL or ORACLE in any case, so "Oracle" yields ORACLE. Any other text maps to
        /// MSSQL, but the stored value is blanked rather than set to MSSQL. For example, "other"
        /// gives MSSQL with an empty setting, and on the next reload the empty value again resolves
        /// to MSSQL.
        /// </summary>
        protected void SetDBType() {
            string key = "dbtype";
            String type = "";
            AppSettingsSection appSection = null;
            _dbType = new DatabaseType[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                // NONE is only a starting value; the try and catch paths below each replace it.
                _dbType[i] = DatabaseType.NONE;

                try {
                    type = "";
                    appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    if (appSection.Settings[key] != null)
                        type = appSection.Settings[key].Value.ToUpper();
                    if (type != "MSSQL" && type != "ORACLE") {
                        type = "MSSQL";
                        if (appSection.Settings[key] == null)
                            appSection.Settings.Add(key, "");
                        else
                            appSection.Settings[key].Value = "";
                    }
                    if (type != "ORACLE")
                        _dbType[i] = DatabaseType.MSSQL;
                    else
                        _dbType[i] = DatabaseType.ORACLE;
                } catch (Exception e) {
                    // A read failure is logged and the type falls back to MSSQL without touching
                    // the stored value.
                    Trace.WriteLine("DataAcess >> DataConfig >> Dbtype >> Exception: " + e.ToString());
                    _dbType[i] = DatabaseType.MSSQL;
                    Trace.WriteLine("DataAcess >> DataConfig >> Dbtype has been set to default value >> MSSQL");
                }
            }
        }

        public string[] connString {
            get {
                return _connString;
            }
        }
        /// <summary>
        /// Builds one connection string per program. A configured connectionstring is used as is;
        /// otherwise one is rebuilt from registry values or left empty. Then dbuser and a decrypted
        /// dbpassword are appended when all three pieces are present.
        /// </summary>
        protected void SetConnString() {
            string key = "connectionstring";
            string uid = "";
            string pwd = "";
            AppSettingsSection appSection;
            _connString = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {
                // Reset each iteration because key is reassigned to dbuser and dbpassword further
                // down.
                key = "connectionstring";
                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                // An absent or empty connectionstring triggers the registry lookup.
                if (IsNullOrEmpty(appSection.Settings[key])) {
                    // The exchange section (index 1) reads its own registry root, which supplies
                    // password and schema values but no user or type value.
                    if (i == 1) {
                        // On success, continue skips the dbuser/dbpassword append below, because
                        // the helper has already put any credentials into _connString.
                        if (ReadAndSetConnectionParamFromRegistry(@"SOFTWARE\Brabefen\exchangePAM\DataBase", "PamDBConnectionString",
                            "PamDBPassword", null, "PamDBSchema", null, appSection, i))
                            continue;
                        else
                            SetEmptyDBConnectionString(appSection, i, key);
                    } else if (i == 0 || i == 3) {
                        // Indexes 0 and 3 read a second registry root that also supplies the user
                        // and the database type.
                        if (ReadAndSetConnectionParamFromRegistry(@"SOFTWARE\Brabefen\fsaPAM", "dbconnectionstringADO",
                            "dbpassword", "dbuser", "dbschema", "dbtype", appSection, i))
                            continue;
                        else
                            SetEmptyDBConnectionString(appSection, i, key);
                    } else {
                        // Remaining programs get an empty string plus blank credential, type and
                        // schema entries.
                        SetEmptyDBConnectionString(appSection, i, key);
                    }
                } else {
                    _connString[i] = appSection.Settings[key].Value;
                }

                // Absent dbuser and dbpassword keys are added as empty so the saved file lists
                // them.
                key = "dbuser";
                if (appSection.Settings[key] == null) {
                    uid = "";
                    appSection.Settings.Add(key, uid);
                } else {
                    uid = appSection.Settings[key].Value;
                }

                key = "dbpassword";
                if (appSection.Settings[key] == null) {
                    pwd = "";
                    appSection.Settings.Add(key, pwd);
                } else {
                    pwd = appSection.Settings[key].Value;
                }
                // Stored passwords are encrypted; an empty one skips Crypter.decrypt and stays
                // empty.
                pwd = string.IsNullOrEmpty(pwd) ?
                    "" : Crypter.decrypt(pwd);

                // Credentials are appended only when the connection string, user and password are
                // all non-empty; otherwise the string stays as configured, so a user without a
                // password adds nothing.
                if (!string.IsNullOrEmpty(_connString[i]) && !string.IsNullOrEmpty(uid) &&
                        !string.IsNullOrEmpty(pwd)) {
                    // Trailing semicolons are trimmed first so no ";;" appears. For example, "Data
                    // Source=s;Initial Catalog=c;" with user u and password p gives "Data
                    // Source=s;Initial Catalog=c;User id=u;Password=p;".
                    _connString[i] = _connString[i].TrimEnd(new char[] { ';' });
                    _connString[i] += ";User id=" + uid + ";Password=" + pwd + ";";
                }
            }
        }

        /// <summary>
        /// Treats an absent element and one with an empty value the same way.
        /// </summary>
        private static bool IsNullOrEmpty(KeyValueConfigurationElement el) {
            return el == null || string.IsNullOrEmpty(el.Value);
        }

        /// <summary>
        /// Writes the value only when the key is absent or blank, so an existing non-empty setting
        /// wins over the supplied value.
        /// </summary>
        private static void SetIfNullOrEmpty(AppSettingsSection appSection, string key, string value) {
            if (appSection.Settings[key] == null)
                appSection.Settings.Add(key, value);
            else if (string.IsNullOrEmpty(appSection.Settings[key].Value))
                appSection.Settings[key].Value = value;
        }

        /// <summary>
        /// Builds a connection string from a registry value and lets non-empty section settings
        /// override the registry's schema, type, user and password. It writes the credential-free
        /// string and any blank companion settings back to the section and stores the full string
        /// in _connString[configID]. It returns false when the key or value is missing or any step
        /// throws.
        /// </summary>
        private bool ReadAndSetConnectionParamFromRegistry(
            string regRoot,
            string connStringRegKey,
            string passRegKey,
            string userRegKey,
            string schemaRegKey,
            string dbtypeRegKey,
            AppSettingsSection appSection,
            int configID) {

            try {
                // A key that exists only in the 64-bit registry view may not be found by the plain
                // OpenSubKey, so the retry asks for that view through the KEY_WOW64_64KEY option.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regRoot);
                if (regKey == null) {
                    regKey = RegistryReflection.OpenSubKey(Registry.LocalMachine, regRoot, false,
                        RegistryReflection.RegWow64Options.KEY_WOW64_64KEY);
                }
                // No key in either view means there is no registry-based string, and the caller
                // falls back to an empty one.
                if (regKey == null) {
                    return false;
                }

                if (regKey != null) {
                    object oconnString = regKey.GetValue(connStringRegKey);
                    // An absent connection string value skips the whole block and also returns
                    // false through the final return.
                    if (oconnString != null) {
                        string plainPass = null;

                        string connString = oconnString.ToString();
                        Trace.WriteLine("Detected presence of archive server >> " + connString);

                        // Each ;-separated part is split on '=', only parts with exactly one '='
                        // are read, and names are matched as case-insensitive prefixes. For
                        // example, "Data Source=srv;Initial Catalog=db;User Id=sa" yields server
                        // srv, catalog db and user sa.
                        string[] parameters = connString.Split(';');
                        StringBuilder sb = new StringBuilder();
                        string server = "";
                        string initialCatalog = "";
                        string user = "";
                        string pass = "";
                        string schema = "";
                        string dbtype = "";
                        bool isIntegratedSecurity = false;

                        for (int i = 0; i < parameters.Length; i++) {
                            String[] currentParam = parameters[i].Split('=');
                            if (currentParam.Length == 2) {
                                if (parameters[i].StartsWith("Data Source",
                                    true,
                                    System.Globalization.CultureInfo.InvariantCulture)) {
                                    server = currentParam[1];
                                } else if (parameters[i].StartsWith("Initial Catalog",
                                    true,
                                    System.Globalization.CultureInfo.InvariantCulture)) {
                                    initialCatalog = currentParam[1];
                                } else if (parameters[i].StartsWith("User Id",
                                    true,
                                    System.Globalization.CultureInfo.InvariantCulture)) {
                                    user = currentParam[1];
                                } else if (parameters[i].StartsWith("Integrated Security",
                                    true,
                                    System.Globalization.CultureInfo.InvariantCulture)) {
                                    isIntegratedSecurity = true;
                                }
                            }
                        }

                        // Each registry override is tried only when its value name was passed; the
                        // exchange call passes null for user and type, so those keep what the
                        // string parse found.
                        if (!string.IsNullOrEmpty(userRegKey) && regKey.GetValue(userRegKey) != null) {
                            user = (string)regKey.GetValue(userRegKey);
                        }

                        if (!string.IsNullOrEmpty(schemaRegKey) && regKey.GetValue(schemaRegKey) != null) {
                            schema = (string)regKey.GetValue(schemaRegKey);
                        }

                        if (!string.IsNullOrEmpty(dbtypeRegKey) && regKey.GetValue(dbtypeRegKey) != null) {
                            // A registry type of "oracle" in any case gives ORACLE, and any other
                            // value gives MSSQL; with no type value dbtype stays empty, which the
                            // comparison further down treats as not ORACLE.
                            dbtype = string.Compare((string)regKey.GetValue(dbtypeRegKey),
                                "oracle", true) == 0 ? "ORACLE" : "MSSQL";

                        }

                        // Non-empty section values take precedence over the registry for schema
                        // and type.
                        if (!IsNullOrEmpty(appSection.Settings["dbschema"])) {
                            schema = appSection.Settings["dbschema"].Value;
                        }
                        if (!IsNullOrEmpty(appSection.Settings["dbtype"])) {
                            dbtype = appSection.Settings["dbtype"].Value;
                        }

                        // Data Source is always written. Catalog and integrated security are added
                        // only when the type isn't ORACLE in any case, so an "oracle" typed in the
                        // section also drops them.
                        sb.Append("Data Source="); sb.Append(server); sb.Append(";");
                        if (string.Compare(dbtype, "ORACLE", true) != 0) {
                            sb.Append("Initial Catalog="); sb.Append(initialCatalog); sb.Append(";");
                            if (isIntegratedSecurity) {
                                sb.Append("Integrated Security=SSPI;");
                            }
                        }

                        // The string saved in the section carries no user or password; those are
                        // appended only to the in-memory copy below.
                        if (appSection.Settings["connectionstring"] == null) {
                            appSection.Settings.Add("connectionstring", sb.ToString());
                        } else {
                            appSection.Settings["connectionstring"].Value = sb.ToString();
                        }
                        // Logged before the credentials are appended, so the trace shows only
                        // server, catalog and security mode.
                        Trace.WriteLine("Connection string >> " + sb.ToString());

                        // With integrated security no user or password is added, and plainPass
                        // stays null, so dbpassword is seeded as empty.
                        if (!isIntegratedSecurity) {
                            // A non-empty section user replaces the one from the registry or the
                            // parsed string.
                            if (!IsNullOrEmpty(appSection.Settings["dbuser"])) {
                                user = appSection.Settings["dbuser"].Value;
                            }
                            sb.Append("User Id="); sb.Append(user); sb.Append(";");

                            object oencodedPass = regKey.GetValue(passRegKey);
                            if (oencodedPass != null) {
                                pass = oencodedPass.ToString();
                            }
                            // A non-empty section password replaces the registry one; both go
                            // through decrypt, so both are expected in encrypted form.
                            if (!IsNullOrEmpty(appSection.Settings["dbpassword"])) {
                                pass = appSection.Settings["dbpassword"].Value;
                            }

                            plainPass = pass == null ? "" : Cryptography.Crypter.decrypt(pass);
                            sb.Append("Password="); sb.Append(plainPass); sb.Append(";");
                        }

                        // Seeds blank settings from the resolved values, encrypting the password
                        // again, so the next Reload finds them in the section; existing non-empty
                        // values are left untouched.
                        SetIfNullOrEmpty(appSection, "dbuser", user);
                        SetIfNullOrEmpty(appSection, "dbpassword", string.IsNullOrEmpty(plainPass) ?
                            "" : Cryptography.Crypter.encrypt(plainPass));
                        SetIfNullOrEmpty(appSection, "dbtype", dbtype);
                        SetIfNullOrEmpty(appSection, "dbschema", schema);

                        // The full string, with credentials unless integrated security is used, is
                        // what the connString property returns for this program.
                        _connString[configID] = sb.ToString();
                        return true;
                    }
                }
            } catch (Exception e) {
                // Errors are only logged; the caller then falls back to an empty connection string
                // through SetEmptyDBConnectionString.
                Trace.WriteLine("Failed to read connection string >> " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Empties the slot and adds the connection-string key only when it is absent, so an
        /// existing empty key keeps its empty value; it also makes sure blank user, password, type
        /// and schema entries exist.
        /// </summary>
        private void SetEmptyDBConnectionString(AppSettingsSection appSection, int configNum, string configName) {
            _connString[configNum] = String.Empty;
            if (appSection.Settings[configName] == null) {
                appSection.Settings.Add(configName, _connString[configNum]);
            }
            SetIfNullOrEmpty(appSection, "dbuser", "");
            SetIfNullOrEmpty(appSection, "dbpassword", "");
            SetIfNullOrEmpty(appSection, "dbtype", "");
            SetIfNullOrEmpty(appSection, "dbschema", "");
        }


        public string[] schema {
            get {
                return _schema;
            }
        }
        /// <summary>
        /// An absent dbschema is added as empty and left without brackets. A present value is
        /// wrapped in square brackets for MSSQL and kept as is for ORACLE; for example, "dbo"
        /// becomes "[dbo]", and an empty present value becomes "[]".
        /// </summary>
        protected void SetSchema() {
            string key = "dbschema";
            AppSettingsSection appSection;
            _schema = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    _schema[i] = "";
                    appSection.Settings.Add(key, _schema[i]);
                } else {
                    _schema[i] = appSection.Settings[key].Value;
                    // Relies on _dbType from SetDBType, which Reload runs just before this setter.
                    if (_dbType[i] == DatabaseType.MSSQL)
                        _schema[i] = String.Format("[{0}]", _schema[i]);
                }
            }
        }

        /// <summary>
        /// For Oracle, the procedure name gets a package prefix: EXCHANGEPAM for index 1,
        /// BRARORO_POST otherwise. For MSSQL, the name is returned as stored.
        /// </summary>
        public string GetPlugins(int i) {
            // Example: with ORACLE at index 0 and the default name, the result is
            // "BRARORO_POST.SP_PAM_FSPPGETPLUGINS"; the same name with MSSQL comes back unchanged.
            if (_dbType[i] == DatabaseType.ORACLE)
                if (i == 1)
                    return "EXCHANGEPAM." + _getPlugins[i];
                else
                    return "BRARORO_POST." + _getPlugins[i];
            else
                return _getPlugins[i];
        }
        /// <summary>
        /// An absent dbgetplugins key gets a default procedure name, one for index 1 and another
        /// for the other programs, and that default is written back; a present value, even an empty
        /// one, is used as is.
        /// </summary>
        private void SetGetPlugins() {
            string key = "dbgetplugins";
            AppSettingsSection appSection;
            _getPlugins = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    if (i == 1)
                        _getPlugins[i] = "SP_EXPAM_GETPPPLUGINS";
                    else
                        _getPlugins[i] = "SP_PAM_FSPPGETPLUGINS";
                    appSection.Settings.Add(key, _getPlugins[i]);
                } else {
                    _getPlugins[i] = appSection.Settings[key].Value;
                }
            }
        }

        /// <summary>
        /// Uses the same prefix rule as GetPlugins: ORACLE names get a package prefix chosen by
        /// program index, and MSSQL names are returned unchanged.
        /// </summary>
        public string GetDocuments(int i) {
            if (_dbType[i] == DatabaseType.ORACLE)
                if (i == 1)
                    return "EXCHANGEPAM." + _getDocuments[i];
                else
                    return "BRARORO_POST." + _getDocuments[i];
            else
                return _getDocuments[i];
        }
        /// <summary>
        /// Uses the same defaulting for an absent key as SetGetPlugins, applied to dbgetdocuments,
        /// with a separate default for index 1.
        /// </summary>
        protected void SetGetDocuments() {
            string key = "dbgetdocuments";
            AppSettingsSection appSection;
            _getDocuments = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    if (i == 1)
                        _getDocuments[i] = "SP_EXPAM_SELDOCSFORPPPLUGIN";
                    else
                        _getDocuments[i] = "SP_PAM_FSPPGETDOCSFORPLUGIN";
                    appSection.Settings.Add(key, _getDocuments[i]);
                } else {
                    _getDocuments[i] = appSection.Settings[key].Value;
                }
            }
        }

        /// <summary>
        /// Applies the index-based package prefix for ORACLE to the dbgetdocuments_Err name and
        /// leaves MSSQL names unchanged.
        /// </summary>
        public string GetDocuments_Err(int i) {
            if (_dbType[i] == DatabaseType.ORACLE)
                if (i == 1)
                    return "EXCHANGEPAM." + _getDocuments_Err[i];
                else
                    return "BRARORO_POST." + _getDocuments_Err[i];
            else
                return _getDocuments_Err[i];
        }
        /// <summary>
        /// Defaults an absent dbgetdocuments_Err key. Outside index 1 the default matches the
        /// dbgetdocuments default, so those programs call the same procedure for both lookups
        /// unless configured otherwise.
        /// </summary>
        protected void SetGetDocuments_Err() {
            string key = "dbgetdocuments_Err";
            AppSettingsSection appSection;
            _getDocuments_Err = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    _getDocuments_Err[i] = "";
                    if (i == 1)
                        _getDocuments_Err[i] = "SP_EXPAM_SELDOCSPPPLUGINERR";
                    else
                        _getDocuments_Err[i] = "SP_PAM_FSPPGETDOCSFORPLUGIN";
                    appSection.Settings.Add(key, _getDocuments_Err[i]);
                } else {
                    _getDocuments_Err[i] = appSection.Settings[key].Value;
                }
            }
        }

        /// <summary>
        /// Applies the index-based package prefix for ORACLE to the dbgetdocuments_ver name and
        /// leaves MSSQL names unchanged.
        /// </summary>
        public string GetDocuments_Ver(int i) {
            if (_dbType[i] == DatabaseType.ORACLE)
                if (i == 1)
                    return "EXCHANGEPAM." + _getDocuments_Ver[i];
                else
                    return "BRARORO_POST." + _getDocuments_Ver[i];
            else
                return _getDocuments_Ver[i];
        }
        /// <summary>
        /// An absent dbgetdocuments_ver key gets one default for index 1 and another for the other
        /// programs, written back for the next load.
        /// </summary>
        protected void SetGetDocuments_Ver() {
            string key = "dbgetdocuments_ver";
            AppSettingsSection appSection;
            _getDocuments_Ver = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    _getDocuments_Ver[i] = "";
                    if (i == 1)
                        _getDocuments_Ver[i] = "SP_EXPAM_SELDOCSFORPPPLUGINEX";
                    else
                        _getDocuments_Ver[i] = "SP_PAM_FSPPGETDOCSFORPLUGINVER";
                    appSection.Settings.Add(key, _getDocuments_Ver[i]);
                } else {
                    _getDocuments_Ver[i] = appSection.Settings[key].Value;
                }
            }
        }

        /// <summary>
        /// Applies the index-based package prefix for ORACLE to the dbgetdocuments_verErr name and
        /// leaves MSSQL names unchanged.
        /// </summary>
        public string GetDocuments_VerErr(int i) {
            if (_dbType[i] == DatabaseType.ORACLE)
                if (i == 1)
                    return "EXCHANGEPAM." + _getDocuments_VerErr[i];
                else
                    return "BRARORO_POST." + _getDocuments_VerErr[i];
            else
                return _getDocuments_VerErr[i];
        }
        /// <summary>
        /// Outside index 1 the default for an absent dbgetdocuments_verErr key matches the
        /// dbgetdocuments_ver default.
        /// </summary>
        protected void SetGetDocuments_VerErr() {
            string key = "dbgetdocuments_verErr";
            AppSettingsSection appSection;
            _getDocuments_VerErr = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    _getDocuments_VerErr[i] = "";
                    if (i == 1)
                        _getDocuments_VerErr[i] = "SP_EXPAM_SELDOCSPPPLUGINEXERR";
                    else
                        _getDocuments_VerErr[i] = "SP_PAM_FSPPGETDOCSFORPLUGINVER";
                    appSection.Settings.Add(key, _getDocuments_VerErr[i]);
                } else {
                    _getDocuments_VerErr[i] = appSection.Settings[key].Value;
                }
            }
        }

        public string[] LuceneFulltextURI {
            get {
                return _lucenefturi;
            }
        }
        /// <summary>
        /// Unlike most setters, this one doesn't add an absent lucenefturi key to the file; the
        /// slot simply becomes empty.
        /// </summary>
        protected void SetLuceneFulltextURI() {
            string key = "lucenefturi";
            AppSettingsSection appSection;
            _lucenefturi = new string[_programsNames.Length];

            for (int i = 0; i < _programsNames.Length; i++) {

                appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);

                if (appSection.Settings[key] == null) {
                    _lucenefturi[i] = String.Empty;
                } else {
                    _lucenefturi[i] = appSection.Settings[key].Value;
                }
            }
        }

        public string[] HSMServer {
            get {
                return this._hsmserver;
            }
        }
        /// <summary>
        /// Works like SetLuceneFulltextURI: an absent hsmserver key gives an empty slot, and
        /// nothing is written back.
        /// </summary>
        protected void SetHSMServer() {
            string key = "hsmserver";
            AppSettingsSection appSection;
            this._hsmserver = new string[this._programsNames.Length];
            for (int k = 0; k < this._programsNames.Length; k++) {
                appSection = (AppSettingsSection)this.config.GetSection(this._programsNames[k]);
                if (appSection.Settings[key] == null) {
                    this._hsmserver[k] = string.Empty;
                } else {
                    this._hsmserver[k] = appSection.Settings[key].Value;
                }
            }
        }

        // Downloadbaseurl from Registry!!!
        private void SetDownloadBaseUrl() {
            string key = "downloadurlbase";
            try {
                string downloadBaseUrl;
                // Opens the 64-bit registry view explicitly, so this lookup doesn't depend on
                // process bitness the way RegistryBase does.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\Brabefen\fsaPAM", false))
                    if (regKey != null) {
                        // A missing WebServicePrefix yields "", while a non-string value makes the
                        // cast throw into the catch below.
                        downloadBaseUrl = (string)regKey.GetValue("WebServicePrefix", "");
                    } else {
                        downloadBaseUrl = string.Empty;
                        Trace.WriteLine("Load Registry key fsaPAM", "Registry key fsaPAM not found!");
                    }

                for (int i = 0; i < _programsNames.Length; i++) {
                    AppSettingsSection appSection = (AppSettingsSection)config.GetSection(_programsNames[i]);
                    // Only absent keys are filled; an existing downloadurlbase, even an empty one,
                    // is kept.
                    if (appSection.Settings[key] == null) {
                        appSection.Settings.Add(key, downloadBaseUrl);
                    }
                }
            } catch (Exception ex) {
                // Failures are only logged, so Reload continues to the remaining steps and the
                // save.
                Trace.WriteLine("PAMPostProcessingSv >> SetDownloadBaseUrl() >> " + ex.ToString());
            }
        }
    }
}
