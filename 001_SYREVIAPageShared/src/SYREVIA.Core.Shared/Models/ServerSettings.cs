/*
 * Holds settings delivered by the server. TSyncLists is a set of named lists, each holding arrays
 * of codes, short texts and long texts, looked up by name ignoring case. TThingSettings holds one
 * TThingSetting per JMType and answers per-type questions (sound, scripts, status to store,
 * actions, main-list paths), giving neutral defaults when the type is unknown. Load reads the
 * structure number first and upgrades older data by passing the old number down to each action's
 * UpgradeFrom. TThingSetting decides the status a work item should take, based on its
 * DeallocatedStatuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.Core.Shared.Models
{
    /// <summary>
    /// The version string starts at "0"; items may be null, and every lookup treats a null list the
    /// same as having no lists.
    /// </summary>
    public class TSyncLists
    {
        public TSyncLists()
        {
            version = "0";
        }
        public string version { get; set; }
        public List<TSyncList> items { get; set; }
        /// <summary>
        /// Returns the first list whose name matches ignoring case, or null when items is null,
        /// empty or has no match. Both names are lowered with ToLower, so the requested name and
        /// each list name checked must be non-null.
        /// </summary>
        private TSyncList GetList(string SyncName_)
        {
            TSyncList Result = null;
            if (items != null && items.Count > 0) {
                Result = items.FirstOrDefault(i => i.name.ToLower() == SyncName_.ToLower());
            }
            return Result;
        }
        public bool Exists(string SyncName_)
        {
            TSyncList TheList = GetList(SyncName_);
            if (TheList == null) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns a new array of the list's codes, or null when no list has that name; ShortTexts
        /// and LongTexts follow the same pattern.
        /// </summary>
        public string[] Codes(string SyncName_)
        {
            TSyncList TheList = GetList(SyncName_);
            if (TheList == null) {
                return null;
            }
            return TheList.codes.ToArray();
        }
        public string[] ShortTexts(string SyncName_)
        {
            TSyncList TheList = GetList(SyncName_);
            if (TheList == null) {
                return null;
            }
            return TheList.shorttexts.ToArray();
        }
        public string[] LongTexts(string SyncName_)
        {
            TSyncList TheList = GetList(SyncName_);
            if (TheList == null) {
                return null;
            }
            return TheList.longtexts.ToArray();
        }
        /// <summary>
        /// Returns null when the name is unknown. Otherwise it returns a TSyncList with fresh
        /// arrays, so changing their entries does not change the stored list.
        /// </summary>
        public TSyncList Clone(string SyncName_)
        {
            TSyncList Result = null;
            TSyncList found = GetList(SyncName_);
            if (found != null) {
                Result = new TSyncList(found);
            }
            return Result;
        }
    }
    public class TSyncList
    {
        public TSyncList() { }
        public TSyncList(string SyncName_, string[] Codes_, string[] ShortTexts_, string[] LongTexts_)
        {
            name = SyncName_;
            codes = Codes_;
            shorttexts = ShortTexts_;
            longtexts = LongTexts_;
        }
        /// <summary>
        /// Each array is copied with ToArray, so all three arrays of the source must be non-null.
        /// </summary>
        public TSyncList(TSyncList cloneFrom)
        {
            name = cloneFrom.name;
            codes = cloneFrom.codes.ToArray();
            shorttexts = cloneFrom.shorttexts.ToArray();
            longtexts = cloneFrom.longtexts.ToArray();
        }
        public string name { get; set; }
        public string[] codes { get; set; }
        public string[] shorttexts { get; set; }
        public string[] longtexts { get; set; }
    }
    /// <summary>
    /// Holds only the structure string, so deserialising settings JSON into it ignores every other
    /// field.
    /// </summary>
    public class TStructureOnlyThingSettings
    {
        public string structure { get; set; }
    }
    public class TThingSettings
    {
        // Newest version
        public static int LATEST_STRUCTURE = 2;

        public TThingSettings()
        {
            structure = Convert.ToString(LATEST_STRUCTURE); // The last start version
            version = "0";
            Items = new List<TThingSetting>();
        }
        // Structure = versioning not just for upgrade, but backwards compatibility
        public string version { get; set; }
        public string structure { get; set; }
        public List<TThingSetting> Items { get; set; }
        /// <summary>
        /// Linear search for the first item whose JMType equals jmType exactly, case included;
        /// returns null when none matches. Every per-type helper below starts here, so an unknown
        /// type always takes that helper's default path.
        /// </summary>
        public TThingSetting ThingSettingsFor(string jmType)
        {
            // Get the setting which has the JM_Type.
            TThingSetting Result = null;
            int i = 0;
            while(Result == null && i < Items.Count)
            {
                if ((Items[i]).JMType == jmType) {
                    Result = Items[i];
                }
                else {
                    i++;
                }
            }
            return Result;
        }
        /// <summary>
        /// Runs only for data older than structure 2: each item upgrades its actions from
        /// oldVersion, and then structure is restamped. Data already at 2 or above is left
        /// untouched.
        /// </summary>
        public void UpgradeFrom(int oldVersion)
        {
            // Just for the structure change
            if (oldVersion < 2) {
                for (int i = 0; i < Items.Count; i++) {
                    (Items[i]).UpgradeFrom(oldVersion);
                }
                // To latest
                structure = Convert.ToString(TWorkflowSettings.LATEST_STRUCTURE);
                oldVersion = TWorkflowSettings.LATEST_STRUCTURE;
            }
        }
        /// <summary>
        /// Reads the structure number first: a missing or empty structure counts as 0, and a
        /// non-numeric one makes Convert.ToInt32 throw. For example, structure "1" gives version 1,
        /// so the full object is read, checked for a non-null Items list and upgraded, while
        /// structure "2" is read as it is with no such check.
        /// </summary>
        public static TThingSettings Load(Newtonsoft.Json.Linq.JToken jtMessage)
        {
            // Upgrade
            TThingSettings Result = null;
            TStructureOnlyWorkflowSettings Version = jtMessage.ToObject<TStructureOnlyWorkflowSettings>();
            int version = 0;
            if (!string.IsNullOrEmpty(Version.structure)) {
                version = Convert.ToInt32(Version.structure);
            }
            if (version < LATEST_STRUCTURE) {
                // Deserialise version as used
                Result = jtMessage.ToObject<TThingSettings>();
                if (Result == null || Result.Items == null) {
                    throw (new Exception("Could not deserialize as new"));
                }
                // Upgrade
                if (version < 2) {
                    Result.UpgradeFrom(version);
                    version = Convert.ToInt32(Result.structure);
                }
            }
            else {
                // Deserialise latest as used
                Result = jtMessage.ToObject<TThingSettings>();
            }
            return Result;
        }
        #region Per specific type helper methods
        /// <summary>
        /// Returns "" for an unknown type or an unknown arrival type; for a known type it returns
        /// the matching sound property as stored, which may be null.
        /// </summary>
        public string Sound_For(string jmType, ThingSettingsArrivalType arrivalType)
        {
            string Result = "";
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting != null) {
                switch (arrivalType) {
                    case ThingSettingsArrivalType.New:
                        Result = setting.Sound_NewArrive;
                        break;
                    case ThingSettingsArrivalType.Update:
                        Result = setting.Sound_UpdateArrive;
                        break;
                    case ThingSettingsArrivalType.Deallocate:
                        Result = setting.Sound_DeallocateArrive;
                        break;
                    case ThingSettingsArrivalType.Delete:
                        Result = setting.Sound_DeleteArrive;
                        break;
                    default:
                        Result = "";
                        break;
                }
            }
            return Result;
        }
        /// <summary>
        /// Never returns null: an unknown type or a missing list gives an empty array.
        /// </summary>
        public string[] DeallocatedStatuses_For(string jmType)
        {
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting != null && setting.DeallocatedStatuses != null) {
                return setting.DeallocatedStatuses;
            }
            return new string[0];
        }
        /// <summary>
        /// Picks the script that the setting names for this arrival type and returns its lines.
        /// Delete has no script, and an unset name, a name with no matching script or an unknown
        /// type all give an empty list.
        /// </summary>
        public List<string> Script_For(string jmType, ThingSettingsArrivalType arrivalType)
        {
            List<string> Result = new List<string>();
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting != null) {
                switch (arrivalType) {
                    case ThingSettingsArrivalType.New:
                        if (!string.IsNullOrEmpty(setting.ScriptNewArrive) && setting.HasScript(setting.ScriptNewArrive)) {
                            Result = setting.Script(setting.ScriptNewArrive);
                        }
                        break;
                    case ThingSettingsArrivalType.Update:
                        if (!string.IsNullOrEmpty(setting.ScriptUpdateArrive) && setting.HasScript(setting.ScriptUpdateArrive)) {
                            Result = setting.Script(setting.ScriptUpdateArrive);
                        }
                        break;
                    case ThingSettingsArrivalType.Deallocate:
                        if (!string.IsNullOrEmpty(setting.ScriptDeallocateArrive) && setting.HasScript(setting.ScriptDeallocateArrive)) {
                            Result = setting.Script(setting.ScriptDeallocateArrive);
                        }
                        break;
                    case ThingSettingsArrivalType.Delete:
                        break;
                    default:
                        break;
                }
            }
            return Result;
        }
        /// <summary>
        /// Looks a script up by name directly, ignoring case, and gives the same empty list when
        /// the type, the name or the script is missing.
        /// </summary>
        public List<string> Script_For(string jmType, string scriptName)
        {
            List<string> Result = new List<string>();
            TThingSetting setting = ThingSettingsFor(jmType);
            if ((setting != null) && !string.IsNullOrEmpty(scriptName) && setting.HasScript(scriptName)) {
                Result = setting.Script(scriptName);
            }
            return Result;
        }
        /// <summary>
        /// With no setting for the type, newStatus passes through unchanged, even when empty;
        /// otherwise TThingSetting.AppropriateStatus decides.
        /// </summary>
        public string AppropriateStatus_For(string jmType, string existingStatus, string newStatus)
        {
            string Result = "";
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting != null) {
                Result = setting.AppropriateStatus(existingStatus, newStatus);
            }
            else {
                Result = newStatus;
            }
            return Result;
        }
        /// <summary>
        /// Returns null when the type is unknown or actionName is null or empty; deepCopy is passed
        /// through to FindAction.
        /// </summary>
        public TStatusStackAction ThingAction_For(string jmType, string actionName, bool deepCopy = false)
        {
            TStatusStackAction Result = null;
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting != null && !string.IsNullOrEmpty(actionName)) {
                Result = setting.FindAction(actionName, deepCopy);
            }
            return Result;
        }
        /// <summary>
        /// All four ref arguments are filled in every case: an unknown type resets them to empty
        /// paths and false, and a known type turns null paths into "".
        /// </summary>
        public void MainListNavAndPaths_For(string jmType, ref string typeStatusNavpath, ref string propertiesNavPath, ref bool typeStatusAreLocal, ref bool propertiesAreLocal)
        {
            TThingSetting setting = ThingSettingsFor(jmType);
            if (setting == null) {
                typeStatusNavpath = "";
                propertiesNavPath = "";
                typeStatusAreLocal = false;
                propertiesAreLocal = false;
                return;
            }
            typeStatusNavpath = string.IsNullOrEmpty(setting.MainList_TypeStatusNavPath) ? "" : setting.MainList_TypeStatusNavPath;
            propertiesNavPath = string.IsNullOrEmpty(setting.MainList_PropertiesNavPath) ? "" : setting.MainList_PropertiesNavPath;
            typeStatusAreLocal = setting.MainList_TypeStatusAreLocal;
            propertiesAreLocal = setting.MainList_PropertiesAreLocal;
        }
        #endregion
    }
    public class TThingSetting
    {
        public TThingSetting()
        {
            MainList_TypeStatusAreLocal = false;
            MainList_PropertiesAreLocal = false;
            Scripts = new List<TThingScript>();
            Actions = new List<TStatusStackAction>();
        }
        public string JMType { get; set; }
        public List<TThingScript> Scripts { get; set; }
        public string ScriptNewArrive { get; set; }
        public string ScriptUpdateArrive { get; set; }
        public string ScriptDeallocateArrive { get; set; }
        public string Sound_NewArrive { get; set; }
        public string Sound_UpdateArrive { get; set; }
        public string Sound_DeallocateArrive { get; set; }
        public string Sound_DeleteArrive { get; set; }
        public string[] DeallocatedStatuses { get; set; }
        public string MainList_TypeStatusNavPath { get; set; }
        public string MainList_PropertiesNavPath { get; set; }
        public bool MainList_TypeStatusAreLocal { get; set; }
        public bool MainList_PropertiesAreLocal { get; set; }
        public List<TStatusStackAction> Actions { get; set; } // Actions per this specific thing setting
        /// <summary>
        /// Worked through with DeallocatedStatuses ["DEALLOC", "REJ"]: new "DEALLOC" gives
        /// "DEALLOC"; existing "REJ" with an empty new status gives "NEW"; existing "REJ" with new
        /// "DONE" gives "DONE"; existing "ACTIVE" with an empty new status keeps "ACTIVE"; both
        /// empty give "NEW"; otherwise newStatus wins. "DEALLOCATED" appears only when the list
        /// itself contains an empty or null status that newStatus matches. Matching is exact and
        /// case-sensitive, and a null list skips both deallocation checks.
        /// </summary>
        public string AppropriateStatus(string existingStatus, string newStatus)
        {
            string Result = "";
            bool desired = false;
            if (DeallocatedStatuses != null && DeallocatedStatuses.Contains(newStatus)) {
                desired = true;
            }
            // Desired state is the work item is being set the status to something that means BACK ON THE STACK
            if (desired) {
                Result = string.IsNullOrEmpty(newStatus) ? "DEALLOCATED" : newStatus;
            }
            else {
                if (DeallocatedStatuses != null && DeallocatedStatuses.Contains(existingStatus)) {
                    Result = string.IsNullOrEmpty(newStatus) ? "NEW" : newStatus;
                }
                else {
                    if (string.IsNullOrEmpty(newStatus)) {
                        Result = string.IsNullOrEmpty(existingStatus) ? "NEW" : existingStatus;
                    }
                    else {
                        Result = newStatus;
                    }
                }
            }
            return Result;
        }
        /// <summary>
        /// Returns the first action whose name equals name_ exactly, or null. With deepCopy it
        /// returns the result of TStatusStackAction.DeepCopy instead of the stored instance.
        /// </summary>
        public TStatusStackAction FindAction(string name_, bool deepCopy = false)
        {
            TStatusStackAction Result = null;
            if (Result == null) {
                foreach (TStatusStackAction action in Actions) {
                    if (Result == null && (action.name == name_)) {
                        if (deepCopy) {
                            Result = TStatusStackAction.DeepCopy(action);
                        }
                        else {
                            Result = action;
                        }
                    }
                }
            }
            return Result;
        }
        public bool HasScript(string scriptName)
        {
            return (IndexOfScript(scriptName) != -1);
        }
        /// <summary>
        /// Returns a new list of the script's lines, or an empty list when the script is missing or
        /// has no lines.
        /// </summary>
        public List<string> Script(string scriptName)
        {
            List<string> Result = new List<string>();
            int i = IndexOfScript(scriptName);
            if (i != -1 && Scripts[i].lines != null) {
                Result = Scripts[i].lines.ToList();
            }
            return Result;
        }
        /// <summary>
        /// Returns the index of the first script whose name matches ignoring case, or -1. Because
        /// both names are lowered, scriptName and each script name checked must be non-null.
        /// </summary>
        private int IndexOfScript(string scriptName)
        {
            int Result = -1;
            int i = 0;
            while (Result == -1 && i < Scripts.Count) {
                if (Scripts[i].name.ToLower() == scriptName.ToLower()) {
                    Result = i;
                }
                else {
                    i++;
                }
            }
            return Result;
        }
        /// <summary>
        /// For data older than structure 2, hands oldVersion to every action; scripts and other
        /// fields are left as they are.
        /// </summary>
        public void UpgradeFrom(int oldVersion)
        {
            // Just for the structure change
            if (oldVersion < 2) {
                for (int i = 0; i < Actions.Count; i++) {
                    Actions[i].UpgradeFrom(oldVersion);
                }
            }
        }
    }

    public class TThingScript
    {
        public TThingScript()
        {
        }
        public string name { get; set; }    // Unique key (per containing setting)
        public string[] lines { get; set; }
    }

    /// <summary>
    /// Pairs a NotifyReference string with an array of script lines.
    /// </summary>
    public class TServerScript
    {
        public string NotifyReference { get; set; }
        public string[] Script { get; set; }
        public TServerScript()
        {
        }
    }
    /// <summary>
    /// Like TStructureOnlyThingSettings, exposes only the structure string, so other fields are
    /// ignored when reading into it.
    /// </summary>
    public class TStructureOnlyStatusStack
    {
        public string structure { get; set; }
    }
}
