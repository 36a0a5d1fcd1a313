/*
 * Holds process-wide app state in one lazily created instance: the downloaded JM5Config, six
 * versioned data parts parsed from JSON, the alert list, persisted key/value data and the last
 * known location. Each area has its own lock object, and the Locked_ methods take that lock around
 * each read or write so callers on different threads see whole values.
 * ApplyDownloadedConfiguration maps a DeviceConfig onto JM5Config, can clear versions, alerts and
 * stored data, and saves through DAL; version payloads then arrive through Locked_SetVersions or
 * Locked_SetVersion. Persisted variables and action button widths load from DAL on first use and
 * are written back as JSON blobs. NextConfigCheckTime and NextVersionsCheckTime form the shared
 * schedule that keeps each versions check after its config check.
 */
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.BarcodeMasks;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.IoC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using static CalvoVia.Shared.StatusStackHelper;

namespace CalvoVia.Shared
{
    /// <summary>
    /// Sealed with a private constructor, so Instance is the only way to obtain an object and all
    /// callers share the same fields.
    /// </summary>
    public sealed class SingletonSharedData
    {
        /// <summary>
        /// With the instance created at time T, the config check falls due at T+15s and the
        /// versions check at T+25s, leaving a 10 second gap.
        /// </summary>
        private SingletonSharedData() { NextConfigCheckTime = DateTime.Now.AddSeconds(15); NextVersionsCheckTime = DateTime.Now.AddSeconds(25); }//force version check to be after config check else it won't know the config has been updated

        /// <summary>
        /// Monitor object used only while the singleton is first created.
        /// </summary>
        static object singletonRoot = new object();
        /// <summary>
        /// Marked volatile so a thread that sees a non-null value on the unlocked first check also
        /// sees a fully constructed object.
        /// </summary>
        static volatile SingletonSharedData _instance;

        public static SingletonSharedData Instance
        {
            get
            {
                // The outer check skips the lock once the object exists, and the inner check stops
                // two threads that both passed the outer check from each constructing one.
                if (_instance == null) { lock (singletonRoot) { if (_instance == null) { _instance = new SingletonSharedData(); } } }//we were getting double initialisation because we didn't have 2x checks
                return _instance;
            }
        }

        /// <summary>
        /// Guards _JM5Configuration, LastAlertIDShown, LastAlertDateTimeShown and the comms error
        /// list. Monitor locks are reentrant, so a method already holding it may call another
        /// Locked_ method that takes it again.
        /// </summary>
        public object lockConfig = new object();
        /// <summary>
        /// Time after which the next configuration download is due; moved one hour ahead each time
        /// a downloaded config is applied.
        /// </summary>
        public DateTime NextConfigCheckTime;
        /// <summary>
        /// Time after which the next versions download is due; always set a little later than
        /// NextConfigCheckTime.
        /// </summary>
        public DateTime NextVersionsCheckTime;
        private JM5Config _JM5Configuration;
        /// <summary>
        /// The accessors take no lock; readers that need consistency with concurrent writers go
        /// through Locked_Get and Locked_Set.
        /// </summary>
        public JM5Config JM5Configuration
        {
            get { return _JM5Configuration; }
            set { _JM5Configuration = value; }
        }
        //we cannot await in here, so we use the singateton for persistant storage (sucks!)
        public bool Locked_HasConfig()
        {
            bool ret = false;
            lock (lockConfig)
            {
                // A null configuration means nothing has been applied or loaded yet; the
                // Locked_Get and Locked_Set methods dereference it, so callers check this first.
                if (JM5Configuration != null) { ret = true; }
            }
            return ret;
        }

        //gets
        public string Locked_Get(SDString item_) { string ret = ""; lock (lockConfig) { switch (item_) { case SDString.ID1: ret = _JM5Configuration.ID1; break; case SDString.ID2: ret = _JM5Configuration.ID2; break; case SDString.ID3: ret = _JM5Configuration.ID3; break; case SDString.IDs: ret = _JM5Configuration.IDs; break; case SDString.APIBaseUri: ret = _JM5Configuration.APIBaseUri; break; case SDString.AuthEndpoint: ret = _JM5Configuration.AuthEndpoint; break; case SDString.Profile: ret = _JM5Configuration.Profile; break; case SDString.LoginName: ret = _JM5Configuration.LoginName; break; case SDString.CompanyName: ret = _JM5Configuration.CompanyName; break; case SDString.CompanyLogo1: ret = _JM5Configuration.CompanyLogo1; break; case SDString.CompanyLogo2: ret = _JM5Configuration.CompanyLogo2; break; case SDString.VersionHash: ret = _JM5Configuration.VersionHash; break; case SDString.LastAlertIDShown: ret = LastAlertIDShown; break; case SDString.BarcodeScanOKAlert: ret = _JM5Configuration.BarcodeScanOKAlert; break; case SDString.CustomerCode: ret = _JM5Configuration.CustomerCode; break; } ;/*unlikely*/ } return ret; }
        /// <summary>
        /// Reads one nullable int item; an item with no case returns -1 rather than null, so -1
        /// means unmatched while null means the config value itself is unset.
        /// </summary>
        public int? Locked_Get(SDIntQ item_) { int? ret = -1; lock (lockConfig) { switch (item_) { case SDIntQ.TenantID: ret = _JM5Configuration.TenantID; break; case SDIntQ.MinimumDownloadTimeMillis: ret = _JM5Configuration.MinimumDownloadTimeMillis; break; case SDIntQ.MaximumUploadsPerLoop: ret = _JM5Configuration.MaximumUploadsPerLoop; break; case SDIntQ.MaximumMessageSize: ret = _JM5Configuration.MaximumMessageSize; break; case SDIntQ.ExpireUploadAfterErrorCount: ret = _JM5Configuration.ExpireUploadAfterErrorCount; break; case SDIntQ.ExpireUploadAfterMinutes: ret = _JM5Configuration.ExpireUploadAfterMinutes; break; case SDIntQ.PhotoWidth: ret = _JM5Configuration.PhotoWidth; break; case SDIntQ.PhotoHeight: ret = _JM5Configuration.PhotoHeight; break; case SDIntQ.PhotoQuality: ret = _JM5Configuration.PhotoQuality; break; case SDIntQ.AlertSnoozeSeconds: ret = _JM5Configuration.AlertSnoozeSeconds; break; case SDIntQ.SiteID: ret = _JM5Configuration.TenantID; break; } ;/*unlikely*/ } return ret; }
        /// <summary>
        /// Reads one nullable bool item; an item with no case returns null, the same as an unset
        /// config value.
        /// </summary>
        public bool? Locked_Get(SDBool item_) { bool? ret = null; lock (lockConfig) { switch (item_) { case SDBool.HasHardwareScanner: ret = _JM5Configuration.HasHardwareScanner; break; case SDBool.UseGps: ret = _JM5Configuration.UseGps; break; case SDBool.LoggedIn: ret = _JM5Configuration.LoggedIn; break; case SDBool.UpgradeCheckEnabled: ret = _JM5Configuration.UpgradeCheckEnabled; break; } ;/*unlikely*/ } return ret; }
        /// <summary>
        /// Only TotalMillisecondsTmrForBackground is mapped; anything else returns null.
        /// </summary>
        public long? Locked_Get(SDLongQ item_) { long? ret = null; lock (lockConfig) { switch (item_) { case SDLongQ.TotalMillisecondsTmrForBackground: ret = _JM5Configuration.TotalMillisecondsTmrForBackground; break; } ;/*unlikely*/ } return ret; }
        /// <summary>
        /// Reads the last alert time, which is stored on this object rather than in the config.
        /// </summary>
        public DateTime? Locked_Get(SDDateTimeQ item_) { DateTime? ret = null; lock (lockConfig) { switch (item_) { case SDDateTimeQ.LastAlertDateTimeShown: ret = LastAlertDateTimeShown; break; } ;/*unlikely*/ } return ret; }

        //sets
        public void Locked_Set(SDString item_, string value) { lock (lockConfig) { switch (item_) { case SDString.ID1: _JM5Configuration.ID1 = value; break; case SDString.ID2: _JM5Configuration.ID2 = value; break; case SDString.ID3: _JM5Configuration.ID3 = value; break; case SDString.IDs: _JM5Configuration.IDs = value; break; ; case SDString.APIBaseUri: _JM5Configuration.APIBaseUri = value; break; case SDString.AuthEndpoint: _JM5Configuration.AuthEndpoint = value; break; case SDString.Profile: _JM5Configuration.Profile = value; break; case SDString.LoginName: _JM5Configuration.LoginName = value; break; case SDString.VersionHash: _JM5Configuration.VersionHash = value; break; case SDString.CompanyName: _JM5Configuration.CompanyName = value; break; case SDString.CompanyLogo1: _JM5Configuration.CompanyLogo1 = value; break; case SDString.CompanyLogo2: _JM5Configuration.CompanyLogo2 = value; break; case SDString.LastAlertIDShown: LastAlertIDShown = value; break; case SDString.CustomerCode: _JM5Configuration.CustomerCode = value; break; } ;/*unlikely*/ } }
        /// <summary>
        /// Writes one nullable bool item; the value is not persisted here, so the caller saves the
        /// config afterwards when it must survive a restart.
        /// </summary>
        public void Locked_Set(SDBool item_, bool? value) { lock (lockConfig) { switch (item_) { case SDBool.HasHardwareScanner: _JM5Configuration.HasHardwareScanner = value; break; case SDBool.UseGps: _JM5Configuration.UseGps = value; break; case SDBool.LoggedIn: _JM5Configuration.LoggedIn = value; break;/*nb: we save config after this*/ case SDBool.UpgradeCheckEnabled: _JM5Configuration.UpgradeCheckEnabled = value; break; } ;/*unlikely*/ } }
        /// <summary>
        /// Only LastAlertDateTimeShown is settable; other items are ignored.
        /// </summary>
        public void Locked_Set(SDDateTimeQ item_, DateTime? value) { lock (lockConfig) { switch (item_) { case SDDateTimeQ.LastAlertDateTimeShown: LastAlertDateTimeShown = value; break; } ;/*unlikely*/ } }

        //general Config count stuff
        public void ApplyDownloadedConfiguration(DeviceConfig devConfig, string currentAppVersion, bool hasHardwareScanner, out bool versionRefetchRequired, bool forceDeleteVersions = true, bool forceDeleteAllThings = true)
        {   //we return true if we need to refetch versions
            // Only set true by the app-version check below; the forced deletes clear versions
            // without asking for a refetch.
            versionRefetchRequired = false;

            //this currentAppVersion thing handles the case where the next version may have changed a format inside a version (DANGER!).  
            //so when a new version appears, we will ALWAYS delete the local versions and refetch.  
            //if you introduce a databade schema change, add in the LastAppVersionUsed and LastBuildVersionUsed check.
            if (Instance.JM5Configuration == null || Instance.JM5Configuration.LastAppVersionUsed != currentAppVersion) { Instance.Locked_DeleteAllVersions(deleteFromDBAlso: true);versionRefetchRequired = true; }

            // Runs after the version check, so with the default arguments versions are cleared
            // from memory and DB on every call, and persisted rows go through DAL.ClearPersisted
            // as well.
            if (forceDeleteVersions) { Instance.Locked_DeleteAllVersions(deleteFromDBAlso: true); DAL.ClearPersisted(); }//force delete everything in db also - but only for certain config changes
            // Clears stored things and alerts in the DB, blanks the saved credentials value and
            // drops the in-memory alert list; Locked_SetDBValue lower-cases the key before
            // storing.
            if (forceDeleteAllThings) { DAL.ClearDBThings(); Instance.Locked_SetDBValue("LAST_LOGGEDIN_CREDENTIALS", ""); DAL.ClearJMAlerts(); Instance.Alerts = null; }

            // Held across the whole mapping and the save, so no Locked_Get sees a half-applied
            // config; the nested Locked_HasConfig call re-enters the same lock without blocking.
            lock (lockConfig) //persisted now -- bad for performance?
            {
                // A new config takes the scanner flag from the argument; an existing config keeps
                // its own HasHardwareScanner and hasHardwareScanner is ignored.
                if (!Instance.Locked_HasConfig())
                {
                    Instance.JM5Configuration = new JM5Config();
                    Instance.JM5Configuration.HasHardwareScanner = hasHardwareScanner;
                }

                // Recorded so the next call can detect an app version change and force a version
                // refetch.
                Instance.JM5Configuration.LastAppVersionUsed = currentAppVersion;

                Instance.JM5Configuration.VersionHash = devConfig.VersionHash;
                Instance.JM5Configuration.CompanyName = devConfig.CompanyName;

                // Example: an endpoint ending "base/v0/syrevia/" matches the check and loses the
                // 11 characters of "v0/syrevia/", giving "base/" with its trailing slash kept;
                // other endpoints are stored unchanged.
                string endpoint = devConfig.APIEndpoint;
                if (endpoint.EndsWith("/v0/syrevia/")) { endpoint = endpoint.Substring(0, endpoint.Length - ("v0/syrevia/").Length); }
                Instance.JM5Configuration.APIBaseUri = endpoint;

                endpoint = devConfig.AuthEndpoint;
                // Example: "base/auth/" becomes "base/", while "baseauth/" becomes "base" and then
                // gets "/" appended; endpoints without a trailing "auth/" are stored unchanged.
                if (endpoint.EndsWith("auth/")) { endpoint = endpoint.Substring(0, endpoint.Length - ("auth/").Length); if (!endpoint.EndsWith("/")) { endpoint += "/"; } }
                Instance.JM5Configuration.AuthEndpoint = endpoint;




                // TenantID and the logos, name and flags are copied as sent, including null; only
                // the numeric settings below fall back to defaults.
                Instance.JM5Configuration.TenantID = devConfig.TenantID;// tenant
                // Each ?? default applies only when the server sent null, so an explicit 0 from
                // the server is kept as 0.
                Instance.JM5Configuration.MinimumGpsDistance = devConfig.MinimumGpsDistance ?? 10;
                Instance.JM5Configuration.MinimumGpsTimeMillis = devConfig.MinimumGpsTimeMillis ?? 60000;
                Instance.JM5Configuration.MinimumNetworkDistance = devConfig.MinimumNetworkDistance ?? 10;
                Instance.JM5Configuration.MinimumNetworkTimeMillis = devConfig.MinimumNetworkTimeMillis ?? 60000;
                Instance.JM5Configuration.MinimumTimeFromLastUpdate = devConfig.MinimumTimeFromLastUpdate ?? 5000;
                Instance.JM5Configuration.MinimumDownloadTimeMillis = devConfig.MinimumDownloadTimeMillis ?? 60000;
                Instance.JM5Configuration.MaximumUploadsPerLoop = devConfig.MaximumUploadsPerLoop ?? 100;
                // Stored as the long value read by Locked_Get(SDLongQ).
                Instance.JM5Configuration.TotalMillisecondsTmrForBackground = devConfig.TotalMillisecondsTmrForBackground ?? 30000;
                // Default of 512000 when the server sends nothing.
                Instance.JM5Configuration.MaximumMessageSize = devConfig.MaximumMessageSize ?? 512000;
                Instance.JM5Configuration.ExpireUploadAfterErrorCount = devConfig.ExpireUploadAfterErrorCount ?? 10;
                Instance.JM5Configuration.ExpireUploadAfterMinutes = devConfig.ExpireUploadAfterMinutes ?? 15;
                Instance.JM5Configuration.PhotoWidth = devConfig.PhotoWidth ?? 1024; //default to 1024x1024
                Instance.JM5Configuration.PhotoHeight = devConfig.PhotoHeight ?? 1024; //default to 1024x1024
                Instance.JM5Configuration.PhotoQuality = devConfig.PhotoQuality ?? 96;
                Instance.JM5Configuration.CompanyLogo1 = devConfig.CustomerLogo1;
                Instance.JM5Configuration.CompanyLogo2 = devConfig.CustomerLogo2;
                Instance.JM5Configuration.AlertSnoozeSeconds = devConfig.AlertSnoozeSeconds ?? 60;

                // Nullable flags copied straight through, so a missing server value clears any
                // earlier local value.
                Instance.JM5Configuration.UseGps = devConfig.EnableGPS;
                Instance.JM5Configuration.UpgradeCheckEnabled = devConfig.UpgradeCheckEnabled;

                //on success, reset the timer
                Instance.NextConfigCheckTime = DateTime.Now.AddHours(1);
                // 61 minutes against the 60 above keeps the versions check one minute after the
                // config check, as the constructor does with 15 and 25 seconds.
                Instance.NextVersionsCheckTime = DateTime.Now.AddMinutes(61);


                //NEVER interact with the item returned after it is saved, it is an Update.  This interferes.
                //persist this!
                DAL.SaveConfig(Instance.JM5Configuration);
            }
        }

        /// <summary>
        /// Keyed by the exact string passed; GVCSet and GVCGet upper-case keys, GVC does not.
        /// </summary>
        public Dictionary<string, string> globalVariableCache = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the exact string passed and holds object values.
        /// </summary>
        public Dictionary<string, object> globalVariableCacheString = new Dictionary<string, object>();
        /// <summary>
        /// Looks up the key exactly as given, so a value stored by GVCSet under "ABC" is not found
        /// by GVC("abc"). TryGetValue sets ret to null on a miss, hence the reassignment to
        /// default_.
        /// </summary>
        public string GVC(string key, string default_) { string ret = default_; if (!globalVariableCache.TryGetValue(key, out ret)) { ret = default_; } return ret; }
        /// <summary>
        /// Upper-cases the key first, matching how GVCSet stores it, so lookups are
        /// case-insensitive for values written through GVCSet.
        /// </summary>
        public string GVCGet(string key, string default_) { string ret = default_; key = key.ToUpper(); if (!globalVariableCache.TryGetValue(key, out ret)) { ret = default_; } return ret; }
        /// <summary>
        /// Upper-cases the key and overwrites any existing value.
        /// </summary>
        public void GVCSet(string key, string value) { key = key.ToUpper(); globalVariableCache[key] = value; }

        /// <summary>
        /// Kept in the order errors are added, oldest first, which lets pruning stop at the first
        /// entry younger than six hours.
        /// </summary>
        private List<Tuple<DateTime, string>> _LastCommsErrors = new List<Tuple<DateTime, string>>();
        /// <summary>
        /// Removes entries older than six hours from the front, then returns a new list so callers
        /// can enumerate it without holding lockConfig. Example: at 12:00 an entry from 05:30 is
        /// removed and one from 06:30 is kept.
        /// </summary>
        public List<Tuple<DateTime, string>> Locked_LastCommsErrors { get { lock (lockConfig) { while (_LastCommsErrors.Count > 0 && _LastCommsErrors[0].Item1 < DateTime.Now.AddHours(-6)) { _LastCommsErrors.RemoveAt(0); } var copy = new List<Tuple<DateTime, string>>(); copy.AddRange(_LastCommsErrors); return copy; } } }
        /// <summary>
        /// Appends then prunes the same six-hour window; because only the front is checked, an
        /// entry added with an old timestamp behind newer ones stays until the entries before it
        /// expire.
        /// </summary>
        public void Locked_AddCommsError(DateTime dt, string errMsg) { lock (lockConfig) { var newItem = new Tuple<DateTime, string>(dt, errMsg); _LastCommsErrors.Add(newItem); while (_LastCommsErrors.Count > 0 && _LastCommsErrors[0].Item1 < DateTime.Now.AddHours(-6)) { _LastCommsErrors.RemoveAt(0); } } }



        /// <summary>
        /// Guards the six version parts below; SetVersion and DeleteAllVersions take no lock of
        /// their own and are called only from methods already holding it.
        /// </summary>
        public object lockVersions = new object();

        /// <summary>
        /// Each version part is replaced as a whole by SetVersion rather than edited in place.
        /// </summary>
        public BarcodeMasks barcodeMasks;
        public TSyncLists SyncLists;
        public TThingSettings ThingSettings;
        public TDynamicScreens DynamicScreens;
        public TStatusStack StatusStack;
        public TWorkflowSettings WorkflowSettings;

        /// <summary>
        /// Chooses the part by a case-insensitive name match; unknown names and a null argument
        /// change nothing. Empty Data produces a new empty instance rather than null, so a part
        /// that has been set or cleared is never left null.
        /// </summary>
        private void SetVersion(JMVersion singleVersion)
        {
            if (singleVersion != null)
            {
                if (singleVersion.Name.ToUpper() == "BM")
                {
                    barcodeMasks = null;
                    // BuildBarcodeMasks also turns empty data into a new empty BarcodeMasks.
                    BuildBarcodeMasks(singleVersion.Data);
                }
                else if (singleVersion.Name.ToUpper() == "LISTS")
                {
                    SyncLists = null;
                    if (string.IsNullOrEmpty(singleVersion.Data)) { SyncLists = new TSyncLists(); }
                    else
                    {
                        SyncLists = JsonConvert.DeserializeObject<TSyncLists>(singleVersion.Data);
                        // A list named "persisted" is copied into the persisted variables, one
                        // variable per code.
                        if (SyncLists.Exists("persisted"))
                        {
                            TSyncList list = SyncLists.Clone("persisted");
                            if (list != null)
                            {
                                for (int n = 0; n < list.codes.Length; n++)
                                {
                                    // Long texts are used when their count equals the code count,
                                    // otherwise short texts when those match; if neither matches,
                                    // that code is skipped. Example: 3 codes with 3 long texts
                                    // stores the long texts.
                                    if (list.longtexts.Length == list.codes.Length) { Locked_SetPersistedVariable(list.codes[n], list.longtexts[n], save: false); }
                                    else if (list.shorttexts.Length == list.codes.Length) { Locked_SetPersistedVariable(list.codes[n], list.shorttexts[n], save: false); }
                                }
                                // Variables are set with save: false inside the loop and written
                                // to the DB once here.
                                Locked_SavePersistedVariables();
                            }
                        }
                    }
                }
                else if (singleVersion.Name.ToUpper() == "SS")
                {
                    StatusStack = null;
                    if (string.IsNullOrEmpty(singleVersion.Data)) { StatusStack = new TStatusStack(); }
                    else
                    {
                        // The status stack, dynamic screens, thing settings and workflow settings
                        // payloads are parsed to a JObject and handed to each type's Load method.
                        var jo = JObject.Parse(singleVersion.Data);
                        StatusStack = SYREVIA.Core.Shared.Models.TStatusStack.Load(jo);
                    }
                }
                else if (singleVersion.Name.ToUpper() == "DS")
                {
                    DynamicScreens = null;
                    if (string.IsNullOrEmpty(singleVersion.Data)) { DynamicScreens = new TDynamicScreens(); }
                    else
                    {
                        var jo = JObject.Parse(singleVersion.Data);
                        DynamicScreens = SYREVIA.Core.Shared.Models.DynamicScreens.TDynamicScreens.Load(jo);
                    }
                }
                else if (singleVersion.Name.ToUpper() == "TS")
                {
                    ThingSettings = null;
                    if (string.IsNullOrEmpty(singleVersion.Data)) { ThingSettings = new TThingSettings(); }
                    else
                    {
                        var jo = JObject.Parse(singleVersion.Data);
                        ThingSettings = SYREVIA.Core.Shared.Models.TThingSettings.Load(jo);
                    }
                }
                else if (singleVersion.Name.ToUpper() == "WS")
                {
                    WorkflowSettings = null;
                    if (string.IsNullOrEmpty(singleVersion.Data)) { WorkflowSettings = new TWorkflowSettings(); }
                    else
                    {
                        var jo = JObject.Parse(singleVersion.Data);
                        WorkflowSettings = SYREVIA.Core.Shared.Models.TWorkflowSettings.Load(jo);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces one part and leaves the other five unchanged.
        /// </summary>
        public void Locked_SetVersion(JMVersion singleVersion) { lock (lockVersions) { if (singleVersion != null) { SetVersion(singleVersion); } } }
        /// <summary>
        /// Resets every part to an empty instance first, so a part missing from allVersions ends up
        /// empty rather than keeping its old data; a null list leaves all six empty.
        /// </summary>
        public void Locked_SetVersions(List<JMVersion> allVersions)
        {
            lock (lockVersions) //persisted now -- bad for performance?
            {
                DeleteAllVersions();
                if (allVersions != null)
                {
                    foreach (JMVersion jmVersion in allVersions)
                    {
                        SetVersion(jmVersion);
                    }
                }
            }
        }

        //for Barcodes
        public void BuildBarcodeMasks(string jsonString)
        {
            // Public and takes no lock; callers outside SetVersion need to hold lockVersions to
            // keep readers consistent.
            barcodeMasks = null;
            if (string.IsNullOrEmpty(jsonString)) { barcodeMasks = new BarcodeMasks(); }
            else
            {
                barcodeMasks = JsonConvert.DeserializeObject<BarcodeMasks>(jsonString);
            }
        }



        /// <summary>
        /// With deleteFromDBAlso the stored versions go through DAL.ClearJMVersions before memory
        /// is reset; otherwise the DB copy is left and only memory is reset.
        /// </summary>
        public void Locked_DeleteAllVersions(bool deleteFromDBAlso = false)
        {
            lock (lockVersions) //persisted now -- bad for performance?
            {
                if (deleteFromDBAlso) { DAL.ClearJMVersions(); }
                DeleteAllVersions();
            }
        }
        /// <summary>
        /// Leaves each of the six parts as a new empty instance by passing a JMVersion with no Data
        /// through SetVersion, so Locked_HasVersion reports true for all six afterwards.
        /// </summary>
        private void DeleteAllVersions()
        {
            barcodeMasks = null;
            SyncLists = null;

            SetVersion(new JMVersion() { Name = "BM" });
            SetVersion(new JMVersion() { Name = "LISTS" });
            SetVersion(new JMVersion() { Name = "SS" });
            SetVersion(new JMVersion() { Name = "DS" });
            SetVersion(new JMVersion() { Name = "TS" });
            SetVersion(new JMVersion() { Name = "WS" });
        }

        public string Locked_GetLoadedVersionString()
        {
            string ret = "";
            lock (lockVersions) //persisted now -- bad for performance?
            {
                // Builds a "NAME=version" list in BM, DS, LISTS, SS, TS, WS order; a null part
                // shows "0", while an empty instance shows whatever version it carries.
                ret = $"BM={(barcodeMasks != null ? barcodeMasks.version : "0")},DS={(DynamicScreens != null ? DynamicScreens.version : "0")},LISTS={(SyncLists != null ? SyncLists.version : "0")},SS={(StatusStack != null ? StatusStack.version : "0")},TS={(ThingSettings != null ? ThingSettings.version : "0")},WS={(WorkflowSettings != null ? WorkflowSettings.version : "0")}";
            }
            return ret;
        }

        /// <summary>
        /// Matches the name case-insensitively; a name outside the six known parts returns false.
        /// </summary>
        public bool Locked_HasVersion(string name)
        {
            bool ret = false;
            lock (lockVersions) //persisted now -- bad for performance?
            {
                if (name.ToUpper() == "BM") { ret = barcodeMasks != null; }
                else if (name.ToUpper() == "LISTS") { ret = SyncLists != null; }
                else if (name.ToUpper() == "SS") { ret = StatusStack != null; }
                else if (name.ToUpper() == "DS") { ret = DynamicScreens != null; }
                else if (name.ToUpper() == "TS") { ret = ThingSettings != null; }
                else if (name.ToUpper() == "WS") { ret = WorkflowSettings != null; }
            }
            return ret;
        }

        //sync lists
        public bool Locked_SyncList_Exists(string name) { lock (lockVersions) { if (SyncLists == null) { return false; } return SyncLists.Exists(name); } }
        public string[] Locked_SyncList_Codes(string name) { lock (lockVersions) { if (SyncLists == null) { return new string[] { }; } return SyncLists.Codes(name); } }
        public string[] Locked_SyncList_ShortTexts(string name) { lock (lockVersions) { if (SyncLists == null) { return new string[] { }; } return SyncLists.ShortTexts(name); } }
        public string[] Locked_SyncList_LongTexts(string name) { lock (lockVersions) { if (SyncLists == null) { return new string[] { }; } return SyncLists.LongTexts(name); } }
        /// <summary>
        /// Colours are the long texts of the named list, as "r,g,b" or "a,r,g,b" strings.
        /// </summary>
        public string[] Locked_SyncList_Colours(string name) { return Locked_SyncList_LongTexts(name); }

        /// <summary>
        /// Finds the code's position in the list and reads the colour at the same position in the
        /// long texts; IndexOf is case-sensitive and takes the first match. Returns false when the
        /// code is not present.
        /// </summary>
        public bool Locked_SyncList_BGColourWithNiceFGString(string name, string code, ref string FG, ref string BG)
        {
            bool ret = false;
            // The codes and colours are read through two separate locked calls, so the version
            // lock is not held between them.
            string[] codes = Locked_SyncList_Codes(name);
            string[] colors = Locked_SyncList_Colours(name);
            if (codes != null && colors != null)
            {
                var codesList = new List<string>();
                codesList.AddRange(codes);
                int index = codesList.IndexOf(code);
                if (-1 != index)
                {
                    // Expects three comma-separated integers; the background is returned as the
                    // same "r,g,b" text.
                    string[] sRGB = colors[index].Split(',');
                    int r255 = Convert.ToInt32(sRGB[0]);
                    int g255 = Convert.ToInt32(sRGB[1]);
                    int b255 = Convert.ToInt32(sRGB[2]);
                    BG = $"{r255},{g255},{b255}";
                    // Perceived brightness with weights 0.299, 0.587 and 0.114. Example:
                    // "255,255,0" gives 76.2 + 149.7 + 0 = 225.9, above 186, so the text is black;
                    // "0,0,128" gives 14.6, so the text is white.
                    if (r255 * 0.299 + g255 * 0.587 + b255 * 0.114 > 186) { FG = $"0,0,0"; } else { FG = $"255,255,255"; }
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same lookup as the string version but returns Xamarin.Forms colours and also accepts a
        /// leading alpha component.
        /// </summary>
        public bool Locked_SyncList_BGColourWithNiceFG(string name, string code, ref Color FG, ref Color BG)
        {
            bool ret = false;
            string[] codes = Locked_SyncList_Codes(name);
            string[] colors = Locked_SyncList_Colours(name);
            if (codes != null && colors != null)
            {
                var codesList = new List<string>();
                codesList.AddRange(codes);
                int index = codesList.IndexOf(code);
                if (-1 != index)
                {
                    int a255 = 0;
                    int r255 = 0;
                    int g255 = 0;
                    int b255 = 0;
                    string[] sRGBA = colors[index].Split(',');
                    // Four parts are read as alpha first; Color.FromRgba takes the alpha last.
                    if (sRGBA.Length == 4)//a,r,g,b
                    {
                        a255 = Convert.ToInt32(sRGBA[0]);
                        r255 = Convert.ToInt32(sRGBA[1]);
                        g255 = Convert.ToInt32(sRGBA[2]);
                        b255 = Convert.ToInt32(sRGBA[3]);
                        BG = Color.FromRgba(r255, g255, b255, a255);
                    }
                    else if (sRGBA.Length == 3)//r,g,b
                    {
                        r255 = Convert.ToInt32(sRGBA[0]);
                        g255 = Convert.ToInt32(sRGBA[1]);
                        b255 = Convert.ToInt32(sRGBA[2]);
                        BG = Color.FromRgb(r255, g255, b255);
                    }
                    // Uses the same 186 brightness threshold as the string version. With a part
                    // count other than 3 or 4, BG is left unchanged, the components stay 0, FG
                    // becomes white and true is still returned.
                    if (r255 * 0.299 + g255 * 0.587 + b255 * 0.114 > 186) { FG = Color.Black; } else { FG = Color.White; }
                    ret = true;
                }
            }
            return ret;
        }

        //status stack
        public string Locked_StatusStackTypeDisplayName(string type_)
        {
            string ret = type_;
            lock (lockVersions) //persisted now -- bad for performance?
            {
                if (StatusStack != null)
                {
                    var type = StatusStack.types
                        .Where(t => (t.name == type_))
                        .FirstOrDefault();
                    if (type != null) { ret = type.DisplayName; }
                }
            }
            return ret;
        }
        /// <summary>
        /// Looks up the status through StatusStack.Status_For and returns its DisplayName when one
        /// is found.
        /// </summary>
        public string Locked_StatusStackStatusDisplayName(string type_, string status_)
        {
            string ret = type_;
            lock (lockVersions) //persisted now -- bad for performance?
            {//go straight to status as you will likely use this status in another type (that's the difference in structure between DS and SS)
                TStatusStackStatus status = StatusStack.Status_For(type_, status_);
                if (status != null) { ret = status.DisplayName; }
            }
            return ret;
        }

        //alerts - avoid the conflict for alerts by having our own seperate stack for them
        public object lockAlerts = new object();
        /// <summary>
        /// Kept sorted by AlertV1's own ordering after each change, with at most one entry per
        /// EntityId compared case-insensitively.
        /// </summary>
        public List<AlertV1> Alerts;
        /// <summary>
        /// Replaces an alert with the same EntityId, ignoring case, or adds a new one, storing a
        /// deep copy so later changes to the caller's object do not reach the list. Creates the
        /// list even when the argument is null.
        /// </summary>
        private void SetAlert(AlertV1 singleAlert)
        {
            if (Alerts == null)
            {
                Alerts = new List<AlertV1>();
            }
            if (singleAlert != null)
            {
                var theAlert = Alerts
                    .Where(t => (t.EntityId.ToLower() == singleAlert.EntityId.ToLower()))
                    .FirstOrDefault();
                if (theAlert != null)
                {//remove and replace
                    Alerts.Remove(theAlert);
                    Alerts.Add(AlertV1.DeepCopy(singleAlert));
                }
                else
                {//add
                    Alerts.Add(AlertV1.DeepCopy(singleAlert));
                }
                Alerts.Sort();
            }
        }
        public void Locked_SetAlert(AlertV1 singleAlert) { lock (lockAlerts) { if (singleAlert != null) { SetAlert(singleAlert); } } }

        /// <summary>
        /// Rebuilds the list from stored alerts, deserialising each Data payload; a payload that
        /// yields null is skipped, and with a non-null input the list exists afterwards even if
        /// empty.
        /// </summary>
        public void Locked_SetAlerts(List<JMAlert> allAlerts)
        {
            lock (lockAlerts)
            {
                Alerts = null;
                if (allAlerts != null)
                {
                    foreach (var oneAlert in allAlerts)
                    {
                        AlertV1 newAlert = JMSerializer.AlertFrom(oneAlert.Data);
                        SetAlert(newAlert);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first alert whose EntityId matches ignoring case; since SetAlert keeps
        /// EntityIds unique, that is the only one.
        /// </summary>
        public void Locked_DeleteAlert(string entityId)//had to change this to remove from list
        {
            lock (lockAlerts)
            {
                if (Alerts == null)
                {
                    Alerts = new List<AlertV1>();
                }
                var theAlert = Alerts
                    .Where(t => (t.EntityId.ToLower() == entityId.ToLower()))
                    .FirstOrDefault();
                if (theAlert != null)
                {//remove
                    Alerts.Remove(theAlert);
                    theAlert = null;
                    Alerts.Sort();
                }
            }
        }

        /// <summary>
        /// Repeats a first-match search until none is left, so every alert for the thing is
        /// removed; alerts with an empty ThingEntityId never match, and an empty argument returns
        /// at once.
        /// </summary>
        public void Locked_DeleteAlertsWithThingEntityID(string thingEntityId)//had to change this to remove from list
        {
            if (string.IsNullOrEmpty(thingEntityId)) { return; }
            lock (lockAlerts)
            {
                if (Alerts == null)
                {
                    Alerts = new List<AlertV1>();
                }
                int removed = 0;
                bool found = true;
                while (found)
                {
                    found = false;
                    var theAlert = Alerts
                        .Where(t => (!string.IsNullOrEmpty(t.ThingEntityId))).Where(t => (t.ThingEntityId.ToLower() == thingEntityId.ToLower()))
                        .FirstOrDefault();
                    if (theAlert != null)
                    {
                        found = true;
                        removed++;
                        Alerts.Remove(theAlert);
                        theAlert = null;
                    }
                }
                // Sorting is skipped when nothing was removed.
                if (removed > 0) { Alerts.Sort(); }
            }
        }

        /// <summary>
        /// Returns false for an empty or null entityId without searching.
        /// </summary>
        public bool Locked_HasAlert(string entityId)
        {
            bool ret = false;
            lock (lockAlerts)
            {
                if (Alerts == null) { Alerts = new List<AlertV1>(); }
                if (!string.IsNullOrEmpty(entityId))
                {
                    var theAlert = Alerts
                        .Where(t => (t.EntityId.ToLower() == entityId.ToLower()))
                        .FirstOrDefault();
                    if (theAlert != null) { ret = true; }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns a deep copy, so callers may change the result without affecting the stored
        /// alert; null when not found or when entityId is empty.
        /// </summary>
        public AlertV1 Locked_GetAlert(string entityId)
        {
            AlertV1 ret = null;
            lock (lockAlerts)
            {
                if (Alerts == null) { Alerts = new List<AlertV1>(); }
                if (!string.IsNullOrEmpty(entityId))
                {
                    var theAlert = Alerts
                        .Where(t => (t.EntityId.ToLower() == entityId.ToLower()))
                        .FirstOrDefault();
                    if (theAlert != null) { ret = AlertV1.DeepCopy(theAlert); }
                }
            }
            return ret;
        }

        /// <summary>
        /// nullable - only returns active alerts if there are some, else null
        /// </summary>
        /// <returns>AlertV1-if found - else NULL</returns>
        public AlertV1 Locked_GetTopActiveAlert()
        {
            AlertV1 ret = null;
            lock (lockAlerts)
            {
                if (Alerts == null) { Alerts = new List<AlertV1>(); }
                if (Alerts.Count > 0)
                {
                    // Only the first alert after sorting is examined; it is returned as a deep
                    // copy when its TimeUTC has passed and its ExpiryUTC has not, and null is
                    // returned otherwise even if later entries would qualify.
                    Alerts.Sort();//do this every time just in case because this is what matters!
                    if (Alerts[0].ExpiryUTC > DateTime.UtcNow && Alerts[0].TimeUTC <= DateTime.UtcNow) { ret = AlertV1.DeepCopy(Alerts[0]); }
                }
            }
            return ret;
        }

        /// <summary>
        /// Guards the two persisted dictionaries and the Locked_GetDBValue and Locked_SetDBValue
        /// calls.
        /// </summary>
        public object lockPersisted = new object();
        /// <summary>
        /// Null until first use, then loaded from the DB row "variables"; keys are stored
        /// upper-case.
        /// </summary>
        private Dictionary<string, string> PersistedVariables;//since we lock, we can store this process side (it will need recalc for user / device switch)
        /// <summary>
        /// Null until first use; keys are button display names and are case-sensitive.
        /// </summary>
        private Dictionary<string, int> PersistedActionButtonWidths;//since we lock, we can store this process side (it will need recalc for user / device switch)

        /// <summary>
        /// Loads the "variables" row once; if there is no row, starts an empty dictionary and adds
        /// an empty JSON object row so later updates have a row to update.
        /// </summary>
        public void Locked_EnsurePersistedVariables()
        {
            lock (lockPersisted)
            {
                if (PersistedVariables == null)
                {
                    Persisted persisted = null;
                    persisted = DAL.GetPersistedInDB("variables");
                    if (persisted != null)
                    {
                        PersistedVariables = JsonConvert.DeserializeObject<Dictionary<string, string>>(persisted.Data);
                    }
                    else
                    {
                        PersistedVariables = new Dictionary<string, string>();
                        bool didAdd = DAL.AddPersistedToDB("variables", JsonConvert.SerializeObject(PersistedVariables));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the whole dictionary as one JSON object to the "variables" row.
        /// </summary>
        public void Locked_SavePersistedVariables()
        {
            Locked_EnsurePersistedVariables();
            lock (lockPersisted)
            {
                bool didUpdate = DAL.UpdatePersistedInDB("variables", JsonConvert.SerializeObject(PersistedVariables));
            }
        }

        /// <summary>
        /// Upper-cases the name, so lookups are case-insensitive; a missing name returns "".
        /// </summary>
        public string Locked_GetPersistedVariable(string varname)
        {
            string ret = "";
            Locked_EnsurePersistedVariables();
            lock (lockPersisted)
            {
                if (!PersistedVariables.TryGetValue(varname.ToUpper(), out ret)) { ret = ""; }
            }
            return ret;
        }

        /// <summary>
        /// Stores under the upper-cased name; with save false the change is in memory only until
        /// Locked_SavePersistedVariables or a later call with save true.
        /// </summary>
        public void Locked_SetPersistedVariable(string varname, string value, bool save = false)
        {
            Locked_EnsurePersistedVariables();
            lock (lockPersisted)
            {
                PersistedVariables[varname.ToUpper()] = value;
                if (save)
                {
                    bool didUpdate = DAL.UpdatePersistedInDB("variables", JsonConvert.SerializeObject(PersistedVariables));
                }
            }
        }

        /// <summary>
        /// Loads the widths row once; when absent, seeds default widths, 88 for most labels and
        /// wider for longer ones such as 124 for "Out For Delivery", and adds the row.
        /// </summary>
        public void Locked_EnsurePersistedActionButtonWidths()
        {
            lock (lockPersisted)
            {
                if (PersistedActionButtonWidths == null)
                {//get it from the db if it exists, else set defaults
                    Persisted persisted = null;
                    persisted = DAL.GetPersistedInDB("actionbuttonwidths");
                    if (persisted != null)
                    {
                        PersistedActionButtonWidths = JsonConvert.DeserializeObject<Dictionary<string, int>>(persisted.Data);
                    }
                    else
                    {
                        PersistedActionButtonWidths = new Dictionary<string, int>();
                        PersistedActionButtonWidths["Ok"] = 88;
                        PersistedActionButtonWidths["Ok"] = 88;
                        PersistedActionButtonWidths["Accept"] = 88;
                        PersistedActionButtonWidths["Reject"] = 88;
                        PersistedActionButtonWidths["Details"] = 88;
                        PersistedActionButtonWidths["En Route"] = 88;
                        PersistedActionButtonWidths["On Site"] = 88;
                        PersistedActionButtonWidths["Pickup"] = 88;
                        PersistedActionButtonWidths["Delivery"] = 88;
                        PersistedActionButtonWidths["Picking Up"] = 92;
                        PersistedActionButtonWidths["Delivering"] = 88;
                        PersistedActionButtonWidths["Load"] = 88;
                        PersistedActionButtonWidths["Offload"] = 88;
                        PersistedActionButtonWidths["Unload"] = 88;
                        PersistedActionButtonWidths["Out For Delivery"] = 124;
                        PersistedActionButtonWidths["On Forward"] = 97;
                        PersistedActionButtonWidths["Photo"] = 88;
                        PersistedActionButtonWidths["Photos"] = 88;
                        PersistedActionButtonWidths["Sign"] = 88;
                        PersistedActionButtonWidths["Signature"] = 88;
                        PersistedActionButtonWidths["Proof"] = 88;
                        PersistedActionButtonWidths["Finish"] = 88;
                        PersistedActionButtonWidths["Complete"] = 88;
                        PersistedActionButtonWidths["Cancel"] = 88;
                        PersistedActionButtonWidths["Items"] = 88;
                        PersistedActionButtonWidths["Next"] = 88;
                        PersistedActionButtonWidths["Back"] = 88;
                        PersistedActionButtonWidths["Dockets"] = 88;
                        PersistedActionButtonWidths["Tolls"] = 88;
                        PersistedActionButtonWidths["Add Stop"] = 88;
                        PersistedActionButtonWidths["Return"] = 88;
                        PersistedActionButtonWidths["New"] = 88;
                        PersistedActionButtonWidths["Read"] = 88;
                        PersistedActionButtonWidths["Scan"] = 88;
                        bool didAdd = DAL.AddPersistedToDB("actionbuttonwidths", JsonConvert.SerializeObject(PersistedActionButtonWidths));
                    }
                }
            }
        }
        /// <summary>
        /// Fills each entry's Width from the stored value for its display name; a missing or zero
        /// value becomes 100. Example: "Scan" gets 88, a label not in the table gets 100.
        /// </summary>
        public void Locked_PersistedActionButtonWidths_GetWidths(ref List<PotentialActionSourceAndWidth> pa)
        {
            Locked_EnsurePersistedActionButtonWidths();
            lock (lockPersisted)
            {
                for (int i = 0; i < pa.Count; i++)
                {
                    int rval = 0;
                    if (!PersistedActionButtonWidths.TryGetValue(pa[i].Action.DisplayName, out rval)) { rval = 0; }
                    if (rval == 0) { rval = 100; }
                    pa[i].Width = rval;
                }
            }
        }

        /// <summary>
        /// Compares each entry's Width with the stored value, or 100 when missing or zero, and
        /// stores any that differ; the DB row is written once, and only when something changed.
        /// Example: an unknown label with width 100 stores nothing, one with width 110 is stored
        /// and true is returned.
        /// </summary>
        public bool Locked_PersistedActionButtonWidths_SetWidthsAndSave(ref List<PotentialActionSourceAndWidth> pa)
        {
            Locked_EnsurePersistedActionButtonWidths();
            bool changedAndStored = false;
            lock (lockPersisted)
            {
                for (int i = 0; i < pa.Count; i++)
                {
                    int rval = 0;
                    if (!PersistedActionButtonWidths.TryGetValue(pa[i].Action.DisplayName, out rval)) { rval = 0; }
                    if (rval == 0) { rval = 100; }
                    if (pa[i].Width != rval)
                    {
                        PersistedActionButtonWidths[pa[i].Action.DisplayName] = pa[i].Width;
                        changedAndStored = true;
                    }
                }
                if (changedAndStored) { bool didUpdate = DAL.UpdatePersistedInDB("actionbuttonwidths", JsonConvert.SerializeObject(PersistedActionButtonWidths)); }
            }
            return changedAndStored;
        }

        /// <summary>
        /// Writes the whole widths dictionary back to its row.
        /// </summary>
        public void Locked_SavePersistedActionButtonWidths()
        {
            Locked_EnsurePersistedActionButtonWidths();
            lock (lockPersisted)
            {
                bool didUpdate = DAL.UpdatePersistedInDB("actionbuttonwidths", JsonConvert.SerializeObject(PersistedActionButtonWidths));
            }
        }

        /// <summary>
        /// Returns 0 when the name is missing, unlike the list readers that turn a missing width
        /// into 100.
        /// </summary>
        public int Locked_GetPersistedActionButtonWidths(string displayNameCaseSensitive)
        {
            int ret = 0;
            Locked_EnsurePersistedActionButtonWidths();
            lock (lockPersisted)
            {
                if (!PersistedActionButtonWidths.TryGetValue(displayNameCaseSensitive, out ret)) { ret = 0; }
            }
            return ret;
        }

        /// <summary>
        /// Overwrites the width for the exact display name; with save false it stays in memory
        /// until saved.
        /// </summary>
        public void Locked_SetPersistedActionButtonWidth(string displayNameCaseSensitive, int value, bool save = false)
        {
            Locked_EnsurePersistedActionButtonWidths();
            lock (lockPersisted)
            {
                PersistedActionButtonWidths[displayNameCaseSensitive] = value;
                if (save)
                {
                    bool didUpdate = DAL.UpdatePersistedInDB("actionbuttonwidths", JsonConvert.SerializeObject(PersistedActionButtonWidths));
                }
            }
        }








        /// <summary>
        /// Reads one row by name straight from the DB each time, with no in-memory cache. The name
        /// is lower-cased and trimmed, so "Key " and "key" reach the same row; an empty or
        /// "variables" name returns null, a missing row returns "".
        /// </summary>
        public string Locked_GetDBValue(string varname)// save to persisted DB instead of memory (memory doesn't work when you close the device)
        {
            string ret = "";
            if (string.IsNullOrEmpty(varname)) { return null; }
            varname = varname.ToLower().Trim();
            // "variables" holds the whole persisted-variables dictionary, so this method does not
            // read it by name.
            if (varname == "variables") { return null; }//special or reserved
            lock (lockPersisted)
            {
                var persisted = DAL.GetPersistedFromDB(varname);
                if (persisted != null) { ret = persisted.Data; }
            }
            return ret;
        }

        /// <summary>
        /// Writes one row by the lower-cased, trimmed name; empty names and "variables" are ignored
        /// so the dictionary row cannot be overwritten through this method.
        /// </summary>
        public void Locked_SetDBValue(string varname, string value)//save to persisted DB instead of memory (memory doesn't work when you close the device)
        {
            if (string.IsNullOrEmpty(varname)) { return; }
            varname = varname.ToLower().Trim();
            if (varname == "variables") { return; }//special or reserved
            lock (lockPersisted)
            {
                bool didUpdate = DAL.UpdatePersistedInDB(varname, value);
            }
        }






        /// <summary>
        /// Guards Loc_Latitude, Loc_Longitude and Loc_Utc so the three always describe the same
        /// fix.
        /// </summary>
        public object lockLocation = new object();
        //update this frequently - dirty - don't want to use persisted - or each time the app starts it's a 0,0
        //we don't need stopwatch
        public double Loc_Latitude = 0;
        public double Loc_Longitude = 0;
        /// <summary>
        /// The 1970 start time makes Locked_LocationIsRecent false for any realistic window until a
        /// real fix is stored.
        /// </summary>
        public DateTime Loc_Utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Only on mobile devices asks the dependency service for the last location; any exception
        /// is logged and the location stays as it was.
        /// </summary>
        public void Locked_ForceLocationUpdate()
        {
            if (ContainerConfig.DeviceType == PlatformDeviceType.Mobile)
            {//this probably doesn't work on browsers
                double _Latitude = 0;
                double _Longitude = 0;
                DateTime _Utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                lock (Instance.lockLocation)
                {
                    try
                    {
                        // Fills the three ref values only if the service sets them; otherwise they
                        // keep their 0 and 1970 starting values.
                        DependencyService.Get<IDS_ServicesControl>().GetLastLocation(latitude_: ref _Latitude, longitude_: ref _Longitude, utc_: ref _Utc);
                    }
                    catch { DAL.LogWarning("SingletonSharedData:Locked_ForceLocationUpdate()", "cant call GetLastLocation() from IoC because no app only service atm", LogTo.Both); /*ios custom renderers can't use IoC and are intentionally limited like this*/ }
                }
                // A year after 2000 means a real fix was returned rather than the 1970 starting
                // value. The store happens after the lock is released and takes the lock again
                // itself.
                if (_Utc.Year > 2000) { Instance.Locked_StoreLocation(_Latitude, _Longitude, _Utc); }
            }
        }

        /// <summary>
        /// Keeps only fixes newer than the stored one, so a late-arriving older fix cannot replace
        /// a newer position.
        /// </summary>
        public void Locked_StoreLocation(double latitude_, double longitude_, DateTime dtUTC)
        {
            lock (lockLocation)
            {
                if (dtUTC > Loc_Utc)
                {
                    Loc_Latitude = latitude_;
                    Loc_Longitude = longitude_;
                    Loc_Utc = dtUTC;
                }
            }
        }

        /// <summary>
        /// True when the stored fix time plus acceptableSeconds is not earlier than now. Example: a
        /// fix 30 seconds old with acceptableSeconds 60 is recent; one 90 seconds old is not.
        /// </summary>
        public bool Locked_LocationIsRecent(int acceptableSeconds)
        {
            bool ret = false;
            lock (lockLocation)
            {
                if (Loc_Utc.AddSeconds(acceptableSeconds) >= DateTime.UtcNow) { ret = true; }
            }
            return ret;
        }
        /// <summary>
        /// Wraps the DateTime overload and turns its DateTime.MinValue marker into nulls for all
        /// three outputs, so a stale fix yields null latitude, longitude and time.
        /// </summary>
        public bool Locked_LocationIsRecent(int acceptableSeconds, out double? latitude_, out double? longitude_, out DateTime? dtUTC_)
        {
            var dtUTC = DateTime.MinValue;
            latitude_ = null;
            longitude_ = null;

            double latitude = 0;
            double longitude = 0;
            var withinSeconds = Locked_LocationIsRecent(acceptableSeconds, out latitude, out longitude, out dtUTC);
            if (dtUTC == DateTime.MinValue)
            {
                dtUTC_ = null;
                latitude_ = null;
                longitude_ = null;
            }
            else
            {
                dtUTC_ = dtUTC;
                latitude_ = latitude;
                longitude_ = longitude;
            }
            return withinSeconds;
        }
        /// <summary>
        /// Same as above but latitude and longitude stay plain doubles, which are 0 when the fix is
        /// not recent.
        /// </summary>
        public bool Locked_LocationIsRecent(int acceptableSeconds, out double latitude_, out double longitude_, out DateTime? dtUTC_)
        {
            var dtUTC = DateTime.MinValue;
            var withinSeconds = Locked_LocationIsRecent(acceptableSeconds, out latitude_, out longitude_, out dtUTC);
            if (dtUTC == DateTime.MinValue)
            {
                dtUTC_ = null;
            }
            else
            {
                dtUTC_ = dtUTC;
            }
            return withinSeconds;
        }
        /// <summary>
        /// Copies the fix out only when it is recent; otherwise returns false with 0, 0 and
        /// DateTime.MinValue, which the other overloads treat as no fix.
        /// </summary>
        public bool Locked_LocationIsRecent(int acceptableSeconds, out double latitude_, out double longitude_, out DateTime dtUTC_)
        {
            bool ret = false;
            latitude_ = 0;
            longitude_ = 0;
            dtUTC_ = DateTime.MinValue;
            lock (lockLocation)
            {
                if (Loc_Utc.AddSeconds(acceptableSeconds) >= DateTime.UtcNow)
                {
                    ret = true;
                    latitude_ = Loc_Latitude;
                    longitude_ = Loc_Longitude;
                    dtUTC_ = Loc_Utc;
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns "" when the fix is not recent. Numbers use the invariant culture so the decimal
        /// mark is always a dot; the attribute form starts with a space so it can be appended
        /// inside an element's start tag.
        /// </summary>
        public string Locked_LocationAsXML(int acceptableSeconds, bool attributes_)
        {
            string xml = "";
            lock (lockLocation)
            {
                if (Loc_Utc.AddSeconds(acceptableSeconds) >= DateTime.UtcNow)
                {
                    if (attributes_) { xml = $" loc_lat=\"{Loc_Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat)}\" loc_long=\"{Loc_Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat)}\" loc_utctime=\"{Loc_Utc.ToString("yyyy-MM-dd HH:mm:ss")}\""; }
                    else { xml = $"<loc_lat>{Loc_Latitude.ToString(CultureInfo.InvariantCulture.NumberFormat)}</loc_lat><loc_long>{Loc_Longitude.ToString(CultureInfo.InvariantCulture.NumberFormat)}</loc_long><loc_utctime>{Loc_Utc.ToString("yyyy-MM-dd HH:mm:ss")}</loc_utctime>"; }
                }
            }
            return xml;
        }

        /// <summary>
        /// Read and written only through Locked_Get and Locked_Set under lockConfig, and not part
        /// of JM5Config, so it is not saved with the config.
        /// </summary>
        private string LastAlertIDShown = "";
        private DateTime? LastAlertDateTimeShown = null;
        //I had one of these strings each for cdata segments (not worth it in the long run)
        public string PhotoRequestedName { get; set; }//eg: Custom/Photo1
        /// <summary>
        /// Plain auto-properties with no lock.
        /// </summary>
        public string PhotoTakenFullFilename { get; set; }

        //State Of Play
        public StatusStackHelper.JMScreenTypes CurrentScreen { get; set; }// (getting ugly) There are so many more states to Login than other screens (who cares)
    }
}
