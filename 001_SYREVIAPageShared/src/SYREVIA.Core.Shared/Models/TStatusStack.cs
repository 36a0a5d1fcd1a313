/*
 * Holds the configuration models for per-type, per-status action stacks and for workflow, login
 * and profile settings, all read from JSON through Newtonsoft.Json. TStatusStack.Load and
 * TWorkflowSettings.Load first read only the structure number and then deserialize the full model.
 * When that number is below 2, they walk the nested actions and call their UpgradeFrom overloads
 * before returning. At run time a stack resolves a type name, then a status name within it, then
 * an action by name, returning either the stored instance or a JSON round-trip copy.
 * TStatusStackAction also decides whether two actions count as similar for bulk selection.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using SYREVIA.Core.Shared.Models.V0;

namespace SYREVIA.Core.Shared.Models
{

    /// <summary>
    /// Root of the action configuration: a list of types, each with named statuses, and each status
    /// holding a list-item-click action plus standard and hidden actions. structure records which
    /// JSON layout the data follows, and Load upgrades anything older than LATEST_STRUCTURE.
    /// </summary>
    public class TStatusStack
    {
        /// <summary>
        /// Current structure number, which Load compares the parsed structure against. It is a
        /// mutable static, so changing it at run time changes which documents Load treats as old.
        /// </summary>
        public static int LATEST_STRUCTURE = 2;

        /// <summary>
        /// Name that TStatusStackStatus.Validate forces onto every status's ListItemClickAction.
        /// FindAction can then reach that action by this fixed name, and no standard or hidden
        /// action may reuse it.
        /// </summary>
        public static readonly string ListItemClickName = "LISTITEMCLICK";

        /// <summary>
        /// A new stack starts at the latest structure, so serializing it and passing it back
        /// through Load skips the upgrade path. types starts empty rather than null, which
        /// Status_For and the other lookups rely on.
        /// </summary>
        public TStatusStack()
        {
            structure = Convert.ToString(LATEST_STRUCTURE);
            version = "0";
            types = new List<TStatusStackType>();
        }

        public string version { get; set; }
        public string structure { get; set; }
        public System.Collections.Generic.List<TStatusStackType> types { get; set; }

        /// <summary>
        /// Validates each status of each type in order and stops at the first failure, because both
        /// loops test bRV. On failure errMsg is the status's own message prefixed with its type and
        /// status names, e.g. "Type [A], Status [B], Standard Action [X] [Y] is using an existing
        /// name". Validation also renames each list-item-click action, so it changes the stack it
        /// checks.
        /// </summary>
        public bool Validate(out string errMsg)
        {
            var bRV = true;
            errMsg = "";
            for (var i = 0; bRV && (i < types.Count); i++)
            {
                var oThisType = types[i];
                for (var q = 0; bRV && (q < oThisType.statuses.Count); q++)
                {
                    var oThisStatus = oThisType.statuses[q];
                    if (bRV)
                    {
                        bRV = oThisStatus.Validate(out errMsg);
                        if (!bRV)
                        {
                            errMsg = string.Format("Type [{0}], Status [{1}], {2}", oThisType.name, oThisStatus.name, errMsg);
                        }
                    }
                }
            }
            return bRV;
        }
        /// <summary>
        /// Resolves the type and status through Status_For, then delegates the name search to that
        /// status. Returns null when the type, the status or the action name is not found. deepCopy
        /// is passed through, so true returns a detached copy instead of the stored action.
        /// </summary>
        public TStatusStackAction FindAction(string jmType, string jmStatus, string name_, bool deepCopy = false)
        {
            TStatusStackAction oRV = null;
            var oStatus = Status_For(jmType, jmStatus);
            if (oStatus != null)
            {
                oRV = oStatus.FindAction(name_, deepCopy);
            }
            return oRV;
        }
        /// <summary>
        /// Carries per-action upgrades over from a version 0 stack deserialized from the same JSON.
        /// Types, statuses and actions are paired purely by index, so the old stack must have the
        /// same shape at every level; only the type counts are compared up front. Each paired
        /// action's UpgradeFrom runs, and then structure is set to 2.
        /// </summary>
        public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.TStatusStack oldStatusStack)
        {
            if (types == null)
            {
                throw new Exception("Could not deserialize as new");
            }
            if ((oldStatusStack == null) || (oldStatusStack.types == null))
            {
                throw new Exception("Could not deserialize old");
            }
            // Both stacks are read from the same token, so a differing type count means the two
            // models read it differently and pairing by index would not line up.
            if (oldStatusStack.types.Count != types.Count)
            {
                throw new Exception("Types count differs");
            }
            for (var i = 0; i < types.Count; i++)
            {
                for (var c = 0; c < types[i].statuses.Count; c++)
                {
                    // Each action list may be null after deserialization, so each one is checked
                    // before it is walked; the list-item-click action is optional in the same way.
                    if (types[i].statuses[c].StandardActions != null)
                    {
                        for (var q = 0; q < types[i].statuses[c].StandardActions.Count; q++)
                        {
                            types[i].statuses[c].StandardActions[q].UpgradeFrom(oldStatusStack.types[i].statuses[c].StandardActions[q]);
                        }
                    }
                    if (types[i].statuses[c].HiddenActions != null)
                    {
                        for (var v = 0; v < types[i].statuses[c].HiddenActions.Count; v++)
                        {
                            types[i].statuses[c].HiddenActions[v].UpgradeFrom(oldStatusStack.types[i].statuses[c].HiddenActions[v]);
                        }
                    }
                    if (types[i].statuses[c].ListItemClickAction != null)
                    {
                        types[i].statuses[c].ListItemClickAction.UpgradeFrom(oldStatusStack.types[i].statuses[c].ListItemClickAction);
                    }
                }
            }
            // Marks the stack as current, so saving it and loading it again does not repeat the
            // upgrade.
            structure = "2";
        }

        /// <summary>
        /// Reads the token once as a structure-only object to learn its structure number: a missing
        /// or empty value counts as 0, and a non-numeric one makes Convert.ToInt32 throw. At or
        /// above LATEST_STRUCTURE the token is deserialized directly. Below it the token is
        /// deserialized twice, as the current model and as the V0 model, and UpgradeFrom carries
        /// the fixes across. Example: structure "1" gives 1, which is below 2, so the V0 pass runs;
        /// structure "2" returns the direct deserialization.
        /// </summary>
        public static TStatusStack Load(JToken jtMessage)
        {
            // Only structure is read here; the full model is deserialized below once the structure
            // is known.
            var oStructure = jtMessage.ToObject<TStructureOnlyStatusStack>();
            var iStructure = 0;
            if (!string.IsNullOrEmpty(oStructure.structure))
            {
                iStructure = Convert.ToInt32(oStructure.structure);
            }
            if (iStructure < LATEST_STRUCTURE)
            {
                // A null result or a null types list means the token does not fit the current
                // model and the upgrade could not walk it, so loading fails here.
                var oRV = jtMessage.ToObject<TStatusStack>();
                if ((oRV == null) || (oRV.types == null))
                {
                    throw new Exception("Could not deserialize as new");
                }
                if (iStructure < 2)
                {
                    var oOld = jtMessage.ToObject<SYREVIA.Core.Shared.Models.V0.TStatusStack>();
                    oRV.UpgradeFrom(oOld);
                    iStructure = 2;
                }
                return oRV;
            }
            else
            {
                var oRV = jtMessage.ToObject<TStatusStack>();
                return oRV;
            }
        }
        /// <summary>
        /// Looks up the first type whose name equals jmType, then the first status within it whose
        /// name equals jmStatus, both by case-sensitive string equality. Returns null if either is
        /// missing; later entries with a duplicate name are never reached.
        /// </summary>
        public TStatusStackStatus Status_For(string jmType, string jmStatus)
        {
            TStatusStackStatus oRV = null;
            var oType = types.Where(t => t.name == jmType).FirstOrDefault();
            if (oType != null)
            {
                oRV = oType.statuses.Where(s => s.name == jmStatus).FirstOrDefault();
            }
            return oRV;
        }
        /// <summary>
        /// Builds a fresh list on each call, so callers may add or remove items without touching
        /// the stack. The list is empty, not null, when the type or status is missing. With
        /// deepCopy false the items are the stored actions and edits to them change the stack; with
        /// true each item is a JSON round-trip copy.
        /// </summary>
        public System.Collections.Generic.List<TStatusStackAction> StandardActions_For(string jmType, string jmStatus, bool deepCopy = false)
        {
            var oRV = new System.Collections.Generic.List<TStatusStackAction>();
            var oType = types.Where(t => t.name == jmType).FirstOrDefault();
            if (oType != null)
            {
                var oStatus = oType.statuses.Where(s => s.name == jmStatus).FirstOrDefault();
                if (oStatus != null)
                {
                    foreach (var oAction in oStatus.StandardActions)
                    {
                        if (deepCopy)
                        {
                            oRV.Add(TStatusStackAction.DeepCopy(oAction));
                        }
                        else
                        {
                            oRV.Add(oAction);
                        }
                    }
                }
            }
            return oRV;
        }
        /// <summary>
        /// Uses the same lookup as FindAction but fetches the status's list-item-click action
        /// directly, without checking its name. Returns null when the type, status or action is
        /// absent.
        /// </summary>
        public TStatusStackAction ListItemClickAction_For(string jmType, string jmStatus, bool deepCopy = false)
        {
            TStatusStackAction oRV = null;
            var oStatus = Status_For(jmType, jmStatus);
            if ((oStatus != null) && (oStatus.ListItemClickAction != null))
            {
                if (deepCopy)
                {
                    oRV = TStatusStackAction.DeepCopy(oStatus.ListItemClickAction);
                }
                else
                {
                    oRV = oStatus.ListItemClickAction;
                }
            }
            return oRV;
        }
    }

    /// <summary>
    /// One named type with its statuses. Lookups match on name; DisplayName is not used by any
    /// method in this file.
    /// </summary>
    public class TStatusStackType
    {
        public TStatusStackType()
        {
            statuses = new List<TStatusStackStatus>();
        }

        public string name { get; set; }
        public string DisplayName { get; set; }
        public List<TStatusStackStatus> statuses { get; set; }
    }

    /// <summary>
    /// One status within a type. Action names must be unique across the list-item-click action, the
    /// standard actions and the hidden actions together; Validate checks this and FindAction
    /// depends on it.
    /// </summary>
    public class TStatusStackStatus
    {
        public TStatusStackStatus()
        {
            StandardActions = new List<TStatusStackAction>();
            HiddenActions = new List<TStatusStackAction>();
        }

        public string name { get; set; }
        public string DisplayName { get; set; }
        public TStatusStackAction ListItemClickAction { get; set; }
        public List<TStatusStackAction> StandardActions { get; set; }
        public List<TStatusStackAction> HiddenActions { get; set; }

        /// <summary>
        /// Collects names in the order list-item-click, standard, hidden and fails at the first
        /// name already seen, so only the first duplicate is reported. Before checking, the
        /// list-item-click action is renamed to ListItemClickName, so any standard or hidden action
        /// with that name fails. Names are compared with List.Contains, so two actions whose names
        /// are both null also count as duplicates.
        /// </summary>
        public bool Validate(out string errMsg)
        {
            var bRV = true;
            errMsg = "";
            var oNames = new List<string>();
            if (ListItemClickAction != null)
            {
                ListItemClickAction.name = TStatusStack.ListItemClickName;
                oNames.Add(ListItemClickAction.name);
            }
            if (bRV)
            {
                foreach (var oAction in StandardActions)
                {
                    if (bRV)
                    {
                        if (oNames.Contains(oAction.name))
                        {
                            errMsg = string.Format("Standard Action [{0}] [{1}] is using an existing name", oAction.name, oAction.DisplayName);
                            bRV = false;
                        }
                        else
                        {
                            oNames.Add(oAction.name);
                        }
                    }
                }
            }
            if (bRV)
            {
                foreach (var oAction in HiddenActions)
                {
                    if (bRV)
                    {
                        if (oNames.Contains(oAction.name))
                        {
                            errMsg = string.Format("Hidden Action [{0}] [{1}] is using an existing name", oAction.name, oAction.DisplayName);
                            bRV = false;
                        }
                        else
                        {
                            oNames.Add(oAction.name);
                        }
                    }
                }
            }
            return bRV;
        }
        /// <summary>
        /// Searches the list-item-click action, then the standard actions, then the hidden actions,
        /// and returns the first whose name equals name_. If names were duplicated, the earlier
        /// group and the earlier position win, because the oRV checks stop later matches from
        /// replacing the first. Returns null when nothing matches; with deepCopy true the result is
        /// a detached copy.
        /// </summary>
        public TStatusStackAction FindAction(string name_, bool deepCopy = false)
        {
            TStatusStackAction oRV = null;
            if ((ListItemClickAction != null) && (ListItemClickAction.name == name_))
            {
                if (deepCopy)
                {
                    oRV = TStatusStackAction.DeepCopy(ListItemClickAction);
                }
                else
                {
                    oRV = ListItemClickAction;
                }
            }
            if (oRV == null)
            {
                foreach (var oAction in StandardActions)
                {
                    if ((oRV == null) && (oAction.name == name_))
                    {
                        if (deepCopy)
                        {
                            oRV = TStatusStackAction.DeepCopy(oAction);
                        }
                        else
                        {
                            oRV = oAction;
                        }
                    }
                }
            }
            if (oRV == null)
            {
                foreach (var oAction in HiddenActions)
                {
                    if ((oRV == null) && (oAction.name == name_))
                    {
                        if (deepCopy)
                        {
                            oRV = TStatusStackAction.DeepCopy(oAction);
                        }
                        else
                        {
                            oRV = oAction;
                        }
                    }
                }
            }
            return oRV;
        }
    }

    /// <summary>
    /// IsIn tests whether a value equals any of the given values, using Enumerable.Contains with
    /// default equality. ActionsListContainsSimilarAction uses it to test bulk select styles
    /// against sets of enum members.
    /// </summary>
    public static class MyExtensions
    {
        public static bool IsIn<T>(this T @this, params T[] possibles)
        {
            return possibles.Contains(@this);
        }
    }

    /// <summary>
    /// Wraps an optional enum value together with a display string. Outside this class, instances
    /// come only from the implicit conversion from T? or from GetList, because the constructor is
    /// private.
    /// </summary>
    public class NullableEnum<T> where T : struct, IComparable
    {
        public string Display { get; private set; }
        public T? Value { get; private set; }
        public static implicit operator T?(NullableEnum<T> o) { return o.Value; }
        /// <summary>
        /// Display is the value's ToString, or "NA" when the value is null; converting a null T?
        /// gives Display "NA" and Value null.
        /// </summary>
        public static implicit operator NullableEnum<T>(T? o) { return new NullableEnum<T> { Display = ((o.HasValue ? o.Value.ToString() : null) ?? "NA"), Value = o }; }
        private NullableEnum() { }   // outlaw creating an empty one
        /// <summary>
        /// Returns the "NA" entry first, then one entry per member of T in the order Enum.GetValues
        /// yields them, each created through the implicit conversion above. For an enum with three
        /// members the list has four entries.
        /// </summary>
        public static IEnumerable<NullableEnum<T>> GetList()
        {
            var oRV = new List<NullableEnum<T>> {
                new NullableEnum<T> { Display = "NA", Value = null }
            };
            var vals = Enum.GetValues(typeof(T));
            foreach (T it in vals)
            {
                oRV.Add(it);
            }
            return oRV;
        }
    }

    /// <summary>
    /// One configurable action. When JSON is deserialized into it, the constructor's defaults stay
    /// in place for any property the JSON omits, and DeepCopy relies on the public properties
    /// surviving a JSON round trip.
    /// </summary>
    public class TStatusStackAction
    {
        /// <summary>
        /// Defaults: no action type, no back flow while cancel goes back, single-item bulk
        /// selection, required, static screen source, memo notes, a default drop-down index of -1,
        /// and a list row path treated as an array.
        /// </summary>
        public TStatusStackAction()
        {
            ActionType = StatusStackActionType.None;
            BackFlowType = StatusStackBackFlowType.None;
            CancelFlowType = StatusStackBackFlowType.Back;
            BulkSelectStyle = StatusStackBulkSelectStyle.Single;
            IsLocal_NavPath_1 = false;
            IsLocal_NavPath_2 = false;
            notesDisplayStyle = NotesDisplayStyle.Memo;
            ListDefaultDropDownIndex = -1;
            ActionTypeList_RowPathIsArray = true;
            ActionTypeList_TypeStatusAreLocal = false;
            ActionTypeList_PropertiesAreLocal = false;
            ActionTypeList_UseScanner = false;
            Required = true;
            ScreenSourceType = DataSourceType.Static;

        }
        /// <summary>
        /// Copies by serializing to JSON and reading the result back, so the copy shares no
        /// objects, including the script arrays, with the source. Only what Json.NET serializes is
        /// carried over, which for this class is its public read-write properties. A null source
        /// gives null.
        /// </summary>
        public static TStatusStackAction DeepCopy(TStatusStackAction other)
        {
            TStatusStackAction oRV = null;
            if (other != null)
            {
                var serialized = Newtonsoft.Json.JsonConvert.SerializeObject(other);
                var jToken = JObject.Parse(serialized);
                oRV = jToken.ToObject<TStatusStackAction>();
            }
            return oRV;
        }

        public string name { get; set; }
        public string DisplayName { get; set; }

        public string Condition { get; set; }
        public string[] ScriptCondition { get; set; }
        public string[] ScriptValidation { get; set; }
        public string[] ScriptActionPicker { get; set; }
        public StatusStackBulkSelectStyle BulkSelectStyle { get; set; }
        public string[] ScriptBeforeCalculation { get; set; }
      
        public StatusStackActionType ActionType { get; set; }
        public StatusStackBackFlowType CancelFlowType { get; set; }
        public StatusStackBackFlowType BackFlowType { get; set; }
        public DataSourceType ScreenSourceType { get; set; }
        public string ScreenName { get; set; }
        public string ListNameForDropdown { get; set; }
        public string ListFakeTopValue { get; set; }
        public Int32 ListDefaultDropDownIndex { get; set; }
        public string ListDefaultText {get;set;}
        public string[] listCodes { get; set; }
        public string[] listTexts { get; set; }
        public string[] listFullTexts { get; set; }
        public NotesDisplayStyle notesDisplayStyle { get; set; }
        public bool Required { get; set; }
        public string RelativeNavPath_1 { get; set; }
        public bool IsLocal_NavPath_1 { get; set; }
        public string RelativeNavPath_2 { get; set; }
        public bool IsLocal_NavPath_2 { get; set; }
        public string ActionTypeList_HeadingCode {get;set;}
        public string[] ActionTypeList_JMTypes { get; set; }
        public string[] ActionTypeList_JMStatuses { get; set; }
        public string[] ActionTypeList_NotJMTypes { get; set; }
        public string[] ActionTypeList_NotJMStatuses { get; set; }
        public string ActionTypeList_RowPath { get; set; }
        public bool ActionTypeList_RowPathIsArray { get; set; }
        public bool ActionTypeList_RowPathIsLocalData { get; set; }
        public bool ActionTypeList_UseScanner {get;set;}
        public string ActionTypeList_BarcodeMask {get;set;}
        public string[] ActionTypeList_BarcodePaths {get;set;}
        public bool ActionTypeList_OverridePathAndIsLocal {get;set;}
        public string ActionTypeList_TypeStatusNavPath {get;set;}
        public string ActionTypeList_PropertiesNavPath {get;set;}
        public bool ActionTypeList_TypeStatusAreLocal { get; set; }
        public bool ActionTypeList_PropertiesAreLocal { get; set; }
        public bool ActionTypeList_MultiSelect { get; set; }
        public string ActionTypeList_StaticActionsJMType { get; set; }
        public string ActionTypeList_StaticActionsJMStatus { get; set; }
        public string ActionTypeHCLItems_VariableName { get; set; }
        public bool ActionTypeHCLItems_AreLocal { get; set; }
        public string ActionTypeHCLItems_FlagsVariableName { get; set; }
        public bool ActionTypeHCLItems_FlagsAreLocal { get; set; }

        public string[] ScriptCalculation { get; set; }

        /// <summary>
        /// Walks listOfActions_ and returns true at the first action similar to this one; the list
        /// is only read, even though it is passed by ref. Both actions must use a detailed bulk
        /// select style, so Single never matches. They must also agree on DisplayName, ActionType,
        /// Condition, back flow, cancel flow and all five script arrays as compared by NullOrEqual.
        /// The first and second type, status and group keys describe the two items and are checked
        /// only against each other. The stricter style of the pair decides which keys must match.
        /// </summary>
        public bool ActionsListContainsSimilarAction(string firstJMType, string firstJMStatus, string firstGroupKey, 
                                                     string secondJMType, string secondJMStatus, string secondGroupKey, 
                                                     ref List<TStatusStackAction> listOfActions_)
        {
            var bRV = false;
            for (var i = 0; (!bRV) && (i < listOfActions_.Count); i++)
            {
                if ((BulkSelectStyle != StatusStackBulkSelectStyle.Single) && 
                    (listOfActions_[i].BulkSelectStyle != StatusStackBulkSelectStyle.Single) && 
                    (BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus,
                                          StatusStackBulkSelectStyle.DetailedAnyStatus,
                                          StatusStackBulkSelectStyle.Detailed,
                                          StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus,
                                          StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus,
                                          StatusStackBulkSelectStyle.DetailedSameGroup)) &&
                    (listOfActions_[i].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus,
                                                            StatusStackBulkSelectStyle.DetailedAnyStatus,
                                                            StatusStackBulkSelectStyle.Detailed,
                                                            StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus,
                                                            StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus,
                                                            StatusStackBulkSelectStyle.DetailedSameGroup)) &&
                     (listOfActions_[i].DisplayName == DisplayName) && 
                     (listOfActions_[i].ActionType == ActionType) && 
                     (listOfActions_[i].Condition == Condition) &&
                     NullOrEqual(listOfActions_[i].ScriptCondition, ScriptCondition) && 
                     NullOrEqual(listOfActions_[i].ScriptBeforeCalculation, ScriptBeforeCalculation) && 
                     NullOrEqual(listOfActions_[i].ScriptValidation, ScriptValidation) && 
                     NullOrEqual(listOfActions_[i].ScriptCalculation, ScriptCalculation) && 
                     NullOrEqual(listOfActions_[i].ScriptActionPicker, ScriptActionPicker) && 
                     (listOfActions_[i].BackFlowType == BackFlowType) && 
                     (listOfActions_[i].CancelFlowType == CancelFlowType)
                    )

                 {
                    // If either action uses a same-group style, the group rules apply even when
                    // the other uses a plain detailed style. Example: this action is
                    // DetailedSameGroupAnyStatus and the listed one is Detailed. Neither is
                    // DetailedSameGroup, so the next test picks DetailedSameGroupAnyStatus, and
                    // the group keys and types must match while the statuses may differ.
                    if ( (BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus, 
                                              StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus,
                                              StatusStackBulkSelectStyle.DetailedSameGroup)) || 
                         (listOfActions_[i].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus,
                                                                    StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus,
                                                                    StatusStackBulkSelectStyle.DetailedSameGroup))
                        )
                    {
                        // The tests run strictest first, so when both styles are same-group styles
                        // the one demanding more equal keys wins. DetailedSameGroup needs the
                        // group key, type and status all equal.
                        if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroup) || 
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroup)
                           )
                        {
                            if ((firstGroupKey == secondGroupKey) && (firstJMType == secondJMType) && (firstJMStatus == secondJMStatus))
                            {
                                bRV = true;
                            }
                        }
                        else if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus) || 
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus)
                           )
                        {
                            // Group key and type must match; the statuses may differ.
                            if ((firstGroupKey == secondGroupKey) && (firstJMType == secondJMType))
                            {
                                bRV = true;
                            }
                        }
                        else if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus) || 
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus)
                        )
                        {
                            // Only the group keys must match; type and status may differ.
                            if (firstGroupKey == secondGroupKey)
                            {
                                bRV = true;
                            }
                        }
                    }
                    else if ( (BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus,
                                                    StatusStackBulkSelectStyle.DetailedAnyStatus,
                                                    StatusStackBulkSelectStyle.Detailed)) || 
                              (listOfActions_[i].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus,
                                                                      StatusStackBulkSelectStyle.DetailedAnyStatus,
                                                                      StatusStackBulkSelectStyle.Detailed))
                        )
                    {
                        // Without a group style the same strictest-first order applies, and
                        // Detailed needs an equal type and status.
                        if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.Detailed) ||
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.Detailed)
                            )
                        {
                            if ((firstJMType == secondJMType) && (firstJMStatus == secondJMStatus))
                            {
                                bRV = true;
                            }
                        }
                        else if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyStatus) ||
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyStatus)
                            )
                        {
                            // The types must match; the statuses may differ.
                            if (firstJMType == secondJMType)
                            {
                                bRV = true;
                            }
                        }
                        else if (
                            (BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus) ||
                            (listOfActions_[i].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus)
                            )
                        {
                            // DetailedAnyTypeOrStatus matches whatever the keys are, once the
                            // shared property checks above have passed.
                            bRV = true;
                        }
                    }
                }
            }
            return bRV;
        }
        /// <summary>
        /// Compares two script arrays. Both null counts as equal, and two present arrays are
        /// compared element by element with ordinal string equality. When exactly one is null, the
        /// other counts as equal only if it has more than three elements and is empty once joined,
        /// stripped of carriage returns, line feeds and tabs, and trimmed. Example: null against
        /// {"", " ", tab, newline} is equal; null against {""} is not, because one element is not
        /// more than three.
        /// </summary>
        public static bool NullOrEqual(string[] i1, string[] i2)
        {
            if ((i1 == null) && (i2 == null))
            {
                return true;
            }
            else if ((i1 != null) && (i2 != null))
            {
                return i1.SequenceEqual(i2);
            }
            else if ((i1 == null) && (i2.Length > 3))
            {
                //potentially null but empty
                var sJoined = string.Join("", i2);
                sJoined = sJoined.Replace("\r", "");
                sJoined = sJoined.Replace("\n", "");
                sJoined = sJoined.Replace("\t", "");
                sJoined = sJoined.Trim();
                return string.IsNullOrEmpty(sJoined);
            }
            else if ((i2 == null) && (i1.Length > 3))
            {
                //potentially null but empty
                var sJoined = string.Join("", i1);
                sJoined = sJoined.Replace("\r", "");
                sJoined = sJoined.Replace("\n", "");
                sJoined = sJoined.Replace("\t", "");
                sJoined = sJoined.Trim();
                return string.IsNullOrEmpty(sJoined);
            }
            return false;
        }

        /// <summary>
        /// Maps a screen source of Ignore to Static and leaves any other value unchanged.
        /// TStatusStack.UpgradeFrom calls it for each action paired by index.
        /// </summary>
        public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.TStatusStackAction oldAction)
        {
            var oThisAction = ScreenSourceType;
            if (oThisAction == DataSourceType.Ignore)
            {
                ScreenSourceType = DataSourceType.Static;
            }
        }
        /// <summary>
        /// Applies the same Ignore-to-Static mapping, but only when oldVersion is 0.
        /// TWorkflowSettings.UpgradeFrom calls it with 0 for main screen row actions.
        /// </summary>
        public void UpgradeFrom(int oldVersion)
        {
            if (oldVersion == 0)
            {
                var oThisAction = ScreenSourceType;
                if (oThisAction == DataSourceType.Ignore)
                {
                    ScreenSourceType = DataSourceType.Static;
                }
            }
        }
    }

    /// <summary>
    /// Deserialized on its own so that Load can read the structure number before choosing how to
    /// load the full settings.
    /// </summary>
    public class TStructureOnlyWorkflowSettings
    {
        public string structure { get; set; }
    }
    /// <summary>
    /// Top-level workflow settings. Like TStatusStack, a new instance is stamped with
    /// LATEST_STRUCTURE, and Load upgrades older JSON in place.
    /// </summary>
    public class TWorkflowSettings
    {
        public static int LATEST_STRUCTURE = 2;

        public TWorkflowSettings()
        {
            structure = Convert.ToString(LATEST_STRUCTURE);
            version = "0";
            ActionMenuButtonStyle = WorkflowActionMenuButtonStyle.MultiRow;
            LoginSetings = new TLoginSettings();
            HousekeepingDays = 0;
        }

        public string version { get; set; }
        public string structure { get; set; }
        public WorkflowActionMenuButtonStyle ActionMenuButtonStyle { get; set; }
        public TLoginSettings LoginSetings { get; set; }
        public int HousekeepingDays { get; set; }
        public bool ShowServiceMenuItems { get; set; }
        public bool ShowExitButton { get; set; }
        public string ExitLabel { get; set; }

        /// <summary>
        /// For any oldVersion below 2, walks each profile's main screen rows and upgrades the row's
        /// single Action and each of its standard actions with version 0, whatever the actual old
        /// number; a null Action or null list is skipped. Profiles, their main screen settings and
        /// their row lists must not be null. Afterwards structure becomes LATEST_STRUCTURE as text,
        /// e.g. "2". For 2 or above nothing changes.
        /// </summary>
        public void UpgradeFrom(Int32 oldVersion)
        {
            if (oldVersion < 2)
            {
                for (var i = 0; i < LoginSetings.ProfileSettings.Count; i++)
                {
                    for (var c = 0; c < LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows.Count; c++)
                    {
                        if (LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows[c].Action != null)
                        {
                            LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows[c].Action.UpgradeFrom(0);
                        }
                        if (LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows[c].StandardActions != null)
                        {
                            for (var q = 0; q < LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows[c].StandardActions.Count; q++)
                            {
                                LoginSetings.ProfileSettings[i].ProfileMainScreenSettings.MainScreenRows[c].StandardActions[q].UpgradeFrom(0);
                            }
                        }
                    }
                }
                oldVersion = LATEST_STRUCTURE;
                structure = Convert.ToString(oldVersion);
            }
        }

        /// <summary>
        /// Follows the same flow as TStatusStack.Load but without a second model. An empty or
        /// missing structure counts as 0, and a non-numeric one throws. Below LATEST_STRUCTURE the
        /// settings are deserialized, must have LoginSetings, and are upgraded in place when the
        /// structure is below 2. Example: structure "0" runs UpgradeFrom(0), which leaves structure
        /// "2" on the returned object.
        /// </summary>
        public static TWorkflowSettings Load(JToken jtMessage)
        {
            var oStructure = jtMessage.ToObject<TStructureOnlyWorkflowSettings>();
            Int32 iStructure = 0;
            if (!string.IsNullOrEmpty(oStructure.structure))
            {
                iStructure = Convert.ToInt32(oStructure.structure);
            }
            if (iStructure < LATEST_STRUCTURE)
            {
                var oRV = jtMessage.ToObject<TWorkflowSettings>();
                // The upgrade walks LoginSetings.ProfileSettings, so settings without login
                // settings are rejected before it runs.
                if ((oRV == null) || (oRV.LoginSetings == null))
                {
                    throw new Exception("Could not deserialize as new");
                }
                if (iStructure < 2)
                {
                    oRV.UpgradeFrom(iStructure);
                    iStructure = Convert.ToInt32(oRV.structure);
                }
                return oRV;
            }
            else
            {
                return jtMessage.ToObject<TWorkflowSettings>();
            }
        }
    }

    /// <summary>
    /// Login settings: three ID field settings plus named profiles. The constructor creates every
    /// member, so a freshly constructed instance can be walked without null checks.
    /// </summary>
    public class TLoginSettings
    {
        public TLoginSettings()
        {
            ID1Settings = new TLoginIDSettings();
            ID2Settings = new TLoginIDSettings();
            ID3Settings = new TLoginIDSettings();
            ProfileSettings = new List<TProfileSettings>();
        }

        public TLoginIDSettings ID1Settings { get; set; }
        public TLoginIDSettings ID2Settings { get; set; }
        public TLoginIDSettings ID3Settings { get; set; }
        public System.Collections.Generic.List<TProfileSettings> ProfileSettings { get; set; }

        /// <summary>
        /// Linear search for the first profile whose Profile equals name, compared
        /// case-sensitively. The index advances only on a miss, so the loop ends at the match.
        /// Returns null when no profile matches or the list is empty.
        /// </summary>
        public TProfileSettings ProfileFor(string name)
        {
            TProfileSettings oRV = null;
            var i = 0;
            while((oRV == null) && (i < ProfileSettings.Count))
            {
                if(ProfileSettings[i].Profile == name)
                {
                    oRV = ProfileSettings[i];
                }
                else
                {
                    i++;
                }
            }
            return oRV;
        }
    }

    /// <summary>
    /// Settings for one login ID field. By default it is disabled, uses MemoryStyle Remembers,
    /// takes entry through an edit box rather than a scanner or drop-down, and has an unset text
    /// entry type.
    /// </summary>
    public class TLoginIDSettings
    {
        public TLoginIDSettings()
        {
            Enabled = false;
            MemoryStyle = LoginMemoryStyle.Remembers;
            UsesScanner = false;
            UsesDropdown = false;
            UsesEdit = true;
            TextEntryType = SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType.UNSET;
        }
        public bool Enabled { get; set; }
        public LoginMemoryStyle MemoryStyle { get; set; }
        public bool UsesScanner { get; set; }
        public bool UsesDropdown { get; set; }
        public bool UsesEdit { get; set; }

        public string TitleUnset { get; set; }
        public string LabelUnsetCode { get; set; }
        public string TitleSet { get; set; }
        public string LabelSetCode { get; set; }
        public string BarcodeMask { get; set; }
        public string ListNameForDropdown { get; set; }
        public string FakeTopValue { get; set; }
        public SYREVIA.Core.Shared.Models.DynamicScreens.ScreenEditTextEntryType TextEntryType { get; set; }
    }
    /// <summary>
    /// Settings for one login profile, found by its Profile through TLoginSettings.ProfileFor.
    /// Defaults: named DEFAULT, only the first ID required, all three IDs flagged as IDs, offline
    /// login and logout allowed, no login or logout questionnaire, and no home button.
    /// </summary>
    public class TProfileSettings
    {
        public TProfileSettings()
        {
            ID1Required = true;
            ID2Required = false;
            ID3Required = false;
            AllowOfflineLogin = true;
            AllowOfflineLogout = true;
            Profile = "DEFAULT";
            ProfileMainScreenSettings = new TProfileMainScreenSettings();
            LoginQuestionnaireType = QuestionnaireType.NotRequired;
            LogoutQuestionnaireType = QuestionnaireType.NotRequired;
            DeleteThingsOnCredentialChange = false;
            ID1IsID = true;
            ID2IsID = true;
            ID3IsID = true;
            HomeButton = false;
        }
        public string Profile { get; set; }
        public string ButtonText { get; set; }
        public bool ID1Required { get; set; }
        public bool ID2Required { get; set; }
        public bool ID3Required { get; set; }
        public string ID1RequiredErrorText { get; set; }
        public string ID2RequiredErrorText { get; set; }
        public string ID3RequiredErrorText { get; set; }
        public bool AllowOfflineLogin { get; set; }
        public bool AllowOfflineLogout { get; set; }
        public bool DeleteThingsOnCredentialChange { get; set; }//NOT LOGOUT!!!
        public bool ID1IsID { get; set; }
        public bool ID2IsID { get; set; }
        public bool ID3IsID { get; set; }
        public QuestionnaireType LoginQuestionnaireType { get; set; }
        public string LoginQuestionnaireScreen { get; set; }
        public QuestionnaireType LogoutQuestionnaireType { get; set; }
        public string LogoutQuestionnaireScreen { get; set; }
        public bool UseBreakAlerts { get; set; }
        public string[] CustomBreakPeriodTexts { get; set; }
        public Int32[] CustomBreakMinutes { get; set; }
        public bool PreventEarlyBreakExit { get; set; }
        public bool RequireGPS { get; set; }
        public string LocationNotAlwaysWarningText { get; set; }
        public TProfileMainScreenSettings ProfileMainScreenSettings { get; set; }
        public bool HomeButton { get; set; }
    }

    /// <summary>
    /// Main screen layout for a profile; its MainScreenRows are what TWorkflowSettings.UpgradeFrom
    /// walks.
    /// </summary>
    public class TProfileMainScreenSettings
    {
        public TProfileMainScreenSettings()
        {
            MainScreenRows = new List<TMainScreenRow>();
        }

        public string Title { get; set; }
        public List<TMainScreenRow> MainScreenRows { get; set; }
        public string CredentialsLine1Code { get; set; }
        public string CredentialsLine2Code { get; set; }
    }

    /// <summary>
    /// One main screen row. Its Action and StandardActions hold TStatusStackAction objects that the
    /// workflow upgrade converts. A new row defaults to text style, no click action, no list
    /// layout, single selection without a scanner, and an empty StandardActions list.
    /// </summary>
    public class TMainScreenRow
    {
        public TMainScreenRow()
        {
            Style = MainScreenRowStyle.Text;
            ClickAction = MainScreenRowClickAction.None;
            ListLayoutType = ListViewLayoutType.None;
            ListMultiSelect = false;
            ListUseScanner = false;
            VisibleIfFailsCondition = false;
            StandardActions = new List<TStatusStackAction>();
        }

        public MainScreenRowStyle Style { get; set; }
        public string[] JMTypes { get; set; }
        public string[] JMStatuses { get; set; }
        public string[] NotJMTypes { get; set; }
        public string[] NotJMStatuses { get; set; }
        public bool Flashes { get; set; }
        public int? IconIndex { get; set; }
        public string Text { get; set; }
        public MainScreenRowClickAction ClickAction { get; set; }
        public ListViewLayoutType ListLayoutType { get; set; }
        public bool ListMultiSelect { get; set; }
        public bool ListUseScanner { get; set; }
        public string ListBarcodeMask { get; set; }
        public string[] ListBarcodePaths { get; set; }
        public List<TStatusStackAction> StandardActions { get; set; }
        public TStatusStackAction Action { get; set; }
        public bool VisibleIfFailsCondition { get; set; }
    }
}
