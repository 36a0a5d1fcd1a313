using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using SYREVIA.ScriptLibrary;

namespace CalvoVia.Shared
{
    public static class StatusStackHelper
    {
        #region Common Methods

        private static string logTag = "SYREVIA";

        #endregion Common Methods

        #region Condition, Validation, Simple Lookup and Set Methods

        /// <summary>
        /// Tests a single 'validation' condition as listed in the StatusStack.json file
        /// </summary>
        /// <param name="thing">The thing against which the test will be made</param>
        /// <param name="pathItem">A pathItem</param>
        /// <param name="scriptCondition">String array of JM Script script to provide the logical expression to test</param>
        /// <param name="condition">A string whose content specifies the method of testing the thing. E.G:- "$._key = 'value'" or "store" or "USER_DISPLAYNAME^= 'name'" </param>
        /// <returns></returns>
        public static bool MeetsCondition(
            Thing thing,
            JMPathItem pathItem,
            string[] scriptCondition, 
            string condition, 
            Dictionary<String, String> ExtraScriptVariables)
        {
            try
            {
                // The extra variables are written with upper-case keys, matching the upper-cased
                // names used by the GVC lookups. They stay in the shared cache after this call.
                if (ExtraScriptVariables != null)
                {
                    foreach (var v in ExtraScriptVariables)
                    {
                        SingletonSharedData.Instance.globalVariableCache[v.Key.ToUpper()] = v.Value;
                    }
                }

                // A script condition takes priority over the condition string. It runs as item 1
                // of 1, and its RESULT decides the outcome.
                if ((scriptCondition != null) && (scriptCondition.Count() > 0))
                {
                    List<String> sl = scriptCondition.ToList();
                    return ApplyScript(ref thing, sl, pathItem, 1, 1, false, "MeetsCondition()");
                }
                else
                {
                    return MeetsCondition(thing, pathItem.rowPath, pathItem.propertiesPath, condition);
                }
            }
            catch (Exception ex)
            {
                string debugString = "scriptCondition: " + (scriptCondition?.ToString() ?? "null") 
                    + ((scriptCondition?.Length ?? 0) > 0 ? Convert.ToString(scriptCondition.Length) : "null");
                debugString += " condition: " + (string.IsNullOrEmpty(condition) ? "\"\"" : condition);
                // Any failure is rethrown as a plain Exception carrying the original text and the
                // inputs, so callers cannot catch it by its original type.
                throw new Exception(ex.ToString() + "\r\nEXTRA DEBUG = " + debugString);
            }
        }

        private static bool MeetsCondition(Thing thing, string fieldRelativePath, string localDataRelativePath, string condition)
        {
            bool ret = true;
            // An empty condition always passes.
            if (!string.IsNullOrEmpty(condition))
            {
                try
                {
                    DataSourceType dsType = DataSourceType.Unknown;
                    // The condition string is rewritten to its lookup value, and its data source
                    // type is given back, before the lookup is made.
                    TScreenControl.DeMystifyOldValue(ref condition, out dsType);

                    ret = TCoreRoutines.AsBool(SimpleLookupValue(thing, fieldRelativePath, localDataRelativePath, dsType, condition));
                }
                catch (Exception ex)
                {
                    string debugString = "Thing: " + (thing == null ? "null" : "JMType: " + thing.JMType + " Status: " + thing.JMStatus + " Entity: " + thing.EntityId);
                    debugString += " fieldRelativePath: " + (string.IsNullOrEmpty(fieldRelativePath) ? "\"\"" : fieldRelativePath);
                    debugString += " localDataRelativePath: " + (string.IsNullOrEmpty(localDataRelativePath) ? "\"\"" : localDataRelativePath);
                    debugString += " condition: " + (string.IsNullOrEmpty(condition) ? "\"\"" : condition);
                    throw new Exception(ex.ToString() + "\r\nEXTRA DEBUG = " + debugString);
                }
            }
            return ret;
        }

        /// <summary>
        /// Tests a single 'validation' scriptValidation as listed in the StatusStack.json file for an action
        /// </summary>
        /// <param name="thing">The thing against which the test will be made</param>
        /// <param name="pathItem"></param>
        /// <param name="scriptValidation">List of string containing JM Script to test the thing</param>
        /// <param name="thingIndex">The index of the thing being validated. 1 being the first (One-based not Zero-based)</param>
        /// <param name="thingCount">The total number of things that are being validated</param>
        /// <returns></returns>
        public static bool MeetsValidation(Thing thing, JMPathItem pathItem, string[] scriptValidation, int thingIndex, int thingCount, bool multi, string methodName)
        {
            if ((scriptValidation != null) && (scriptValidation.Count() > 0))
            {
                // The validation variables are cleared so an alert after a failure never shows
                // text left over from an earlier validation.
                SingletonSharedData.Instance.globalVariableCache["VALIDATION_TITLE"] = "";
                SingletonSharedData.Instance.globalVariableCache["VALIDATION_MESSAGE"] = "";
                SingletonSharedData.Instance.globalVariableCache["VALIDATION_STYLE"] = "";

                List<String> sl = scriptValidation.ToList();
                return ApplyScript(ref thing, sl, pathItem, thingIndex, thingCount, multi, (!string.IsNullOrEmpty(methodName) ? methodName : "MeetsValidation()"));
            }
            else
            {
                // With no validation script the thing passes.
                return true;
            }
        }

        public static bool GetActionPickerResults(Thing thing, JMPathItem pathItem, string[] scriptActionPicker, int thingIndex, int thingCount, bool multi, string methodName)
        {
            if ((scriptActionPicker != null) && (scriptActionPicker.Count() > 0))
            {
                // The defaults leave the picker hidden and unnamed unless the script sets them.
                SingletonSharedData.Instance.globalVariableCache["ACTIONPICKER_NAME"] = "";
                SingletonSharedData.Instance.globalVariableCache["ACTIONPICKER_HIDDEN"] = "true";

                List<String> sl = scriptActionPicker.ToList();
                return ApplyScript(ref thing, sl, pathItem, thingIndex, thingCount, multi, (!string.IsNullOrEmpty(methodName) ? methodName : "GetActionPickerResults()"));
            }
            else
            {
                return true;
            }
        }

        #region Lookup

        public static void SimpleLookupPathPair(Thing thing, JMPathItem pathItem_, PathAndIsLocalDataSourceType sourceType_, String inValue,
            out bool IsLocal_, out String AbsolutePath_)
        {
            // Each source type yields an absolute path and whether that path is in LocalData.
            // Unknown types give an empty path marked local.
            if (sourceType_ == PathAndIsLocalDataSourceType.RowPath)
            {
                AbsolutePath_ = TCoreRoutines.AbsolutePathFrom(pathItem_.rowPath, inValue);
                IsLocal_ = false;
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.PropertiesPath)
            {
                AbsolutePath_ = TCoreRoutines.AbsolutePathFrom(pathItem_.propertiesPath, inValue);
                IsLocal_ = pathItem_.propertiesAreLocal;
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.TypeStatusPath)
            {
                AbsolutePath_ = TCoreRoutines.AbsolutePathFrom(pathItem_.typeStatusPath, inValue);
                IsLocal_ = pathItem_.typeStatusAreLocal;
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.AbsoluteRowPath)
            {
                AbsolutePath_ = inValue;
                IsLocal_ = false;
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.AbsoluteLocalPath)
            {
                AbsolutePath_ = inValue;
                IsLocal_ = true;
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.GlobalVariable)
            {
                string variableName = inValue;

                // The named variable holds the path, and the same name with ISLOCAL appended holds
                // its locality, which defaults to true when absent.
                AbsolutePath_ = SingletonSharedData.Instance.GVCGet($"{variableName}", "");
                string isLocalString = SingletonSharedData.Instance.GVCGet($"{variableName}ISLOCAL", TCoreRoutines.AsString(true));
                IsLocal_ = TCoreRoutines.AsBool(isLocalString);
            }
            else if (sourceType_ == PathAndIsLocalDataSourceType.GlobalVariablePointer)
            {
                // One more level of indirection. For example, if variable A holds "B", the path
                // comes from B and the locality from BISLOCAL. An empty A gives an empty, local
                // path.
                string svariableName = SingletonSharedData.Instance.GVCGet(inValue, "");

                if (!string.IsNullOrEmpty(svariableName))
                {
                    AbsolutePath_ = SingletonSharedData.Instance.GVCGet($"{svariableName}", "");
                    string isLocalString = SingletonSharedData.Instance.GVCGet($"{svariableName}ISLOCAL", TCoreRoutines.AsString(true));
                    IsLocal_ = TCoreRoutines.AsBool(isLocalString);
                }
                else
                {
                    AbsolutePath_ = "";
                    IsLocal_ = true;
                }
            }
            else
            {
                AbsolutePath_ = "";
                IsLocal_ = true;
            }
        }
        /// <summary>
        /// Returns the value referenced by a lookup operation as referenced in the 'edit' configuration form the StatusStack.json file
        /// </summary>
        /// <param name="thing">The thing against which the lookup will be made</param>
        /// <param name="fieldRelativePath">The relative path to the .Data property to extract</param>
        /// <param name="localDataRelativePath">The relative path to the .LocalData property to extract</param>
        /// <param name="sourceType">An indicator of the type of data to extract, data is used in its entirety as the lookup value unless specified otherwise</param>
        /// <param name="inValue">Extra information referenced by the sourceType</param>
        /// <returns></returns>
        public static string SimpleLookupValue(Thing thing, string fieldRelativePath, string localDataRelativePath, DataSourceType sourceType_, String inValue)
        {
            // Wraps the two relative paths in a JMPathItem so both overloads share the same lookup
            // rules.
            JMPathItem pathItem_ = new JMPathItem(fieldRelativePath, fieldRelativePath, localDataRelativePath, false, true);
            return SimpleLookupValue(thing, pathItem_, sourceType_, inValue);
        }

        public static string SimpleLookupValue(Thing thing, JMPathItem pathItem_, DataSourceType sourceType_, String inValue)
        {
            // Returns "" for a null value in the JustString and fallback cases.
            if (sourceType_ == DataSourceType.JustString)
            {
                return inValue ?? "";
            }
            if (sourceType_ == DataSourceType.Data)
            {
                JToken jt = thing._Data;
                // A value starting with a backslash is read from the root of the data instead of
                // below rowPath. inValue must be non-null for this and the other path-based types.
                if (!inValue.StartsWith("\\"))
                {
                    jt = TCoreRoutines.FindNode(jt, pathItem_.rowPath);
                }
                // A path that finds no node gives "", not an error.
                if (jt != null)
                {
                    return TCoreRoutines.GetStringValueOrDefault(jt, inValue, "");
                }
                else
                {
                    return "";
                }
            }
            else if (sourceType_ == DataSourceType.DataPair)
            {
                JToken jt = null;
                // propertiesAreLocal chooses between LocalData and Data as the root.
                if (pathItem_.propertiesAreLocal)
                {
                    jt = thing._LocalData;
                }
                else
                {
                    jt = thing._Data;
                }
                if (!inValue.StartsWith("\\"))
                {
                    jt = TCoreRoutines.FindNode(jt, pathItem_.propertiesPath);
                }
                if (jt != null)
                {
                    return TCoreRoutines.GetStringValueOrDefault(jt, inValue, "");
                }
                else
                {
                    return "";
                }
            }
            else if (sourceType_ == DataSourceType.DataPairTypestatus)
            {
                JToken jt = null;
                // typeStatusAreLocal chooses between LocalData and Data as the root.
                if (pathItem_.typeStatusAreLocal)
                {
                    jt = thing._LocalData;
                }
                else
                {
                    jt = thing._Data;
                }
                if (!inValue.StartsWith("\\"))
                {
                    jt = TCoreRoutines.FindNode(jt, pathItem_.typeStatusPath);
                }
                if (jt != null)
                {
                    return TCoreRoutines.GetStringValueOrDefault(jt, inValue, "");
                }
                else
                {
                    return "";
                }
            }
            else if (sourceType_ == DataSourceType.GVC)
            {
                string sRet = "";
                // These names, matched in any case, return diagnostic dumps instead of a variable.
                // With a null thing the dump is "".
                if (inValue.ToLower() == "debugthing")
                {
                    if (thing != null)
                    {
                        sRet = JsonConvert.SerializeObject(thing._Data, Formatting.Indented) + "\r\n\r\n";
                    }
                }
                else if ((inValue.ToLower() == "debuglocal") || (inValue.ToLower() == "debugthinglocal"))
                {
                    if (thing != null)
                    {
                        sRet = JsonConvert.SerializeObject(thing._LocalData, Formatting.Indented) + "\r\n\r\n";
                    }
                }
                else if (inValue.ToLower() == "debugvars")
                {
                    if (SingletonSharedData.Instance.globalVariableCache != null)
                    {
                        foreach (var v in SingletonSharedData.Instance.globalVariableCache)
                        {
                            // Empty values show as "(null)", and values over 200 characters are
                            // replaced by a marker to keep the dump short.
                            sRet += (v.Key + " = " + (string.IsNullOrEmpty(v.Value) ? "(null)" : ((v.Value.Length <= 200) ? v.Value : " ** > 200 **")) + "\r\n");
                        }
                    }
                }
                else
                {
                    String s = "";
                    // Variable names are looked up upper-cased, and a missing variable gives "".
                    if (!SingletonSharedData.Instance.globalVariableCache.TryGetValue(inValue.ToUpper(), out s))
                    {
                        s = "";
                    }
                    sRet = s;
                }
                return sRet;
            }
            else if (sourceType_ == DataSourceType.Persisted)
            {
                return SingletonSharedData.Instance.Locked_GetPersistedVariable(inValue);
            }
            else if (sourceType_ == DataSourceType.AbsolutePath)
            {
                // The absolute path types ignore pathItem_ and read from the root of the data.
                return TCoreRoutines.GetStringValueOrDefault(thing._Data, inValue, "");
            }
            else if (sourceType_ == DataSourceType.AbsolutePathForLocalData)
            {
                return TCoreRoutines.GetStringValueOrDefault(thing._LocalData, inValue, "");
            }
            else
            {
                return inValue ?? "";
            }
        }

        /// <summary>
        /// Tests whether a scanned barcode matches row rowIndex_ of a list: the value at searchPath_ (relative to the row's path in the
        /// row's thing) equals the barcode, or, when that value is an array, one of its entries does (their indexes are added to barcodePairIndexes_).
        /// Headers never match. On a match item_ is the row and the barcode is consumed.
        /// </summary>
        /// <param name="pathsName_">The name of the setting the search path comes from, for the log</param>
        /// <param name="pathIndex_">The index of the search path in that setting, for the log</param>
        public static bool DoesLineMatchListSearchPath(string searchPath_, string barcode_, string pathsName_, int pathIndex_,
            ref bool consumed_, ref List<int> barcodePairIndexes_, out CalvoVia.ViewModels.ListItem_ThingType1 item_,
            IList<CalvoVia.ViewModels.ListItem_ThingType1> items_, int rowIndex_, bool ignoreCase_)
        {
            item_ = null;
            // An out-of-range index, an empty search path or an empty barcode never matches, and
            // leaves consumed_ unchanged.
            if (items_ == null || rowIndex_ < 0 || rowIndex_ >= items_.Count || string.IsNullOrEmpty(searchPath_) || string.IsNullOrEmpty(barcode_))
            {
                return false;
            }

            CalvoVia.ViewModels.ListItem_ThingType1 row = items_[rowIndex_];
            if (row == null || row.IsHeader)
            {
                return false;
            }

            // The row is matched against the thing as stored, read by its EntityId, not against
            // any copy the list row holds.
            DBThing dbThing = DAL.GetDBThingFromDB(row.EntityId);
            if (dbThing == null)
            {
                return false;
            }

            // A null RowPath searches from the root of the thing.
            JToken value = TCoreRoutines.FindNode(TCoreRoutines.FindNode(new Thing(dbThing).Data, row.RowPath ?? ""), searchPath_);
            StringComparison comparison = ignoreCase_ ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool matched = false;
            // The index list is created even when nothing matches, so the caller always gets a
            // non-null list back.
            if (barcodePairIndexes_ == null)
            {
                barcodePairIndexes_ = new List<int>();
            }

            if (value is JArray)
            {
                JArray values = (JArray)value;
                // Every array entry equal to the barcode counts, and all their indexes are
                // recorded without duplicates. Only scalar entries are compared.
                for (int idx = 0; idx < values.Count; idx++)
                {
                    if (values[idx] is JValue && string.Equals((string)values[idx], barcode_, comparison))
                    {
                        matched = true;
                        if (!barcodePairIndexes_.Contains(idx))
                        {
                            barcodePairIndexes_.Add(idx);
                        }
                    }
                }
            }
            else if (value is JValue)
            {
                // A value that is neither an array nor a scalar, including a missing node, never
                // matches.
                matched = string.Equals((string)value, barcode_, comparison);
            }

            if (matched)
            {
                item_ = row;
                // consumed_ is only ever set to true here, never cleared, so the caller must
                // initialise it.
                consumed_ = true;
                Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LogI(logTag, "StatusStackHelper:DoesLineMatchListSearchPath(): [" + barcode_ + "] matches row " + rowIndex_
                    + " by " + pathsName_ + "[" + pathIndex_ + "] (" + searchPath_ + ")");
            }
            return matched;
        }

        #endregion Lookup

        #region SetSimpleValue

        /// <summary>
        /// Sets the value referenced by a simple set operation as referenced in the 'edit' configuration for the StatusStack.json file
        /// </summary>
        /// <param name="thing">The thing against which the operation will be made</param>
        /// <param name="fieldRelativePath">The relative path from the thing to the .Data property to change</param>
        /// <param name="localDataRelativePath">The relative path from the thing to the .LocalData property to change</param>
        /// <param name="sourceType">An indicator of the type of data opration, an operation on the data value used as the pathString unless specified otherwise</param>
        /// <param name="pathString">Extra information referenced by the sourceType</param>
        public static void SetSimpleValue(Thing thing, string fieldRelativePath, string localDataRelativePath, DataSourceType sourceType_, String pathString, String inValue)
        {
            // An empty path string makes the set a no-op.
            if (!string.IsNullOrEmpty(pathString))
            {
                JMPathItem pathItem_ = new JMPathItem(fieldRelativePath, fieldRelativePath, localDataRelativePath, false, true);
                SetSimpleValue(thing, pathItem_, sourceType_, pathString, inValue);
            }
        }

        public static void SetSimpleValue(Thing thing, JMPathItem pathItem_, DataSourceType sourceType_, String pathString, String inValue)
        {
            if (!string.IsNullOrEmpty(pathString))
            {
                if (sourceType_ == DataSourceType.GVC)
                {
                    SingletonSharedData.Instance.GVCSet(pathString, inValue);
                }
                else if (sourceType_ == DataSourceType.Data)
                {
                    string path = pathString;
                    string propertyName = "";
                    // The relative path string is split into a parent path, combined with rowPath,
                    // and a property name.
                    TCoreRoutines.PathAndPropertyFromPaths(pathItem_.rowPath, pathString, ref path, ref propertyName);
                    TCoreRoutines.SetStringProperty(thing._Data, path, propertyName, inValue);
                }
                else if (sourceType_ == DataSourceType.DataPair)
                {
                    string path = pathString;
                    string propertyName = "";
                    TCoreRoutines.PathAndPropertyFromPaths(pathItem_.propertiesPath, pathString, ref path, ref propertyName);
                    if (pathItem_.propertiesAreLocal)
                    {
                        TCoreRoutines.SetStringProperty(thing._LocalData, path, propertyName, inValue);
                    }
                    else
                    {
                        TCoreRoutines.SetStringProperty(thing._Data, path, propertyName, inValue);
                    }
                }
                else if (sourceType_ == DataSourceType.DataPairTypestatus)
                {
                    string path = pathString;
                    string propertyName = "";
                    TCoreRoutines.PathAndPropertyFromPaths(pathItem_.typeStatusPath, pathString, ref path, ref propertyName);
                    if (pathItem_.typeStatusAreLocal)
                    {
                        TCoreRoutines.SetStringProperty(thing._LocalData, path, propertyName, inValue);
                    }
                    else
                    {
                        TCoreRoutines.SetStringProperty(thing._Data, path, propertyName, inValue);
                    }
                }
                else if (sourceType_ == DataSourceType.AbsolutePath)
                {
                    string path = pathString;
                    string propertyName = "";
                    TCoreRoutines.PathAndPropertyFromPath(pathString, ref path, ref propertyName);
                    TCoreRoutines.SetStringProperty(thing._Data, path, propertyName, inValue);
                }
                else if (sourceType_ == DataSourceType.AbsolutePathForLocalData)
                {
                    string path = pathString;
                    string propertyName = "";
                    TCoreRoutines.PathAndPropertyFromPath(pathString, ref path, ref propertyName);
                    TCoreRoutines.SetStringProperty(thing._LocalData, path, propertyName, inValue);
                }
                else if (sourceType_ == DataSourceType.Persisted)
                {
                    // Source types not handled above, such as JustString, are ignored without
                    // error.
                    SingletonSharedData.Instance.Locked_SetPersistedVariable(pathString, inValue, false);
                }
            }
        }

        #endregion SetSimpleValue

        #endregion Condition, Validation, Simple Lookup and Set Methods

        #region List Related Methods

        public static bool LookupListDataSourceType(Thing thing, JMPathItem pathItem_, ListDataSourceType sourceType_, TEditable editable, string inVaue,
            ref List<String> codes, ref List<String> texts, ref List<String> fullTexts)
        {
            String syncCode = "";
            // A null editable gives an empty list name, but the InLine source reads the editable's
            // lists and needs it non-null.
            if (editable != null) { syncCode = editable.ListNameForDropdown; }
            // Values are appended to the given lists, which are not cleared first. Every source
            // but None returns true, even when nothing is added.
            if (sourceType_ == ListDataSourceType.None)
            {
                return false;
            }
            else if (sourceType_ == ListDataSourceType.InLine)
            {
                codes.AddRange(editable.listCodes);
                texts.AddRange(editable.listTexts);
                fullTexts.AddRange(editable.listFullTexts);
                return true;
            }
            else if (sourceType_ == ListDataSourceType.SyncList)
            {
                codes.AddRange(SingletonSharedData.Instance.Locked_SyncList_Codes(syncCode));
                texts.AddRange(SingletonSharedData.Instance.Locked_SyncList_ShortTexts(syncCode));
                fullTexts.AddRange(SingletonSharedData.Instance.Locked_SyncList_LongTexts(syncCode));
                return true;
            }
            else if (sourceType_ == ListDataSourceType.SimpleListVariable)
            {
                String tempName = syncCode;
                String delimitedString = "";

                // The list variables hold semicolon-separated values. For example, "A;B;C" adds
                // three codes. Each of the three lists is filled independently, so their lengths
                // can differ.
                delimitedString = SingletonSharedData.Instance.GVCGet($"{tempName}CODES", "");
                if (!string.IsNullOrEmpty(delimitedString)) { codes.AddRange(delimitedString.Split(';').ToList()); }

                delimitedString = SingletonSharedData.Instance.GVCGet($"{tempName}TEXTS", "");
                if (!string.IsNullOrEmpty(delimitedString)) { texts.AddRange(delimitedString.Split(';').ToList()); }

                delimitedString = SingletonSharedData.Instance.GVCGet($"{tempName}FULLTEXTS", "");
                if (!string.IsNullOrEmpty(delimitedString)) { fullTexts.AddRange(delimitedString.Split(';').ToList()); }

                return true;
            }
            else
            {
                string path = "";
                bool arrayIsLocal = false;
                if (sourceType_ == ListDataSourceType.ExistingNavPath)
                {
                    path = syncCode; arrayIsLocal = false;
                }
                else if (sourceType_ == ListDataSourceType.ExistingNavPathIsLocal)
                {
                    path = syncCode; arrayIsLocal = true;
                }
                else if (sourceType_ == ListDataSourceType.ExistingNavPathPointer)
                {
                    string tempName = syncCode;
                    path = SingletonSharedData.Instance.GVCGet($"{tempName}", "");
                    // The locality variable defaults to true when it is absent.
                    string isLocalString = SingletonSharedData.Instance.GVCGet($"{tempName}ISLOCAL", TCoreRoutines.AsString(true));
                    arrayIsLocal = TCoreRoutines.AsBool(isLocalString);
                }
                else if (sourceType_ == ListDataSourceType.ExistingNavPathPointerPointer)
                {
                    string pointedName = SingletonSharedData.Instance.GVCGet(syncCode, "");
                    if (!string.IsNullOrEmpty(pointedName))
                    {
                        path = SingletonSharedData.Instance.GVCGet($"{pointedName}", "");
                        string isLocalString = SingletonSharedData.Instance.GVCGet($"{pointedName}ISLOCAL", TCoreRoutines.AsString(true));
                        arrayIsLocal = TCoreRoutines.AsBool(isLocalString);
                    }
                    else
                    {
                        path = ""; arrayIsLocal = true;
                    }
                }
                else if (sourceType_ == ListDataSourceType.RelativeRowPath)
                {
                    path = TCoreRoutines.AbsolutePathFrom(pathItem_.rowPath, syncCode); arrayIsLocal = false;
                }
                else if (sourceType_ == ListDataSourceType.RelativeDataPairPath)
                {
                    path = TCoreRoutines.AbsolutePathFrom(pathItem_.propertiesPath, syncCode); arrayIsLocal = pathItem_.propertiesAreLocal;
                }
                else if (sourceType_ == ListDataSourceType.RelativeDataPairTypestatusPath)
                {
                    path = TCoreRoutines.AbsolutePathFrom(pathItem_.typeStatusPath, syncCode); arrayIsLocal = pathItem_.typeStatusAreLocal;
                }
                else
                {
                    path = ""; arrayIsLocal = true;
                }

                int arrayItemCount = 0;
                if (!string.IsNullOrEmpty(path))
                {
                    JToken jt = null;
                    if (arrayIsLocal)
                    {
                        jt = TCoreRoutines.FindNode(thing.LocalData, path);
                    }
                    else
                    {
                        jt = TCoreRoutines.FindNode(thing.Data, path);
                    }
                    // The node must contain a "codes" array. Its count decides how many entries
                    // are read from texts and fulltexts, and missing entries become "".
                    if ((jt != null) && (TCoreRoutines.FindNode(jt, "codes") != null))
                    {
                        arrayItemCount = TCoreRoutines.Count(jt, "codes");
                    }
                    // A count of -1 is treated as an empty list.
                    if (arrayItemCount == -1)
                    {
                        arrayItemCount = 0;
                    }
                    else
                    {
                        // Array indexes in these paths are one-based, so a count of 3 reads
                        // codes[1] to codes[3].
                        for (int i = 1; i <= arrayItemCount; i++)
                        {
                            codes.Add(TCoreRoutines.GetStringValueOrDefault(jt, $"codes[{i}]", ""));
                            texts.Add(TCoreRoutines.GetStringValueOrDefault(jt, $"texts[{i}]", ""));
                            fullTexts.Add(TCoreRoutines.GetStringValueOrDefault(jt, $"fulltexts[{i}]", ""));
                        }
                    }
                }
                return true;
            }
        }

        #endregion List Related Methods

        #region Action Perform Method(s)

        /// <summary>
        /// Tells the list caller what to do next: nothing, reload, wait for a started screen or
        /// photo, or stop because a back-out was started.
        /// </summary>
        public enum RunStatusStackActionResultType { OK = 0, Reload = 1, StartedNewScreen = 2, StartedPhoto = 3, Finish = 4 };

        /// <summary>
        /// Runs script steps against a thing, optionally with tracked UI controls
        /// </summary>
        /// <returns>True unless the result is read from the RESULT variable, in which case that value</returns>
        public static bool ApplyScript(ref Thing thing_, List<String> steps, JMPathItem pathItem_, int thingIndex, int thingCount, bool multi, string methodName, ref List<UIDSTrackedControl> TrackedControls_, bool getResFromResultVar = false)
        {
            // RESULT is reset first, so a script that never sets it reads as false when the result
            // is taken from RESULT.
            SingletonSharedData.Instance.globalVariableCache["RESULT"] = "False";
            // The result is true unless it is taken from RESULT, so a caller that does not read
            // RESULT learns only that the script was run.
            bool ret = !getResFromResultVar;

            // These variables expose the call context to the script. They remain in the shared
            // cache after the call and are overwritten by the next script run.
            SingletonSharedData.Instance.globalVariableCache["METHOD"] = methodName;
            SingletonSharedData.Instance.globalVariableCache["SOURCE"] = "";
            SingletonSharedData.Instance.globalVariableCache["PATH"] = pathItem_.rowPath;
            SingletonSharedData.Instance.globalVariableCache["TYPESTATUSPATH"] = pathItem_.typeStatusPath;
            SingletonSharedData.Instance.globalVariableCache["PROPERTIESPATH"] = pathItem_.propertiesPath;
            SingletonSharedData.Instance.globalVariableCache["TYPESTATUSARELOCAL"] = pathItem_.typeStatusAreLocal ? "true" : "false";
            SingletonSharedData.Instance.globalVariableCache["PROPERTIESARELOCAL"] = pathItem_.propertiesAreLocal ? "true" : "false";
            SingletonSharedData.Instance.globalVariableCache["THINGINDEX"] = Convert.ToString(thingIndex);
            SingletonSharedData.Instance.globalVariableCache["THINGCOUNT"] = Convert.ToString(thingCount);
            SingletonSharedData.Instance.globalVariableCache["MULTI"] = multi ? "true" : "false";

            try
            {
                // Without tracked controls the device scripter runs. With them the UI scripter
                // runs, and it can also reach the controls.
                if (TrackedControls_ == null)
                {
                    JMDeviceScripter.RunScript(steps, ref SingletonSharedData.Instance.globalVariableCache, ref thing_);
                }
                else
                {
                    JMUIDeviceScripter.RunScript(steps, ref SingletonSharedData.Instance.globalVariableCache, ref TrackedControls_, ref thing_);
                }
            }
            catch (Exception ex)
            {
                // Script exceptions are logged and swallowed. RESULT keeps whatever the script set
                // before it failed.
                DAL.LogException(methodName, ex);
                Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LogE(logTag, methodName + " - " + ex.Message);
            }

            if (getResFromResultVar)
            {
                ret = TCoreRoutines.AsBool(SingletonSharedData.Instance.globalVariableCache["RESULT"]);
            }
            return ret;
        }

        /// <summary>
        /// Runs script lines against a thing and returns the value left in the RESULT variable
        /// </summary>
        public static bool ApplyScript(ref Thing thing_, List<String> ScriptLines_, JMPathItem pathItem_, int thingIndex, int thingCount, bool multi, string methodName)
        {
            bool ret = false;
            SingletonSharedData.Instance.globalVariableCache["RESULT"] = "False";
            // An empty script returns false, the value RESULT has just been reset to.
            if (ScriptLines_.Count == 0)
            {
                return ret;
            }

            SingletonSharedData.Instance.globalVariableCache["METHOD"] = methodName;
            SingletonSharedData.Instance.globalVariableCache["SOURCE"] = "";
            SingletonSharedData.Instance.globalVariableCache["PATH"] = pathItem_.rowPath;
            SingletonSharedData.Instance.globalVariableCache["TYPESTATUSPATH"] = pathItem_.typeStatusPath;
            SingletonSharedData.Instance.globalVariableCache["PROPERTIESPATH"] = pathItem_.propertiesPath;
            SingletonSharedData.Instance.globalVariableCache["TYPESTATUSARELOCAL"] = pathItem_.typeStatusAreLocal ? "true" : "false";
            SingletonSharedData.Instance.globalVariableCache["PROPERTIESARELOCAL"] = pathItem_.propertiesAreLocal ? "true" : "false";
            SingletonSharedData.Instance.globalVariableCache["THINGINDEX"] = Convert.ToString(thingIndex);
            SingletonSharedData.Instance.globalVariableCache["THINGCOUNT"] = Convert.ToString(thingCount);
            SingletonSharedData.Instance.globalVariableCache["MULTI"] = multi ? "true" : "false";

            try
            {
                JMDeviceScripter.RunScript(ScriptLines_, ref SingletonSharedData.Instance.globalVariableCache, ref thing_);
            }
            catch (Exception ex)
            {
                DAL.LogException(methodName, ex);
                Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LogE(logTag, methodName + " - " + ex.Message);
            }

            // This overload always returns the bool value of RESULT, which is false unless the
            // script set it.
            ret = TCoreRoutines.AsBool(SingletonSharedData.Instance.globalVariableCache["RESULT"]);
            return ret;
        }

        #region Run Instants

        public static bool ApplyBeforeCalculationScript(ref Thing thing_, TStatusStackAction action_, JMPathItem pathItem_, int thingIndex, int thingCount, bool multi, string methodName, ref List<UIDSTrackedControl> TrackedControls_)
        {
            // False means no script exists. Otherwise the result is true regardless of what the
            // script does, because this overload does not read RESULT.
            if ((action_.ScriptBeforeCalculation == null) || (action_.ScriptBeforeCalculation.Count() == 0))
            {
                return false;
            }
            else
            {
                return ApplyScript(ref thing_, action_.ScriptBeforeCalculation.ToList(), pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);
            }
        }

        public static bool ApplyCalculationScript(ref Thing thing_, TStatusStackAction action_, JMPathItem pathItem_, int thingIndex, int thingCount, bool multi, string methodName, ref List<UIDSTrackedControl> TrackedControls_)
        {
            // Same rule as the before-calculation script: false only when there is no script to
            // run.
            if ((action_.ScriptCalculation == null) || (action_.ScriptCalculation.Count() == 0))
            {
                return false;
            }
            else
            {
                return ApplyScript(ref thing_, action_.ScriptCalculation.ToList(), pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);
            }
        }

        #endregion

        /// <summary>
        /// Applies a single action from the StatusStack.json file into a single thing taking into account the relative paths provided for that thing
        /// </summary>
        /// <param name="page">The Page that the Action is being called from</param>
        /// <param name="thing">The Thing to perform the action against</param>
        /// <param name="action_">The action to be performed which is taken from the StatusStack.json file</param>
        /// <param name="pathItem_">The path to the thing from the important view which indigates if its from the list, or one of the types</param>
        /// <param name="thingIndex">The index of the thing being actioned. 1 being the first (One-based not Zero-based)</param>
        /// <param name="thingCount">The total number of things that are being actioned</param>
        /// <param name="methodName">The 'parent' Method that we are running this code against, used for logging</param>
        /// <param name="TrackedControls_">The tracked controls (empty list passed in) are filled (if applicable) and returned for each thing in the loop</param>
        /// <param name="jmTypeForward">The JMType of the StatusStack entry that references this current action instance</param>
        /// <param name="jmStatusForward">The JMStatus of the StatusStack entry that references this current action instance</param>
        /// <param name="jmActionForward">The JMAction of the StatusStack entry that references this current action instance</param>
        /// <param name="jmTypeBack">Th JMType used as the 'to' type if we go back to the previous screen, also used a the 'from' for some new screens</param>
        /// <param name="jmStatusBack">The JMStatus used as the 'to' type if we go back to the previous screen, also used a the 'from' for some new screens</param>
        /// <param name="jmActionBack">The JMAction used as the 'to' type if we go back to the previous screen, also used a the 'from' for some new screens</param>
        /// <param name="thisScreen_">The process type of the screen that is calling this method</param>
        /// <param name="onScreenWillBackOut_">The method to be executed if we ask the previous screen to move back to itself</param>
        /// <param name="OnJM5FormClose">The close handler raised when this screen backs out</param>
        /// <param name="OnReceiveJM5FormClose_">The method that will be used as an on close handler for new screens started in this routine</param>
        /// <returns></returns>
        public static RunStatusStackActionResultType ActionAgainstSingleThing(Page page,
            ref Thing thing, ref TStatusStackAction action_, JMPathItem pathItem_,
            int thingIndex, int thingCount, bool multi, string methodName, ref List<UIDSTrackedControl> TrackedControls_, 
            string jmTypeForward, string jmStatusForward, string jmActionForward, 
            string jmTypeBack, string jmStatusBack, string jmActionBack,
            JMProcess thisScreen_,
            JM5FormCloseReceivedWillBackOutEventHandler onScreenWillBackOut_,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormResultEventHandler OnReceiveJM5FormClose_)
        {
            StatusStackHelper.RunStatusStackActionResultType ret = RunStatusStackActionResultType.OK;

            try
            {
                // The before-calculation script runs for every thing. Navigation, finishing and
                // photos happen only when thingIndex equals thingCount, so a multi-thing action
                // opens one screen or raises one close, after all things have been scripted.
                switch (action_.ActionType)
                {
                    case StatusStackActionType.BackGo:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);
                            // BackGo is the only action type that also runs the calculation script
                            // here. Other types leave it to the result handler once their screen
                            // closes.
                            ApplyCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);
                            if (thingIndex == thingCount)
                            {
                                // DoNothing keeps the user on this screen and asks for a reload.
                                // Any other flow type finishes and starts a back-out.
                                if (action_.BackFlowType != StatusStackBackFlowType.DoNothing)
                                {
                                    ret = RunStatusStackActionResultType.Finish;
                                    // A List screen passes the flow to its own receive handler as
                                    // JustFlowType, so it evaluates the back-out itself. Other
                                    // screens raise their close event for the screen that opened
                                    // them.
                                    if (thisScreen_ == JMProcess.List)
                                    {
                                        if (OnReceiveJM5FormClose_ != null)
                                        {
                                            OnReceiveJM5FormClose_(page, new JM5FormResultEventArgs()
                                            {
                                                FromProcess = JMProcess.JustFlowType,
                                                JMType = jmTypeBack, JMStatus = jmStatusBack, JMAction = jmActionBack,
                                                BackFlowType = action_.BackFlowType, ResultIsOK = true
                                            });
                                        }
                                    }
                                    else
                                    {
                                        if (OnJM5FormClose != null)
                                        {
                                            // Raised before the close event, and only when a close
                                            // handler exists. onScreenWillBackOut_ must then be
                                            // non-null.
                                            onScreenWillBackOut_(page);
                                            OnJM5FormClose(page, new JM5FormResultEventArgs()
                                            {
                                                FromProcess = thisScreen_,
                                                JMType = jmTypeBack, JMStatus = jmStatusBack, JMAction = jmActionBack,
                                                BackFlowType = action_.BackFlowType, ResultIsOK = true
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    ret = RunStatusStackActionResultType.Reload;
                                }
                            }
                            break;
                        }
                    case StatusStackActionType.EditRow:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            // Only the NOTES screen name produces an alert. For any other name
                            // this type just runs its script and returns OK.
                            if ((thingIndex == thingCount) && (action_.ScreenName == "NOTES"))
                            {
                                page.DisplayAlert("SYREVIA status stack", "Notes screen is no longer supported. Switch to using a layout", "OK");
                                ret = RunStatusStackActionResultType.OK;
                            }
                            break;
                        }
                    case StatusStackActionType.Dynamic:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                // Does the LayoutScreen exist?
                                bool ok = false;
                                // An Unknown screen source type is treated as JustString, so
                                // ScreenName is used literally as the layout name.
                                string layoutSourceValue = SimpleLookupValue(thing, pathItem_, 
                                    (action_.ScreenSourceType == DataSourceType.Unknown) ? DataSourceType.JustString : action_.ScreenSourceType,
                                    action_.ScreenName);
                                // DynamicScreens is read under lockVersions, and a null
                                // DynamicScreens counts as the screen not existing.
                                lock (SingletonSharedData.Instance.lockVersions)
                                {
                                    if ((SingletonSharedData.Instance.DynamicScreens != null)
                                        && (SingletonSharedData.Instance.DynamicScreens.ScreenExists(layoutSourceValue)))
                                    {
                                        ok = true;
                                    }
                                }
                                // A missing screen shows an alert on the main thread and leaves
                                // the result at OK, so the caller neither reloads nor blocks the
                                // page.
                                if (!ok)
                                {
                                    var s = String.Format("Screen [{0}] does not exist", layoutSourceValue);
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        page.DisplayAlert("", s, "OK");
                                    });
                                }
                                else
                                {
                                    // Flags and the cancel flow type go into this form data as
                                    // strings, while the details page receives them as bool and
                                    // int values. Each receiving page reads them in the form given
                                    // here.
                                    Dictionary<String, Object> formData = new Dictionary<string, object>();
                                    formData.Add("jmtype", jmTypeForward);
                                    formData.Add("jmstatus", jmStatusForward);
                                    formData.Add("jmaction", jmActionForward);
                                    formData.Add("cancelflowtype", action_.CancelFlowType.ToString());
                                    formData.Add("screen", layoutSourceValue);
                                    formData.Add("entityid", thing == null ? "" : thing.EntityId);
                                    formData.Add("relativenavpath1", action_.RelativeNavPath_1);
                                    formData.Add("islocalnavpath1", action_.IsLocal_NavPath_1.ToString());
                                    formData.Add("relativenavpath2", action_.RelativeNavPath_2);
                                    formData.Add("islocalnavpath2", action_.IsLocal_NavPath_2.ToString());
                                    formData.Add("rowpath", pathItem_.rowPath);
                                    formData.Add("typestatusnavpath", pathItem_.typeStatusPath);
                                    formData.Add("propertiesnavpath", pathItem_.propertiesPath);
                                    formData.Add("typestatusarelocal", pathItem_.typeStatusAreLocal.ToString());
                                    formData.Add("propertiesarelocal", pathItem_.propertiesAreLocal.ToString());

                                    CalvoVia.Views.DynamicPage dynamicPage = new CalvoVia.Views.DynamicPage(
                                        new JM5FormStartArgs(JMProcess.Dynamic, jmTypeForward, jmStatusForward, jmActionForward,
                                            action_.CancelFlowType, thing == null ? "" : thing.EntityId,
                                            formData));
                                    dynamicPage.OnJM5FormClose += OnReceiveJM5FormClose_;
                                    page.Navigation.PushAsync(dynamicPage);
                                    ret = RunStatusStackActionResultType.StartedNewScreen;
                                }
                            }

                            break;
                        }
                    case StatusStackActionType.HCList:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                // Does the LayoutScreen exist?
                                bool ok = false;
                                string layoutSourceValue = SimpleLookupValue(thing, pathItem_,
                                    (action_.ScreenSourceType == DataSourceType.Unknown) ? DataSourceType.JustString : action_.ScreenSourceType,
                                    action_.ScreenName);
                                lock (SingletonSharedData.Instance.lockVersions)
                                {
                                    if ((SingletonSharedData.Instance.DynamicScreens != null)
                                        && (SingletonSharedData.Instance.DynamicScreens.HCListScreenExists(layoutSourceValue)))
                                    {
                                        ok = true;
                                    }
                                }
                                if (!ok)
                                {
                                    var s = String.Format("Screen [{0}] does not exist", layoutSourceValue);
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        page.DisplayAlert("", s, "OK");
                                    });
                                }
                                else
                                {
                                    Dictionary<String, Object> formData = new Dictionary<string, object>();
                                    formData.Add("jmtype", jmTypeForward);
                                    formData.Add("jmstatus", jmStatusForward);
                                    formData.Add("jmaction", jmActionForward);
                                    formData.Add("cancelflowtype", action_.CancelFlowType.ToString());
                                    formData.Add("screen", layoutSourceValue);
                                    formData.Add("entityid", thing == null ? "" : thing.EntityId);
                                    formData.Add("relativenavpath1", action_.RelativeNavPath_1);
                                    formData.Add("islocalnavpath1", action_.IsLocal_NavPath_1.ToString());
                                    formData.Add("relativenavpath2", action_.RelativeNavPath_2);
                                    formData.Add("islocalnavpath2", action_.IsLocal_NavPath_2.ToString());
                                    formData.Add("rowpath", pathItem_.rowPath);
                                    formData.Add("typestatusnavpath", pathItem_.typeStatusPath);
                                    formData.Add("propertiesnavpath", pathItem_.propertiesPath);
                                    formData.Add("typestatusarelocal", pathItem_.typeStatusAreLocal.ToString());
                                    formData.Add("propertiesarelocal", pathItem_.propertiesAreLocal.ToString());
                                    // The heading code is decoded into a data source type and
                                    // value, then looked up against the thing. No code gives an
                                    // empty heading.
                                    if (!string.IsNullOrEmpty(action_.ActionTypeList_HeadingCode))
                                    {
                                        var dsType = DataSourceType.Unknown;
                                        var inValue = action_.ActionTypeList_HeadingCode;
                                        TScreenControl.DeMystifyOldValue(ref inValue, out dsType);

                                        formData.Add("heading", SimpleLookupValue(thing,
                                            pathItem_.rowPath, pathItem_.propertiesPath, dsType, inValue));
                                    }
                                    else
                                    {
                                        formData.Add("heading", "");
                                    }
                                    formData.Add("hclitemsvariablename", action_.ActionTypeHCLItems_VariableName);
                                    formData.Add("hclitemsarelocal", action_.ActionTypeHCLItems_AreLocal);
                                    formData.Add("hclitemsflagsvariablename", action_.ActionTypeHCLItems_FlagsVariableName);
                                    formData.Add("hclitemsflagsarelocal", action_.ActionTypeHCLItems_FlagsAreLocal);

                                    CalvoVia.Views.HCListPage listPage = new CalvoVia.Views.HCListPage(
                                        new JM5FormStartArgs(JMProcess.HCListScreen, jmTypeForward, jmStatusForward, jmActionForward,
                                            action_.CancelFlowType, thing == null ? "" : thing.EntityId, formData));
                                    listPage.OnJM5FormClose += OnReceiveJM5FormClose_;
                                    page.Navigation.PushAsync(listPage);

                                    ret = RunStatusStackActionResultType.StartedNewScreen;
                                }
                            }
                            break;
                        }
                    case StatusStackActionType.MainList:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                // The main list receives the current entity as a one-element
                                // array, or as an array holding an empty string when there is no
                                // thing.
                                Dictionary<String, Object> formData = new Dictionary<string, object>();
                                formData.Add("profile", "");
                                formData.Add("mainscreenrowindex", 0);
                                if (!string.IsNullOrEmpty(action_.ActionTypeList_HeadingCode))
                                {
                                    var dsType = DataSourceType.Unknown;
                                    var inValue = action_.ActionTypeList_HeadingCode;
                                    TScreenControl.DeMystifyOldValue(ref inValue, out dsType);

                                    formData.Add("heading", SimpleLookupValue(thing,
                                        pathItem_.rowPath, pathItem_.propertiesPath, dsType, inValue));
                                }
                                else
                                {
                                    formData.Add("heading", "");
                                }
                                formData.Add("jmtypes", action_.ActionTypeList_JMTypes);
                                formData.Add("notjmtypes", action_.ActionTypeList_NotJMTypes);
                                formData.Add("jmstatuses", action_.ActionTypeList_JMStatuses);
                                formData.Add("notjmstatuses", action_.ActionTypeList_NotJMStatuses);
                                formData.Add("entityids", new string[] { thing == null ? "" : thing.EntityId });
                                formData.Add("rowpath", action_.ActionTypeList_RowPath);
                                formData.Add("rowpathisarray", action_.ActionTypeList_RowPathIsArray);
                                formData.Add("rowpathislocaldata", action_.ActionTypeList_RowPathIsLocalData);
                                formData.Add("overridepathandislocal", action_.ActionTypeList_OverridePathAndIsLocal);
                                formData.Add("typestatusnavpath", action_.ActionTypeList_TypeStatusNavPath);
                                formData.Add("propertiesnavpath", action_.ActionTypeList_PropertiesNavPath);
                                formData.Add("typestatusarelocal", action_.ActionTypeList_TypeStatusAreLocal);
                                formData.Add("propertiesarelocal", action_.ActionTypeList_PropertiesAreLocal);
                                formData.Add("multiselect", action_.ActionTypeList_MultiSelect);
                                formData.Add("selectusescanner", action_.ActionTypeList_UseScanner);
                                formData.Add("selectbarcodemask", action_.ActionTypeList_BarcodeMask);
                                formData.Add("selectbarcodepaths", action_.ActionTypeList_BarcodePaths);
                                formData.Add("staticactionsjmtype", action_.ActionTypeList_StaticActionsJMType);
                                formData.Add("staticactionsjmstatus", action_.ActionTypeList_StaticActionsJMStatus);

                                CalvoVia.Views.SharedListPage Page =
                                    new CalvoVia.Views.SharedListPage(new JM5FormStartArgs(JMProcess.List, jmTypeForward, jmStatusForward, jmActionForward,
                                        action_.CancelFlowType, thing == null ? "" : thing.EntityId, formData));
                                Page.OnJM5FormClose += OnReceiveJM5FormClose_;
                                page.Navigation.PushAsync(Page);

                                ret = RunStatusStackActionResultType.StartedNewScreen;
                            }
                            break;
                        }
                    case StatusStackActionType.JMDetails:
                    case StatusStackActionType.JMDetailsCalc:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                Dictionary<string, object> formData = new Dictionary<string, object>();
                                formData.Add("jmtype", jmTypeForward);
                                formData.Add("jmstatus", jmStatusForward);
                                formData.Add("jmaction", jmActionForward);
                                formData.Add("cancelflowtype", (int)(action_.CancelFlowType));
                                formData.Add("entityid", thing == null ? "" : thing.EntityId);
                                formData.Add("statusstackactiontype", (int)(action_.ActionType));
                                // Unlike the dynamic and HCList screens, the details screen
                                // receives its navigation paths already made absolute against
                                // propertiesPath. A null relative path counts as empty.
                                formData.Add("relativenavpath1",
                                    TCoreRoutines.AbsolutePathFrom(pathItem_.propertiesPath, action_.RelativeNavPath_1 ?? ""));
                                formData.Add("islocalnavpath1", action_.IsLocal_NavPath_1);
                                formData.Add("relativenavpath2",
                                    TCoreRoutines.AbsolutePathFrom(pathItem_.propertiesPath, action_.RelativeNavPath_2 ?? ""));
                                formData.Add("islocalnavpath2", action_.IsLocal_NavPath_2);
                                formData.Add("rowpath", pathItem_.rowPath);
                                formData.Add("typestatusnavpath", pathItem_.typeStatusPath);
                                formData.Add("propertiesnavpath", pathItem_.propertiesPath);
                                formData.Add("typestatusarelocal", pathItem_.typeStatusAreLocal);
                                formData.Add("propertiesarelocal", pathItem_.propertiesAreLocal);

                                CalvoVia.Views.SharedBasicDetailsPage bdPage = new CalvoVia.Views.SharedBasicDetailsPage(
                                    new JM5FormStartArgs(JMProcess.Details, jmTypeForward, jmStatusForward, jmActionForward,
                                        action_.CancelFlowType, thing == null ? "" : thing.EntityId, formData));
                                bdPage.OnJM5FormClose += OnReceiveJM5FormClose_;
                                page.Navigation.PushAsync(bdPage);

                                ret = RunStatusStackActionResultType.StartedNewScreen;
                            }
                            break;
                        }
                    case StatusStackActionType.Break:
                        {
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                CalvoVia.Views.BreakPage breakPage = new CalvoVia.Views.BreakPage();
                                breakPage.OnJM5FormClose += OnReceiveJM5FormClose_;
                                page.Navigation.PushAsync(breakPage);

                                ret = RunStatusStackActionResultType.StartedNewScreen;
                            }

                            break;
                        }
                    case StatusStackActionType.Photo:
                        {
                            // The picture directory is ensured for every thing, before the script,
                            // even though only the last thing takes a photo.
                            Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().EnsureDirectoryForPictures();
                            // Calculation
                            ApplyBeforeCalculationScript(ref thing, action_, pathItem_, thingIndex, thingCount, multi, methodName, ref TrackedControls_);

                            if (thingIndex == thingCount)
                            {
                                ret = RunStatusStackActionResultType.StartedPhoto;
                                Guid g = Guid.NewGuid();
                                // The requested name is "jm" followed by the 32 hex digits of a
                                // new Guid in "N" format and ".jpg", 38 characters in all, so each
                                // photo request gets its own name.
                                SingletonSharedData.Instance.PhotoRequestedName = String.Format("jm{0}.jpg", g.ToString("N"));
                                // Cleared so the result handler cannot act on the file of an
                                // earlier photo if this capture fails.
                                SingletonSharedData.Instance.PhotoTakenFullFilename = "";
                                // The photo result event carries none of these values, so they are
                                // saved here and restored in Shared_ReceivedJM5Closed. The flow
                                // type is stored as its integer value.
                                SingletonSharedData.Instance.globalVariableCache["PHOTO_JMTYPE"] = jmTypeForward;
                                SingletonSharedData.Instance.globalVariableCache["PHOTO_JMSTATUS"] = jmStatusForward;
                                SingletonSharedData.Instance.globalVariableCache["PHOTO_JMACTION"] = jmActionForward;
                                SingletonSharedData.Instance.globalVariableCache["PHOTO_BACKFLOWTYPE"] = Convert.ToString((int)(action_.BackFlowType));

                                var backflowtype_ = action_.BackFlowType;
                                ret = RunStatusStackActionResultType.StartedPhoto;
                                // The reserved name PhotoDrawInternalActionName chooses the
                                // drawing capture. That capture sizes to the photo canvas and is
                                // recognised again by name when the result returns.
                                if (action_.name == PhotoDrawInternalActionName)
                                {
                                    // The capture is not awaited, and StartedPhoto is returned at
                                    // once. The continuation runs only on a fault and reports it
                                    // through OnPhotoFailure on the main thread.
                                    AcquirePictureForPhotoDrawAsync(jmTypeForward, jmStatusForward, jmActionForward,
                                        jmTypeBack, jmStatusBack, jmActionBack,
                                        backflowtype_, OnReceiveJM5FormClose_).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                                            OnPhotoFailure(OnReceiveJM5FormClose_, t.Exception?.GetBaseException().Message ?? "")),
                                        TaskContinuationOptions.OnlyOnFaulted);
                                }
                                else
                                {
                                    AcquirePictureAsync(jmTypeForward, jmStatusForward, jmActionForward,
                                        jmTypeBack, jmStatusBack, jmActionBack,
                                        backflowtype_, OnReceiveJM5FormClose_).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
                                            OnPhotoFailure(OnReceiveJM5FormClose_, t.Exception?.GetBaseException().Message ?? "")),
                                        TaskContinuationOptions.OnlyOnFaulted);
                                }
                            }
                            break;
                        }
                } // switch (action_.ActionType)
                return ret;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. The result reached before the failure is
                // returned.
                DAL.LogException("StatusStackHelper_Android:ActionAgainstSingleThing()", ex);
            }
            return ret;
        }

        public static async Task AcquirePictureAsync(
            string jmTypeForward, string jmStatusForward, string jmActionForward,
            string jmTypeBack, string jmStatusBack, string jmActionBack,
            StatusStackBackFlowType backflowtype_, JM5FormResultEventHandler OnReceiveJM5FormClose_)
        {
            // The media plugin must be initialised before camera availability can be queried.
            await CrossMedia.Current.Initialize();

            // Without a camera, the failure is logged, alerted and passed to the handler as a
            // cancelled result.
            if ((!CrossMedia.Current.IsCameraAvailable) || (!CrossMedia.Current.IsTakePhotoSupported))
            {
                DAL.LogWarning("PHOTO", "No Camera Available", LogTo.Both);
                OnPhotoFailure(OnReceiveJM5FormClose_, "No Camera Available");
                return;
            }
            // The longest side of the photo is capped at the larger of the configured width and
            // height, each 1024 when unset. For example, a width of 800 and a height of 1200 give
            // a cap of 1200.
            int maxxy = Math.Max(SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoWidth) ?? 1024, SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoHeight) ?? 1024);


            var f = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = null,                               // Let Hardware do it
                Name = SingletonSharedData.Instance.PhotoRequestedName,
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                MaxWidthHeight = maxxy,
                CompressionQuality = SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoQuality) ?? 96,
            });

            // A null file means no photo was taken. The empty message reports the failure without
            // an alert.
            if (f == null)
            {
                OnPhotoFailure(OnReceiveJM5FormClose_, "");
                return;
            }
                try
                {
                    FileInfo fi = new FileInfo(f.Path);
                    SingletonSharedData.Instance.PhotoTakenFullFilename = f.Path;
                    // The whole file is read and held as base64 in the PHOTO variable for scripts.
                    // The file itself is deleted later, when the result is received.
                    string encodedSig = Convert.ToBase64String(System.IO.File.ReadAllBytes(f.Path));

                    try
                    {
                        // The local references are dropped and a collection is forced, so the
                        // memory held by the image bytes can be reclaimed before the handler runs.
                        fi = null;
                        f = null;
                    }
                    catch (Exception ex)
                    {
                        DAL.LogException("PHOTO", ex);
                    }

                    SingletonSharedData.Instance.globalVariableCache["PHOTO"] = encodedSig;
                    encodedSig = "";

                    GC.Collect();
                }
                catch (Exception ex)
                {
                    // Rethrown so the faulted continuation in ActionAgainstSingleThing reports the
                    // failure through OnPhotoFailure.
                    DAL.LogException("PHOTO", ex);
                    throw;
                }

                OnPhotoSuccess(OnReceiveJM5FormClose_);
        }

        public static async Task AcquirePictureForPhotoDrawAsync(
            string jmTypeForward, string jmStatusForward, string jmActionForward, 
            string jmTypeBack, string jmStatusBack, string jmActionBack, 
            StatusStackBackFlowType backflowtype_, JM5FormResultEventHandler OnReceiveJM5FormClose_)
        {
            await CrossMedia.Current.Initialize();

            if ((!CrossMedia.Current.IsCameraAvailable) || (!CrossMedia.Current.IsTakePhotoSupported))
            {
                DAL.LogWarning("PHOTODRAW", "No Camera Available", LogTo.Both);
                OnPhotoFailure(OnReceiveJM5FormClose_, "No Camera Available");
                return;
            }
            int maxxy = Math.Max(SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoWidth) ?? 1024, 
                SingletonSharedData.Instance.Locked_Get(SDIntQ.PhotoHeight) ?? 1024);
            // When a photo canvas width is set, the canvas size replaces the configured photo
            // size. PHOTOCANVASHEIGHT must then also be present and numeric.
            if (!string.IsNullOrEmpty(SingletonSharedData.Instance.GVC("PHOTOCANVASWIDTH", "")))
            {
                maxxy = Math.Max(Convert.ToInt32(SingletonSharedData.Instance.globalVariableCache["PHOTOCANVASWIDTH"]),
                    Convert.ToInt32(SingletonSharedData.Instance.globalVariableCache["PHOTOCANVASHEIGHT"]));
            }

            // No compression quality is given here, unlike in AcquirePictureAsync.
            var f = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                Directory = null,                               // Let Hardware do it
                Name = SingletonSharedData.Instance.PhotoRequestedName,
                PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                MaxWidthHeight = maxxy,
            });

            if (f == null)
            {
                OnPhotoFailure(OnReceiveJM5FormClose_, "");
                return;
            }
            try
            {
                FileInfo fi = new FileInfo(f.Path);
                SingletonSharedData.Instance.PhotoTakenFullFilename = f.Path;
                string encodedSig = Convert.ToBase64String(System.IO.File.ReadAllBytes(f.Path));

                try
                {
                    fi = null;
                    f = null;
                }
                catch (Exception ex)
                {
                    DAL.LogException("PHOTODRAW", ex);
                }

                SingletonSharedData.Instance.globalVariableCache["PHOTO"] = encodedSig;
                encodedSig = "";

                GC.Collect();
            }
            catch (Exception ex)
            {
                DAL.LogException("PHOTODRAW", ex);
                throw;
            }

            OnPhotoSuccess(OnReceiveJM5FormClose_);
        }

        public static void OnPhotoSuccess(JM5FormResultEventHandler OnReceiveJM5FormClose_)
        {
            if (OnReceiveJM5FormClose_ != null)
            {
                // The sender is null and no type, status or action is sent. The receiver restores
                // them from the PHOTO_* variables. A missing handler throws.
                OnReceiveJM5FormClose_(null, new JM5FormResultEventArgs() { FromProcess = JMProcess.Photomaybe, BackFlowType = StatusStackBackFlowType.DoNothing, ResultIsOK = true });
            }
            else
            {
                throw new ApplicationException("no OnJM5FormClose() event");
            }
        }

        public static void OnPhotoFailure(JM5FormResultEventHandler OnReceiveJM5FormClose_, string errMsg)
        {
            // An empty message, as after a cancelled capture, reports failure silently.
            if (!string.IsNullOrEmpty(errMsg))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LongAlert(errMsg);
                });
            }
            if (OnReceiveJM5FormClose_ != null)
            {
                // ResultIsOK false makes the receiver restore the saved values without running any
                // action.
                OnReceiveJM5FormClose_(null, new JM5FormResultEventArgs() { FromProcess = JMProcess.Photomaybe, BackFlowType = StatusStackBackFlowType.DoNothing, ResultIsOK = false });
            }
            else
            {
                throw new ApplicationException("no OnJM5FormClose() event");
            }
        }

        public enum PotentialActionSource { StatusStack = 0, Static = 1, Profile = 2, DynamicOrHCLPageAction = 3 }

        public enum JMScreenTypes { Menu = 0, MainList = 1, List = 2, Details = 3, Dynamic = 4, HCList = 5, Break = 6, Other = 7,
            /// <summary>
            /// These names are aliases sharing the value of MainList or List, so they cannot be
            /// told apart from their targets at run time.
            /// </summary>
            JM5ProfileMainScreen = MainList, SpecificRow = MainList, Level2ListViaProfile1Thing = MainList, JM5TSSMainScreen = List, SpecificList = List, Level2List1Thing = List };
        #endregion Action Perform Method(s)

        #region 'Process' Methods
        #region OnScreenClose Methods

        /// <summary>
        /// Works out what the 'actual' goback flow type should be, once we eventually learn what screen type we are backing out of. This replaces the 
        /// requested type of list with either the simple or main depending upon how we got there
        /// </summary>
        /// <param name="cancelType">The back out flow type requested by the Action</param>
        /// <param name="screenType">The JMScreenType of the screen they are requesting</param>
        /// <returns></returns>
        public static StatusStackBackFlowType EvaluateFlowType(StatusStackBackFlowType cancelType, StatusStackHelper.JMScreenTypes screenType)
        {
            // Resolves the requested back flow against the type of screen being backed out of.
            // DoNothing as a result means the back-out stops here and this screen stays. Anything
            // else is passed further up. Each List screen steps ListWithDoubleRefresh down one
            // level: ListWithDoubleRefresh becomes ListWithRefresh at the first List screen, List
            // at the second, and DoNothing at the third. Typed always stops at the first screen.
            // List stops at either a List or a MainList screen. WithBackThree stops at a Details
            // or a MainList screen.
            if (
                (cancelType == StatusStackBackFlowType.DoNothing)
                || (cancelType == StatusStackBackFlowType.Typed)
                || (cancelType == StatusStackBackFlowType.WithBackThree && screenType == StatusStackHelper.JMScreenTypes.Details)
                || (cancelType == StatusStackBackFlowType.WithBackFive && screenType == StatusStackHelper.JMScreenTypes.HCList)
                || (cancelType == StatusStackBackFlowType.MainList && screenType == StatusStackHelper.JMScreenTypes.MainList)
                || (cancelType == StatusStackBackFlowType.List && screenType == StatusStackHelper.JMScreenTypes.List)
                || (cancelType == StatusStackBackFlowType.List && screenType == StatusStackHelper.JMScreenTypes.MainList)
                || (cancelType == StatusStackBackFlowType.WithBackThree && screenType == StatusStackHelper.JMScreenTypes.MainList)
                || (cancelType == StatusStackBackFlowType.Menu && screenType == StatusStackHelper.JMScreenTypes.Menu)
                )
            {
                return StatusStackBackFlowType.DoNothing;
            }

            else if (cancelType == StatusStackBackFlowType.ListWithRefresh && screenType == StatusStackHelper.JMScreenTypes.List)
            {
                return StatusStackBackFlowType.List;
            }

            else if (cancelType == StatusStackBackFlowType.ListWithDoubleRefresh && screenType == StatusStackHelper.JMScreenTypes.List)
            {
                return StatusStackBackFlowType.ListWithRefresh;
            }
            // Flow types with no matching rule pass up unchanged, so the screen above evaluates
            // them against its own type.
            return cancelType;
        }

        /// <summary>
        /// Executed from Android/UWP Form's OnActivityResult() as one of the first statements, to deal with 4 types of back out on some new 'sub' forms:-
        /// * They just press Cancel/Back/BackArrow and want to go back none-the-less.
        /// * They cancel from a Details form that we are pushing onto the Navigation Stack and they want us to go back three instead
        /// * They cancel from an HCList form that we are pushing onto the Navigation Stack and they want us to go back five instead
        /// * They cancel from a List form that we are pushing onto the Navigation Stack and they want us to go back some amount (referenced by 'screens') instead
        /// * They cancel from a Dynamic form that we are pushing onto the Navigation Stack and they want us to go back three instead
        /// </summary>
        /// <param name="page">The calling page</param>
        /// <param name="cancelFlowType">The cancel (back) flow type obtained from some indicator from the actioned screen</param>
        /// <param name="screenType">The type of screen being backed out of (to help describe what to do)</param>
        /// <param name="thisScreen_">The type of the screen to reference within the indicator that is passed back up the tree to the Screen that invoked the Action that triggered this current screen</param>
        /// <param name="OnJM5FormClose">The OnJM5FormClose handler called when the back out results in going to a screen that triggered the action or one further up the tree</param>
        /// <param name="OnScreenWillBackOut_">The event handler to be fired on the screen that triggered the action were going back to, prior to the back out event being fired</param>
        /// <returns></returns>
        public static bool HandleCancelInOnActivityResult(Page page, StatusStackBackFlowType cancelFlowType, StatusStackHelper.JMScreenTypes screenType, JMProcess thisScreen_,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormCloseReceivedWillBackOutEventHandler OnScreenWillBackOut_)
        {
            cancelFlowType = EvaluateFlowType(cancelFlowType, screenType);
            if (cancelFlowType != StatusStackBackFlowType.DoNothing)
            {
                if (OnJM5FormClose != null)
                {
                    OnScreenWillBackOut_(page);
                    OnJM5FormClose(page, new JM5FormResultEventArgs()
                    {
                        FromProcess = thisScreen_,
                        JMType = "", JMStatus = "", JMAction = "",
                        BackFlowType = cancelFlowType, ResultIsOK = false
                    });
                }
                return false;
            }

            return true;
        }


        /// <summary>
        /// Executed from Android/UWP Form's OnActivityResult() as one of the first statements, to deal with 4 types of back out on some new 'sub' forms:-
        /// * They just press Cancel/Back/BackArrow and want to go back none-the-less.
        /// * They cancel from a Details form that we are pushing onto the Navigation Stack and they want us to go back three instead
        /// * They cancel from an HCList form that we are pushing onto the Navigation Stack and they want us to go back five instead
        /// * They cancel from a List form that we are pushing onto the Navigation Stack and they want us to go back some amount (referenced by 'screens') instead
        /// * They cancel from a Dynamic form that we are pushing onto the Navigation Stack and they want us to go back three instead
        /// </summary>
        /// <param name="page">The calling page</param>
        /// <param name="backFlowType">The back flow type obtained from some indicator from the actioned screen</param>
        /// <param name="screenType">The type of screen being backed out of (to help describe what to do)</param>
        /// <param name="thisScreen_">The type of the screen to reference within the indicator that is passed back up the tree to the Screen that invoked the Action that triggered this current screen</param>
        /// <param name="OnJM5FormClose">The OnJM5FormClose handler called when the back out results in going to a screen that triggered the action or one further up the tree</param>
        /// <param name="OnScreenWillBackOut_">The event handler to be fired on the screen that triggered the action were going back to, prior to the back out event being fired</param>
        /// <returns></returns>
        public static bool HandleBackFlowInOnActivityResult(Page page, StatusStackBackFlowType backFlowType, StatusStackHelper.JMScreenTypes screenType, JMProcess thisScreen_,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormCloseReceivedWillBackOutEventHandler OnScreenWillBackOut_)
        {
            backFlowType = EvaluateFlowType(backFlowType, screenType);
            if (backFlowType != StatusStackBackFlowType.DoNothing)
            {
                if (OnJM5FormClose != null)
                {
                    OnScreenWillBackOut_(page);
                    OnJM5FormClose(page, new JM5FormResultEventArgs()
                    {
                        FromProcess = thisScreen_,
                        JMType = "", JMStatus = "", JMAction = "",
                        BackFlowType = backFlowType, ResultIsOK = false
                    });
                }
                return false;
            }

            return true;
        }

        public static StatusStackBackFlowType MergeBackFlowTypes(StatusStackBackFlowType returnedBackFlowType, StatusStackBackFlowType originalActionsBackFlowType)
        {
            // Combines the flow type that came back from a closed screen with the flow type of the
            // action that was run on receiving it.
            switch (originalActionsBackFlowType)
            {
                // Typed and DoNothing on the original action defer to whatever the closed screen
                // returned.
                case StatusStackBackFlowType.Typed:
                    {
                        return returnedBackFlowType;
                    }
                case StatusStackBackFlowType.DoNothing:
                    {
                        return returnedBackFlowType;
                    }
                default:
                    {
                        // The original action's flow type wins over any returned flow type except
                        // DoNothing. For example, an action of MainList with a returned List gives
                        // MainList, while a returned DoNothing stays DoNothing.
                        if ((returnedBackFlowType != StatusStackBackFlowType.DoNothing) || (returnedBackFlowType == StatusStackBackFlowType.Typed))
                        {
                            return originalActionsBackFlowType;
                        }
                        else
                        {
                            return returnedBackFlowType;
                        }
                    }
            }
        }

        #endregion OnScreenClose Methods
        #region OnActivityResult
        public static void Shared_ReceivedJM5Closed(
            object sender, JM5FormResultEventArgs e, Xamarin.Forms.Page page, JMScreenTypes jmScreenType, JM5FormStartArgs jm5FormStartArgs,
            JM5FormResultEventHandler OnJM5FormClose_,
            JM5FormPhotoDrawReceivedEventHandler onPhotoDrawResponse_,
            JM5FormResultGetHiddenActionEventHandler onGetHiddenAction_,
            JM5FormCloseReceivedDoRefreshEventHandler onDoRefresh_,
            JM5FormCloseReceivedWillBackOutEventHandler onScreenWillBackOut_,
            JM5FormGetSingleMainThingEventHandler onGetSingleMainThing_,
            JM5FormGetMultipleSelectedThingsEventHandler onGetMultipleSelectedThings_,
            ref List<PotentialActionSourceAndWidth> potentialActions,
            ref Thing mainThing, ref JMPathItem mainPathItem,
            bool multiSelect_,
            string logTag,
            string methodName
            )
        {
            // logTag here is the parameter, which hides the class field of the same name.
            Xamarin.Forms.DependencyService.Get<IDS_SYREVIA>().LogI(logTag, methodName + (e.ResultIsOK ? "Result [OK]" : "Result [CANCELLED]") + " - FromProcess [" + e.FromProcess.ToString()
            + "] - BackFlowType [" + e.BackFlowType.ToString() + "] - T/S/A [" + e.JMType + "/" + e.JMStatus + "/" + e.JMAction + "]");

            // These processes pushed a page of their own, so that page is popped before any
            // further navigation. Photomaybe and JustFlowType push no page and are not popped. The
            // pop is queued on the main thread, so it can run after this method has returned.
            if ((e.FromProcess == JMProcess.Configure) 
                || (e.FromProcess == JMProcess.Details) || (e.FromProcess == JMProcess.Dynamic)
                || (e.FromProcess == JMProcess.List) || (e.FromProcess == JMProcess.HCListScreen)
                || (e.FromProcess == JMProcess.Menu) || (e.FromProcess == JMProcess.Notes)
                || (e.FromProcess == JMProcess.Break))
            {
                // removes the detail / list page from the View / Pushmodal stack else I CANNOT TravelToMainListScreen()
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync();
                });
            }

            if ((e.FromProcess == JMProcess.Details) || (e.FromProcess == JMProcess.Dynamic)
                || (e.FromProcess == JMProcess.List) || (e.FromProcess == JMProcess.HCListScreen)
                || (e.FromProcess == JMProcess.Menu) || (e.FromProcess == JMProcess.Notes) || (e.FromProcess == JMProcess.Photomaybe)
                || (e.FromProcess == JMProcess.JustFlowType))
            {
                if (e.ResultIsOK)
                {
                    // The photo result carries no type, status, action or flow type (see
                    // OnPhotoSuccess). They are restored from the PHOTO_* variables that were
                    // saved when the photo action started.
                    if (e.FromProcess == JMProcess.Photomaybe)
                    {
                        e.JMType = SingletonSharedData.Instance.GVC("PHOTO_JMTYPE", "");
                        e.JMStatus = SingletonSharedData.Instance.GVC("PHOTO_JMSTATUS", "");
                        e.JMAction = SingletonSharedData.Instance.GVC("PHOTO_JMACTION", "");
                        e.BackFlowType = (StatusStackBackFlowType)Convert.ToInt32(SingletonSharedData.Instance.GVC("PHOTO_BACKFLOWTYPE", "") ?? Convert.ToString(0));

                        // By now the image content is already held as base64 in the PHOTO
                        // variable, so the file on disk is deleted. A failure to delete is logged
                        // and rethrown.
                        if (System.IO.File.Exists(SingletonSharedData.Instance.PhotoTakenFullFilename.ToString()))
                        {
                            try
                            {
                                System.IO.File.Delete(SingletonSharedData.Instance.PhotoTakenFullFilename.ToString());
                            }
                            catch (Exception ex)
                            {
                                DAL.LogException(methodName + "PHOTO", ex);
                                throw;
                            }
                        }
                        GC.Collect();
                        // The draw response runs first. Processing then continues into the action
                        // lookup with the restored type, status and action.
                        if (e.JMAction == PhotoDrawInternalActionName)
                        {
                            onPhotoDrawResponse_(sender);
                        }
                    }

                    TStatusStackAction action = null;

                    // If we don't get an Action from the underlying view, try, pick one if its 'novel'
                    if (string.IsNullOrEmpty(e.JMType))
                    {
                        // With no type, only actions that do not come from the StatusStack can
                        // match, and they match by action name alone. The first match wins.
                        var pa = potentialActions.Where(a => (a.Action.name == e.JMAction)
                            && ((a.Source == PotentialActionSource.Profile) || (a.Source == PotentialActionSource.Static) || (a.Source == PotentialActionSource.DynamicOrHCLPageAction))
                        ).FirstOrDefault();
                        if (pa != null)
                        {
                            action = pa.Action;
                        }
                        Thing thingToUse = null;
                        if (action == null && !string.IsNullOrEmpty(e.JMAction))
                        {
                            bool gotHiddenAction = false;
                            // An action not found among the potential actions may still be
                            // resolved by the page as a hidden action, which can also supply the
                            // thing to use. When the page supplies nothing, the main thing is
                            // used.
                            onGetHiddenAction_(sender, e.JMAction, ref action, ref thingToUse, ref gotHiddenAction);
                            if (!gotHiddenAction)
                            {
                                thingToUse = mainThing;
                            }
                        }
                        else
                        {
                            thingToUse = mainThing;
                        }

                        Thing thingToDealWith = null;
                        if (action != null)
                        {
                            List<UIDSTrackedControl> TC = null;

                            // With no thing to use, the calculation script still runs, against a
                            // null thing, as item 1 of 1.
                            if (thingToUse == null)
                            {
                                if (ApplyCalculationScript(ref thingToDealWith, action, mainPathItem, 1, 1, false, methodName, ref TC) == false)
                                {
                                }
                            }
                            else
                            {
                                ApplyCalculationScript(ref thingToUse, action, mainPathItem, 1, 1, false, methodName, ref TC);
                            }

                            // The returned back flow is merged with the action's own flow type
                            // before deciding whether this screen stays.
                            e.BackFlowType = MergeBackFlowTypes(e.BackFlowType, action.BackFlowType);
                        }

                        // Finish
                        if (HandleBackFlowInOnActivityResult(page, e.BackFlowType, jmScreenType, jm5FormStartArgs.ThisProcess, OnJM5FormClose_, onScreenWillBackOut_))
                        {
                            onDoRefresh_(sender);
                            return;
                        }
                    }
                    else
                    {
                        // With a type present, the action is looked up in the StatusStack by type,
                        // status and action.
                        action = SingletonSharedData.Instance.StatusStack.FindAction(e.JMType, e.JMStatus, e.JMAction, true);
                        List<UIDSTrackedControl> TC = null;

                        List<ThingWithPath> thingsWithPaths = new List<ThingWithPath>();
                        // The page supplies either its single main thing or its selected things,
                        // depending on multi-select. Both handlers may also replace mainThing and
                        // mainPathItem.
                        if (!multiSelect_)
                        {
                            onGetSingleMainThing_(sender, ref thingsWithPaths, ref mainThing, ref mainPathItem);
                        }
                        else
                        {
                            onGetMultipleSelectedThings_(sender, ref thingsWithPaths, ref mainThing, ref mainPathItem);
                        }

                        if (thingsWithPaths.Count > 0)
                        {
                            // ti is a one-based running index across every path item of every
                            // thing, and the multi flag is set when tc is above 1. The calculation
                            // script receives both, so it can tell the last item.
                            int tc = ThingHelper.Count(ref thingsWithPaths);
                            int ti = 0;
                            foreach (var twp in thingsWithPaths)
                            {
                                foreach (var pi in twp.Items)
                                {
                                    ti = ti + 1;
                                    ApplyCalculationScript(ref twp.thing, action, pi, ti, tc, (tc > 1), methodName, ref TC);
                                }
                            }
                        }

                        e.BackFlowType = MergeBackFlowTypes(e.BackFlowType, action.BackFlowType);

                        // Finish
                        if (HandleBackFlowInOnActivityResult(page, e.BackFlowType, jmScreenType, jm5FormStartArgs.ThisProcess, OnJM5FormClose_, onScreenWillBackOut_))
                        {
                            onDoRefresh_(sender);
                            return;
                        }
                    }
                }
                else if (e.FromProcess == JMProcess.Photomaybe)
                {
                    // A cancelled photo only restores the saved values. No action is run, and the
                    // page's timer and screen-transition clicks, blocked when the photo started,
                    // are allowed again.
                    e.JMType = SingletonSharedData.Instance.GVC("PHOTO_JMTYPE", "");
                    e.JMStatus = SingletonSharedData.Instance.GVC("PHOTO_JMSTATUS", "");
                    e.JMAction = SingletonSharedData.Instance.GVC("PHOTO_JMACTION", "");
                    e.BackFlowType = (StatusStackBackFlowType)Convert.ToInt32(SingletonSharedData.Instance.GVC("PHOTO_BACKFLOWTYPE", "") ?? Convert.ToString(0));
                    if (page is CalvoVia.Views.JMBasePage) { (page as CalvoVia.Views.JMBasePage).PreventTimerAndScreenTransitionButtonClicks = false; }
                }
                else if (HandleCancelInOnActivityResult(page, e.BackFlowType, jmScreenType, jm5FormStartArgs.ThisProcess, OnJM5FormClose_, onScreenWillBackOut_))
                {
                    if (page is CalvoVia.Views.JMBasePage) { (page as CalvoVia.Views.JMBasePage).PreventTimerAndScreenTransitionButtonClicks = false; }
                    // Lets going back some number of screens
                    onDoRefresh_(sender);
                    return;
                }
            }
            else if (e.FromProcess == JMProcess.Break)
            {
                // A Break screen closed with OK only refreshes this screen; its back flow is not
                // evaluated.
                if (e.ResultIsOK)
                {
                    onDoRefresh_(sender);
                    return;
                }
                else if (HandleCancelInOnActivityResult(page, e.BackFlowType, jmScreenType, jm5FormStartArgs.ThisProcess, OnJM5FormClose_, onScreenWillBackOut_))
                {
                    if (page is CalvoVia.Views.JMBasePage) { (page as CalvoVia.Views.JMBasePage).PreventTimerAndScreenTransitionButtonClicks = false; }
                    // User just press Cancel/Back/BackArrow lets go back some number of screens
                    onDoRefresh_(sender);
                    return;
                }
            }
        }
        #endregion OnActivityResult

        #region ValidateAndActionList

        /// <summary>
        /// Test to see if the first Thing passed in meets its validation condition(s) and back out if it doesn't, optionally asking the user if they would like to bypass
        /// </summary>
        /// <param name="page">The calling UI screen</param>
        /// <param name="jm5FormStartArgs">type and list related artifacts passed from the action handlers</param>
        /// <param name="OnJM5FormClose">A climb the Navigation Stack once done event</param>
        /// <param name="OnReceiveJM5FormClose_">The method to be raised to interpret the results of commands executed as String arrays of Action Strings.</param>
        /// <param name="OnResValidationFailed_">Method to raise if one or more items failed validation, but the user did not wish to continue</param>
        /// <param name="OnResReloadList_">Method to raise on returning from an action if the page needs to be redisplayed after the back is complete</param>
        /// <param name="OnResStartedScreen_">Method to raise that indicates that the action started a new screen or a photo</param>
        /// <param name="onScreenWillBackOut_">Method to raise just prior to going back a number of screens</param>
        /// <param name="TrackedControls_">Ordered List of Tracked Controls to track what other ones they may be linked to - Passed aproximately once per user's tap.</param>
        public static void ValidateFirstAndDoActionAgainstList(
            Page page, JM5FormStartArgs jm5FormStartArgs,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormResultEventHandler OnReceiveJM5FormClose_,
            EventHandler OnResValidationFailed_, EventHandler OnResReloadList_,
            EventHandler OnResStartedScreen_, JM5FormCloseReceivedWillBackOutEventHandler onScreenWillBackOut_,
            ref List<UIDSTrackedControl> TrackedControls_,
            List<ThingToValidateAndActionItem> actionThingItems
            )
        {
            // Only the first item is validated, and if it passes, every item is actioned.
            // actionThingItems must hold at least one item. MeetsValidation clears the
            // VALIDATION_* variables before the script runs, so the title, message and style read
            // below come only from this validation.
            if (!StatusStackHelper.MeetsValidation(actionThingItems[0].thing, actionThingItems[0].pathItem,
                actionThingItems[0].action.ScriptValidation, actionThingItems[0].thingIndex, actionThingItems[0].thingCount, actionThingItems[0].multi, actionThingItems[0].methodName + ":MeetsValidation()"))
            {
                // The sub-thing didn't pass the validation test
                var localTrackedControls = TrackedControls_;
                var validationTitle = SingletonSharedData.Instance.GVC("VALIDATION_TITLE", "");
                var validationMessage = SingletonSharedData.Instance.GVC("VALIDATION_MESSAGE", "");
                // With style YESNO the user may override a failed validation: Yes actions every
                // item anyway, and No raises the validation-failed handler.
                if (SingletonSharedData.Instance.GVC("VALIDATION_STYLE", "").ToUpper() == "YESNO")
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (await page.DisplayAlert((!string.IsNullOrEmpty(validationTitle) ? validationTitle : "Validation"),
                            (!string.IsNullOrEmpty(validationMessage) ? validationMessage : "Incorrect values"), "Yes", "No"))
                        {
                            DoTheActionAgainstList(page, jm5FormStartArgs, OnJM5FormClose, OnReceiveJM5FormClose_, OnResReloadList_, OnResStartedScreen_, onScreenWillBackOut_,
                                ref localTrackedControls, actionThingItems);
                        }
                        else
                        {
                            OnResValidationFailed_(page, EventArgs.Empty);
                        }
                        return;
                    });
                }
                else
                {
                        // For any other style the alert is not awaited, so the failed handler runs
                        // while the alert is still showing.
                        page.DisplayAlert((!string.IsNullOrEmpty(validationTitle) ? validationTitle : "Validation"),
                            (!string.IsNullOrEmpty(validationMessage) ? validationMessage : "Incorrect values"), "OK");
                    OnResValidationFailed_(page, EventArgs.Empty);
                }
            }
            else
            {
                DoTheActionAgainstList(page, jm5FormStartArgs, OnJM5FormClose, OnReceiveJM5FormClose_, OnResReloadList_, OnResStartedScreen_, onScreenWillBackOut_,
                    ref TrackedControls_, actionThingItems);
            }
        }

        /// <summary>
        /// Work methods to connect into that must perform the selected action (page navigation) against one or more things
        /// </summary>
        /// <param name="page">The calling UI screen</param>
        /// <param name="jm5FormStartArgs">type and list related artifacts passed from the action handlers</param>
        /// <param name="OnJM5FormClose">A climb the Navigation Stack once done event</param>
        /// <param name="OnReceiveJM5FormClose_">The method to be raised to interpret the results of commands executed as String arrays of Action Strings.</param>
        /// <param name="OnResReloadList_">Method to raise on returning from an action if the page needs to be redisplayed after the back is complete</param>
        /// <param name="OnResStartedScreen_">Method to raise that indicates that the action started a new screen or a photo</param>
        /// <param name="onScreenWillBackOut_">Method to raise just prior to going back a number of screens</param>
        /// <param name="TrackedControls_">Ordered List of Tracked Controls to track what other ones they may be linked to - Passed aproximately once per user's tap.</param>
        private static void DoTheActionAgainstList(
            Page page, JM5FormStartArgs jm5FormStartArgs,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormResultEventHandler OnReceiveJM5FormClose_,
            EventHandler OnResReloadList_, EventHandler OnResStartedScreen_, JM5FormCloseReceivedWillBackOutEventHandler onScreenWillBackOut_,
            ref List<UIDSTrackedControl> TrackedControls_,
            List<ThingToValidateAndActionItem> actionThingItems
            )
        {
            // Items are actioned in order. Each call may raise the reload or started-screen
            // handler, but a screen is only opened when an item's index equals its count.
            foreach (var itemTVAAI in actionThingItems)
            {
                DoTheActionAgainstSingleThing(page, jm5FormStartArgs, OnJM5FormClose, OnReceiveJM5FormClose_, OnResReloadList_, OnResStartedScreen_, onScreenWillBackOut_,
                ref TrackedControls_, itemTVAAI);
            }
        }


        /// <summary>
        /// Deals with all instances of actioning things from one or more things list
        /// </summary>
        /// <param name="page">The calling page</param>
        /// <param name="jm5FormStartArgs">The started arguments of the passed in</param>
        /// <param name="OnReceiveJM5FormClose_">The event handler to be fired on the screen that triggered the action were going back to</param>
        /// <param name="OnReloadList_">The event handler to execute in the list page from which the action(s) was/were performed.</param>
        /// <param name="OnStartedScreen_">The event handler to execute on the screen that triggered the action(s) validation to indicate that a new screen as been started so hide the list</param>
        /// <param name="onScreenWillBackOut_">The event handler to execute on the screen that triggered the action(s) to indicate that a the screen is possibly about the be backedout of</param>
        /// <param name="TrackedControls_">The tracked controls (empty list passed in) are filled (if applicable) and returned for each thing in the loop</param>
        private static void DoTheActionAgainstSingleThing(
            Page page, JM5FormStartArgs jm5FormStartArgs,
            JM5FormResultEventHandler OnJM5FormClose, JM5FormResultEventHandler OnReceiveJM5FormClose_,
            EventHandler OnResReloadList_, EventHandler OnResStartedScreen_, JM5FormCloseReceivedWillBackOutEventHandler onScreenWillBackOut_,
            ref List<UIDSTrackedControl> TrackedControls_,
            ThingToValidateAndActionItem item_
            )
        {
            // The thing and action are deep-copied so that scripts, or the ref parameters of
            // ActionAgainstSingleThing, cannot change the caller's items.
            var thing_ = Thing.DeepCopy(item_.thing);
            var action_ = TStatusStackAction.DeepCopy(item_.action);
            var ret = ActionAgainstSingleThing(page, ref thing_, ref action_, item_.pathItem, item_.thingIndex, item_.thingCount, item_.multi, item_.methodName, ref TrackedControls_,
                item_.jmTypeForward, item_.jmStatusForward, item_.jmActionForward,
                item_.jmTypeBack, item_.jmStatusBack, item_.jmActionBack, jm5FormStartArgs.ThisProcess,
                onScreenWillBackOut_,
                OnJM5FormClose, OnReceiveJM5FormClose_);
            // Reload reloads the list. OK and Finish need nothing further here, because Finish has
            // already raised the close event.
            if (ret == StatusStackHelper.RunStatusStackActionResultType.Reload)
            {
                OnResReloadList_(page, EventArgs.Empty);
                return;
            }
            else if ((ret == StatusStackHelper.RunStatusStackActionResultType.StartedNewScreen)
                || (ret == StatusStackHelper.RunStatusStackActionResultType.StartedPhoto))
            {
                // Tell this page to be ready for when we return from (takePhoto) or (define an entity as a form or dynamic entry)
                if (page is CalvoVia.Views.JMBasePage) { (page as CalvoVia.Views.JMBasePage).PreventTimerAndScreenTransitionButtonClicks = true; }
                OnResStartedScreen_(page, EventArgs.Empty);
                return;
            }
        }

        #endregion ValidateAndActionList

        #endregion 'Process' Methods

        /// <summary>
        /// The reserved action name that marks the photo-draw capture. It is compared both when
        /// starting the action and when its result is received.
        /// </summary>
        public static string PhotoDrawInternalActionName = "***PHOTODRAW***";
    }
}
