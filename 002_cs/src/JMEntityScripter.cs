/*
 * Exposes two JSON trees to the script language of JMScripterBase by overriding its field,
 * temp-field, instance, variable and function hooks: the entity tree, written "*" in the usage
 * texts, and the local data tree, written "~". Reads and writes go through TCoreRoutines path
 * lookups on whichever tree a call selects. In ValidateOnly mode, reads are answered from a
 * per-instance cache, the OnRequestEntityFieldValue event or a "123" placeholder, and writes
 * return at once. HandleFunction adds node commands and BL_ commands that merge, format and total
 * scannable-item lists by round-tripping JSON through typed lists. The static RunScript drives
 * ParseScriptLine over a list of lines with GOSUB and try stacks, reporting line numbers and
 * errors through the shared variable dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.ScriptLibrary
{
    /// <summary>
    /// Holds one script run's trees and prompt cache. Use the three- or five-argument constructor,
    /// or call Initialise after the parameterless one, before any hook runs; until then
    /// FakeFieldValues is null and a ValidateOnly lookup has no cache to read.
    /// </summary>
    public class JMEntityScripter : JMScripterBase
    {
        /// <summary>
        /// Starts with an empty delegate, so it can be raised with no subscribers attached.
        /// Initialise adds the caller's handler with +=, so passing the same handler to two
        /// Initialise calls subscribes it twice.
        /// </summary>
        public event EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue = delegate { };

        /// <summary>
        /// The entity tree, chosen when a command's isTempField argument reads false. It is the
        /// same object the caller passed in, so edits made through it change the caller's tree.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken dynEntity = null;
        /// <summary>
        /// The local data tree, chosen when isTempField reads true. It is also shared with the
        /// caller rather than copied.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject dynEntityVars = null;
        /// <summary>
        /// Answers given during ValidateOnly runs, keyed by navigation path. Instance lookups add a
        /// fixed prefix to the key; field and temp-field lookups use the bare path, so the first
        /// answer for a path is reused by both.
        /// </summary>
        public Dictionary<string, string> FakeFieldValues = null;

        /// <summary>
        /// Leaves every field null; Initialise must follow before the scripter is used.
        /// </summary>
        public JMEntityScripter()
        {
            
        }
        /// <summary>
        /// Attaches no event handlers. The ref parameters only pass the current objects in:
        /// reassigning the caller's variables later does not reach the scripter, but changes to the
        /// shared objects do.
        /// </summary>
        public JMEntityScripter(
            ref Newtonsoft.Json.Linq.JToken dynEntity,
            ref Newtonsoft.Json.Linq.JObject dynEntityVars_,
            ref Dictionary<string, string> GlobalVariableCache_)
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();
            Initialise(ref dynEntity, ref dynEntityVars_, ref GlobalVariableCache_, null, null);
        }
        /// <summary>
        /// Same as the three-argument form but also subscribes the given field-value and logging
        /// handlers; either handler may be null and is then skipped.
        /// </summary>
        public JMEntityScripter( 
            ref Newtonsoft.Json.Linq.JToken dynEntity_,
            ref Newtonsoft.Json.Linq.JObject dynEntityVars_,
            ref Dictionary<string, string> GlobalVariableCache_,
            System.EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_,
            System.EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_ )
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();
            Initialise(ref dynEntity_, ref dynEntityVars_, ref GlobalVariableCache_, OnRequestEntityFieldValue_, OnScriptLogging_ );
        }
        /// <summary>
        /// Sets up the object and can be called again to reuse it. Each call swaps in fresh, empty
        /// caches, so earlier prompt answers and local-only variables are dropped.
        /// </summary>
        public void Initialise(
            ref Newtonsoft.Json.Linq.JToken dynEntity_,
            ref Newtonsoft.Json.Linq.JObject dynEntityVars_,
            ref Dictionary<string, string> GlobalVariableCache_,
            System.EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_,
            System.EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_ )
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();
            dynEntity = dynEntity_;
            dynEntityVars = dynEntityVars_;
            this.GlobalVariableCache = GlobalVariableCache_;

            // Null handlers are skipped because adding null to an event changes nothing, and the
            // checks keep the intent explicit.
            if (OnRequestEntityFieldValue_ != null)
                OnRequestEntityFieldValue += OnRequestEntityFieldValue_;
            if (OnScriptLogging_ != null)
                OnScriptLogging += OnScriptLogging_;
            
            // Clears RESULT in the caller's dictionary, so a value left from an earlier run is not
            // mistaken for this run's result. The dictionary must therefore not be null.
            GlobalVariableCache[ "RESULT"] = "";
        }        

        /// <summary>
        /// Returns the 1-based position of the node at navPath_ within its enclosing array as a
        /// string, or "" when the node is missing or not inside an array. For "Stops[2]", the found
        /// object sits in an array at index 1, so the result is "2".
        /// </summary>
        protected override string HandleFieldInstance(string navPath_)
        {
            string rs = "";

            if (ValidateOnly)
                return HandleFieldInstance_Prompt(navPath_);

            // Looks the path up in the entity tree only; there is no temp-field variant of
            // Instance.
            Newtonsoft.Json.Linq.JToken fi = TCoreRoutines.FindNode(dynEntity, navPath_);
            if (fi != null)
            {
                // has to be within an array
                if (fi.Parent is Newtonsoft.Json.Linq.JArray)
                    rs = Convert.ToString(((Newtonsoft.Json.Linq.JArray)fi.Parent).IndexOf(fi) + 1);
                else
                    if (fi.Parent.Parent is Newtonsoft.Json.Linq.JArray)
                    rs = Convert.ToString(((Newtonsoft.Json.Linq.JArray)fi.Parent.Parent).IndexOf(fi.Parent) + 1);
            }
            else
                rs = "";

            return rs;
        }
        /// <summary>
        /// ValidateOnly answer for Instance: a cached value, else the subscriber's answer (which is
        /// then cached), else "123".
        /// </summary>
        private string HandleFieldInstance_Prompt(string navPath_)
        {
            // Keeps instance answers apart from field answers for the same path in the shared
            // cache.
            const string PFX = "{[(Instance)]}_";
            string rs = "123";

            // On a miss, TryGetValue writes null into rs, overwriting the "123" it started with.
            if (FakeFieldValues.TryGetValue(PFX + navPath_, out rs))
                return rs;
            else
                if (OnRequestEntityFieldValue != null)
            {   // a subscriber
                // Resets the default after TryGetValue nulled it. The event args get rs by ref
                // with kind 'I'; whatever rs holds afterwards is cached and returned.
                rs = "123";
                OnRequestEntityFieldValue(this, new TOnRequestEntityFieldValue(navPath_, 'I', ref rs));
                // cache whatever the sub decided
                FakeFieldValues[PFX + navPath_] = rs;
                return rs;
            }
            else
            {   // nobody home
                return "123";
            }
        }

        /// <summary>
        /// Reads the entity tree, or the ValidateOnly prompt, via GetFieldValue.
        /// </summary>
        protected override string HandleField(string navPath_)
        {
            return GetFieldValue(navPath_);
        }
        /// <summary>
        /// ValidateOnly answer for Field. It works like the instance prompt, but uses the bare path
        /// as key and kind 'F'.
        /// </summary>
        private string HandleFieldValue_Prompt(string navPath_)
        {
            string rs = "123";

            if (FakeFieldValues.TryGetValue(navPath_, out rs))
                return rs;
            else
                if (OnRequestEntityFieldValue != null)
            {   // a subscriber
                // TryGetValue has just set rs to null, so the placeholder is put back before the
                // args take it by ref.
                rs = "123";
                OnRequestEntityFieldValue(this, new TOnRequestEntityFieldValue(navPath_, 'F', ref rs));

                // cache whatever the sub decided
                FakeFieldValues[navPath_] = rs;
                return rs;
            }
            else
            {   // nobody home
                return "123";
            }
        }
        /// <summary>
        /// Returns the string value at navPath_ in the entity tree, or "" when the path finds
        /// nothing. In Json.NET, casting an object or array token to string throws, so the path
        /// must end at a value.
        /// </summary>
        protected string GetFieldValue(string navPath_)
        {
            string rs = "";

            if (ValidateOnly)
                return HandleFieldValue_Prompt(navPath_);

            Newtonsoft.Json.Linq.JToken fi = TCoreRoutines.FindNode(dynEntity, navPath_);
            if (fi != null)
                rs = (string)fi;
            else
                rs = "";

            return rs;
        }
        /// <summary>
        /// Writes value as a string property in the entity tree. The argument carries the node path
        /// and property name joined by ':' (or '|' when no ':' is present), e.g. "Goods[2]:Weight"
        /// gives node "Goods[2]" and property "Weight". It is skipped entirely in ValidateOnly
        /// mode.
        /// </summary>
        protected override void SetFieldValue(string navPathAndEncodedPropertyName_, string value)
        {
            if (ValidateOnly)
                return;

            // find the property path and the actual property name
            int n = navPathAndEncodedPropertyName_.IndexOf(":");
            if (n == -1)
                // by this stage should not be using dodgy '|' any more
                n = navPathAndEncodedPropertyName_.IndexOf("|");
            if (n == -1)
            {
                throw new Exception("Setting Field requires property name like \"*path.bits[2].this:propname\"");
            }
            // Splitting at the first separator means the node path itself must not contain ':';
            // the property name may.
            string navp = navPathAndEncodedPropertyName_.Substring(0, n);
            string propName = navPathAndEncodedPropertyName_.Remove(0, n + 1);

            // How the node is found and whether a missing property is created is left to
            // SetStringProperty.
            TCoreRoutines.SetStringProperty(dynEntity, navp, propName, value);
        }

        /// <summary>
        /// Reads the local data tree, or the ValidateOnly prompt, via GetTempFieldValue.
        /// </summary>
        protected override string HandleTempField(string navPath_)
        {
            return GetTempFieldValue(navPath_);
        }
        /// <summary>
        /// ValidateOnly answer for TempField, with kind '~'. It shares unprefixed keys with the
        /// field prompt.
        /// </summary>
        private string HandleTempFieldValue_Prompt(string navPath_)
        {
            string rs = "123";

            if (FakeFieldValues.TryGetValue(navPath_, out rs))
                return rs;
            else
                if (OnRequestEntityFieldValue != null)
            {   // a subscriber
                rs = "123";
                OnRequestEntityFieldValue(this, new TOnRequestEntityFieldValue(navPath_, '~', ref rs));

                // cache whatever the sub decided
                FakeFieldValues[navPath_] = rs;
                return rs;
            }
            else
            {   // nobody home
                return "123";
            }
        }
        /// <summary>
        /// Mirror of GetFieldValue on the local data tree: the string value at the path, or "" when
        /// nothing is found.
        /// </summary>
        protected string GetTempFieldValue(string navPath_)
        {
            string rs = "";

            if (ValidateOnly)
                return HandleTempFieldValue_Prompt(navPath_);

            Newtonsoft.Json.Linq.JToken fi = TCoreRoutines.FindNode(dynEntityVars, navPath_);
            if (fi != null)
                rs = (string)fi;
            else
                rs = "";

            return rs;
        }
        /// <summary>
        /// Mirror of SetFieldValue on the local data tree, using the same "path:propname" format
        /// and the same ValidateOnly skip.
        /// </summary>
        protected override void SetTempFieldValue(string navPathAndEncodedPropertyName_, string value)
        {
            if (ValidateOnly)
                return;

            // find the property path and the actual property name
            int n = navPathAndEncodedPropertyName_.IndexOf(":");
            if (n == -1)
                // by this stage should not be using dodgy '|' any more
                n = navPathAndEncodedPropertyName_.IndexOf("|");
            if (n == -1)
            {
                throw new Exception("Setting Temp Field requires property name like \"*path.bits[2].this:propname\"");
            }
            string navp = navPathAndEncodedPropertyName_.Substring(0, n);
            string propName = navPathAndEncodedPropertyName_.Remove(0, n + 1);

            TCoreRoutines.SetStringProperty(dynEntityVars, navp, propName, value);
        }

        /// <summary>
        /// Adds built-in variable names, compared case-insensitively through ToLower, before
        /// falling back to the base class. hasthing/hasdata and haslocal report whether each tree
        /// is present; the debug names return indented JSON or key = value listings, and "" when
        /// the source is null.
        /// </summary>
        protected override string HandleVariable(string varname)
        {
            string rs = "";

            // Uses the non-short-circuit |, so both comparisons run; with plain bool operands the
            // result is the same as ||.
            if (varname.ToLower() == "hasthing" | varname.ToLower() == "hasdata")
                rs = TCoreRoutines.AsString(dynEntity != null);
            else
                if (varname.ToLower() == "haslocal")
                rs = TCoreRoutines.AsString(dynEntityVars != null);

            else if (varname.ToLower() == "debugthing")
            {
                if (dynEntity != null)
                    rs = Newtonsoft.Json.JsonConvert.SerializeObject(dynEntity, Newtonsoft.Json.Formatting.Indented) + "\r\n\r\n";
            }
            else
                if (varname.ToLower() == "debuglocal" | varname.ToLower() == "debugthinglocal")
            {
                if (dynEntityVars != null)
                    rs = Newtonsoft.Json.JsonConvert.SerializeObject(dynEntityVars, Newtonsoft.Json.Formatting.Indented) + "\r\n\r\n";
            }
            else
                    if (varname.ToLower() == "debugvars")
            {
                // Lists every global variable, one per line. A value of 201 characters or more is
                // replaced by " ** > 200 **", and an empty or null value prints as "(null)".
                if (GlobalVariableCache != null)
                    foreach (var item in GlobalVariableCache)
                        rs += item.Key + " = " + (!String.IsNullOrEmpty(item.Value) ? (item.Value.Length <= 200 ? item.Value : " ** > 200 **") : "(null)") + "\r\n";
            }
            else
                        if (varname.ToLower() == "debuglocalvars")
            {
                if (LocalOnlyVariables != null)
                    foreach (var item in LocalOnlyVariables)
                        rs += item.Key + " = " + (!String.IsNullOrEmpty(item.Value) ? (item.Value.Length <= 200 ? item.Value : " ** > 200 **") : "(null)") + "\r\n";
            }
            else

                rs = base.HandleVariable(varname);

            return rs;
        }

        /// <summary>
        /// Dispatches script functions by upper-cased name; unknown names go to the base class.
        /// Each branch passes Chk its allowed parameter count range and usage text. Most node
        /// commands take an isTempField first argument read through AsBool, selecting the local
        /// tree when true and the entity tree when false. Failures are rethrown as the usage text
        /// plus the inner message.
        /// </summary>
        protected override string HandleFunction(string cmd, ref List<String> params_)
        {
            string rs = "";
            // Matching is case-insensitive for names: "field", "Field" and "FIELD" all reach the
            // first branch.
            string strCmd = cmd.ToUpper();
            string params0 = "";
            int n = 0;

            // Field, TempField and Instance forward to the same hooks the script's own field
            // syntax reaches, so ValidateOnly prompting applies to them too.
            if (strCmd == "FIELD")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Field( \"Goods[2].Weight\" )");
                rs = HandleField(params_[0]);
            }
            else
                if (strCmd == "TEMPFIELD")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: TempField( \"Stops[2].ScanTypesDone\" )");
                rs = HandleTempField(params_[0]);
            }
            else
                    if (strCmd == "INSTANCE")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: Instance( \"Stops[2]\" )");
                rs = HandleFieldInstance(params_[0]);
            }
            else
                    if (strCmd == "HASTHING" | strCmd == "HASDATA")
            {
                // One parameter is required even though it is ignored; only the presence of the
                // entity tree decides the result.
                Chk(cmd, 1, 1, ref params_, "Usage: HasThing( \"not used\" )");
                if (dynEntity != null)
                    rs = "true";
                else
                    rs = "false";
            }
            else
                    if (strCmd == "COMBINEFIELDPATH" | strCmd == "COMBINEFIELDPATHS" | strCmd == "ABSOLUTEPATHFROM")
            {
                Chk(cmd, 2, 2, ref params_, "Usage: CombineFieldPaths( \"\\job.stops[2].suburb\", \"..\\..\\stops[1].suburb\" )");

                rs = TCoreRoutines.AbsolutePathFrom(params_[0], params_[1]);
            }
            else
                    if (strCmd == "CREATEARRAY")
            {
                // Returns "true" or "false" as reported by TCoreRoutines.CreateArray for the
                // chosen tree. Note that the usage example shows only two of the three required
                // arguments.
                Chk(cmd, 3, 3, ref params_, "Usage: CreateArray( isTempField (true = in ~, false = in *), quotedPathWithoutStar, arrayName) e.g. CreateArray( \"yes\", \"delivery\" \"scantypesused\" )");
                try
                {
                    // AsBool decides how text such as "yes" or "true" maps to a tree; the false
                    // branch uses the entity tree.
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        if (TCoreRoutines.CreateArray(dynEntityVars, params_[1], params_[2]))
                            rs = "true";
                        else
                            rs = "false";
                    }
                    else
                    {
                        if (TCoreRoutines.CreateArray(dynEntity, params_[1], params_[2]))
                            rs = "true";
                        else
                            rs = "false";
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: CreateArray( isTempField (true = in ~, false = in *), quotedPathWithoutStar, arrayName) e.g. CreateArray( \"yes\", \"delivery\" \"scantypesused\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "ADDARRAYITEM")
            {
                Chk(cmd, 2, 2, ref params_, "Usage: AddArrayItem( isTempField (true = in ~, false = in *), quotedArrayPathWithoutStar) e.g. AddArrayItem( \"yes\", \"delivery.scantypesused\" ) returns 1 based index");

                try
                {
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        // The value from AddArrayItem is shifted by one before it is returned, so
                        // a returned 0 becomes "1", matching the 1-based index promised in the
                        // usage text.
                        rs = Convert.ToString(TCoreRoutines.AddArrayItem(dynEntityVars, params_[1]) + 1);
                    }
                    else
                    {
                        rs = Convert.ToString(TCoreRoutines.AddArrayItem(dynEntity, params_[1]) + 1);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddArrayItem( isTempField (true = in ~, false = in *), quotedArrayPathWithoutStar) e.g. AddArrayItem( \"yes\", \"delivery.scantypesused\" )  returns 1 based index\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "ADDOBJECT")
            {
                Chk(cmd, 3, 3, ref params_, "Usage: AddObject( isTempField (true = in ~, false = in *), quotedPathWithoutStar, name) e.g. AddObject( \"yes\", \"delivery\", \"scantypesused\" )  returns 1 based index");

                try
                {
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        rs = Convert.ToString(TCoreRoutines.AddObject(dynEntityVars, params_[1], params_[2]) + 1);
                    }
                    else
                    {
                        rs = Convert.ToString(TCoreRoutines.AddObject(dynEntity, params_[1], params_[2]) + 1);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: AddObject( isTempField (true = in ~, false = in *), quotedPathWithoutStar, name) e.g. AddObject( \"yes\", \"delivery\", \"scantypesused\" )  returns 1 based index\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "COUNT" | strCmd == "ARRAYCOUNT")
            {
                Chk(cmd, 2, 2, ref params_, "Usage: Count( isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. ArrayCount( \"yes\", \"delivery.scantypesused\" )");

                try
                {
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        rs = Convert.ToString(TCoreRoutines.Count(dynEntityVars, params_[1]));
                    }
                    else
                    {
                        rs = Convert.ToString(TCoreRoutines.Count(dynEntity, params_[1]));
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Count( isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. ArrayCount( \"yes\", \"delivery.scantypesused\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "DELETENODE")
            {
                // Removes the node at the path and returns "true", including when the path finds
                // nothing. An exception whose message contains "was out of range" yields "false";
                // any other exception is rethrown with the usage text.
                Chk(cmd, 2, 2, ref params_, "Usage: DeleteNode(isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"true\", \"job.dpts\")");

                try
                {
                    Newtonsoft.Json.Linq.JToken tkn = null;
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        tkn = TCoreRoutines.FindNode(dynEntityVars, params_[1]);
                    }
                    else
                    {
                        tkn = TCoreRoutines.FindNode(dynEntity, params_[1]);
                    }
                    if (tkn != null)
                    {
                        // AncestorsAndSelf starts with the token itself and walks upward. An array
                        // element's parent is the array, so the element itself is removed. A plain
                        // value's parent is a JProperty, so the walk climbs to that property
                        // (whose parent is an object) and removes the whole name/value pair, not
                        // just the value.
                        var xx = tkn.AncestorsAndSelf().Where(j => (j.Parent is Newtonsoft.Json.Linq.JArray) || (j.Parent is Newtonsoft.Json.Linq.JObject)).FirstOrDefault();
                        if (xx != null)
                            xx.Remove();
                    }
                    rs = "true";
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("was out of range"))
                        rs = "false";
                    else
                        throw new Exception("Usage: DeleteNode(isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"true\", \"job.dpts\")\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "GRAFT")
            {
                // Takes a source path in one tree and an existing destination object path in
                // either tree, and returns Graft's integer result as text. If the source is
                // missing, it returns "-1".
                Chk(cmd, 4, 4, ref params_, "Usage: Graft(SourceIsTempField, SourcePath, DestIsTempField, DestParent e.g. (\"true\", \"stops[1]\", \"true\", \"newstop\") - will copy the children from stops[1] to the EXISTING object newstop (i.e you must create that 1st)");

                // -1 stays as the result when the source path finds nothing, since Graft is then
                // never called.
                n = -1;
                try
                {
                    Newtonsoft.Json.Linq.JToken src = null;
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        src = TCoreRoutines.FindNode(dynEntityVars, params_[1]);
                    }
                    else
                    {
                        src = TCoreRoutines.FindNode(dynEntity, params_[1]);
                    }
                    if (src != null)
                    {
                        Newtonsoft.Json.Linq.JToken tok_ = src;
                        if (tok_ != null)
                        {
                            if (TCoreRoutines.AsBool(params_[2]))
                            {
                                n = TCoreRoutines.Graft(dynEntityVars, params_[3], tok_);
                            }
                            else
                            {
                                n = TCoreRoutines.Graft(dynEntity, params_[3], tok_);
                            }
                        }
                    }
                    rs = Convert.ToString(n);
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: Graft(SourceIsTempField, SourcePath, DestIsTempField, DestParent e.g. (\"true\", \"stops[1]\", \"true\", \"newstop\") - will copy the children from stops[1] to the EXISTING object newstop (i.e you must create that 1st) \r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "BL_ITEMS" | strCmd == "BL_INITITEMS" |
                        strCmd == "BL_UPDATEEXPECTEDITEMS" | strCmd == "BL_OVERWRITEITEMSACTUAL" |
                        strCmd == "BL_CLEARITEMSACTUAL" | strCmd == "BL_ADDITEMSACTUAL")
            {
                // Merges the source item array(s) into a destination item array, matching by id
                // (or by PartsHash with MATCHBYPARTS), then writes the whole merged array back in
                // place of the destination. An optional fifth parameter carries style flags. The
                // command name chooses the extra flags added: BL_ITEMS, BL_INITITEMS and
                // BL_UPDATEEXPECTEDITEMS add none.
                Chk(cmd, 4, 5, ref params_, "Usage: BL_INITITEMS( SourceisTempField, SourceFullPath, DestIsTempField, DestFullPath, [Style e.g. ITEM_M0 or ITEM_M1 for pallet management, blank (or missing) for Redgum) (true = in ~, false = in *) e.g. BL_INITITEMS( \"no\", \"\\main.stops[1].puitems\", \"yes\", \"\\stops[1].blpuitems\" )");

                try
                {
                    // Flags are tested with Contains on one string. Wrapping the style in pipes
                    // lets tests such as "|MATCHBYPARTS|" match whole tokens; a style
                    // "matchbyparts" becomes "|MATCHBYPARTS|".
                    string compStyle = "";
                    if (params_.Count >= 5)
                        compStyle = "|" + params_[4].ToUpper() + "|";

                    Newtonsoft.Json.Linq.JToken src = null;
                    Newtonsoft.Json.Linq.JToken src1 = null;
                    // The command adds its flags after the style. BL_OVERWRITEITEMSACTUAL with
                    // style "item_m1" gives "|ITEM_M1||OVERWRITEACTUAL|NOEXPQTY|"; with no fifth
                    // parameter it gives "|OVERWRITEACTUAL|NOEXPQTY|".
                    if (strCmd == "BL_OVERWRITEITEMSACTUAL")
                        compStyle += "|OVERWRITEACTUAL|NOEXPQTY|";
                    if (strCmd == "BL_CLEARITEMSACTUAL")
                        compStyle += "|OVERWRITEACTUAL|CLEARACTQTY|";
                    if (strCmd == "BL_ADDITEMSACTUAL")
                        compStyle += "|OVERWRITEACTUAL|ADDACTQTY|";

                    try
                    {
                        // With SRCITEMSM0M1, the source path names a parent whose "itemsm0" and
                        // "itemsm1" children are both read. Any lookup exception here leaves the
                        // sources null, so a missing source merges nothing instead of failing.
                        if (compStyle.Contains("SRCITEMSM0M1"))
                        {
                            if (TCoreRoutines.AsBool(params_[0]))
                            {
                                src = TCoreRoutines.FindNode(dynEntityVars, params_[1] + ".itemsm0");
                                src1 = TCoreRoutines.FindNode(dynEntityVars, params_[1] + ".itemsm1");
                            }
                            else
                            {
                                src = TCoreRoutines.FindNode(dynEntity, params_[1] + ".itemsm0");
                                src1 = TCoreRoutines.FindNode(dynEntity, params_[1] + ".itemsm1");
                            }
                        }
                        else
                        {
                            if (TCoreRoutines.AsBool(params_[0]))
                            {
                                src = TCoreRoutines.FindNode(dynEntityVars, params_[1]);
                            }
                            else
                            {
                                src = TCoreRoutines.FindNode(dynEntity, params_[1]);
                            }
                        }
                    }
                    catch { } // missing shared is OK (handled with null test later)

                    Newtonsoft.Json.Linq.JToken dest = null;
                    if (TCoreRoutines.AsBool(params_[2]))
                    {
                        dest = TCoreRoutines.FindNode(dynEntityVars, params_[3]);
                    }
                    else
                    {
                        dest = TCoreRoutines.FindNode(dynEntity, params_[3]);
                    }
                    // A found source must be a JArray; an object or value aborts the command
                    // before anything is written.
                    if (src != null && !(src is Newtonsoft.Json.Linq.JArray))
                    {
                        throw new Exception("Source should be an array");
                    }
                    if (compStyle.Contains("SRCITEMSM0M1") && src1 != null && !(src1 is Newtonsoft.Json.Linq.JArray))
                    {
                        throw new Exception("Source(2) should be an array");
                    }
                    // create destination if doesnt exist
                    n = params_[3].LastIndexOf('.');
                    // The destination path must contain a dot so it can be split into a parent
                    // path and an array name.
                    if (n == -1)
                        throw new Exception("Destination path is invalid");
                    // For "\stops[1].blpuitems", the parent is "\stops[1]" and the name is
                    // "blpuitems". Both parts are used to create the array if it is missing and to
                    // write the result back at the end.
                    string strDestNavpath2 = params_[3].Remove(n);
                    string strDestNavpath3 = params_[3].Remove(0, n + 1);

                    // A missing destination array is created empty under its parent and then
                    // looked up again, so the merge always starts from an array node.
                    if (dest == null)
                    {
                        if (TCoreRoutines.AsBool(params_[2]))
                        {
                            if (!TCoreRoutines.CreateArray(dynEntityVars, strDestNavpath2, strDestNavpath3))
                                throw new Exception(String.Format("Failed to create [~] destination array [{0}] in path [{1}]", strDestNavpath3, strDestNavpath2));
                        }
                        else
                        {
                            if (!TCoreRoutines.CreateArray(dynEntity, strDestNavpath2, strDestNavpath3))
                                throw new Exception(String.Format("Failed to create [*] destination array [{0}] in path [{1}]", strDestNavpath3, strDestNavpath2));
                        }
                        if (TCoreRoutines.AsBool(params_[2]))
                        {
                            dest = TCoreRoutines.FindNode(dynEntityVars, params_[3]);
                        }
                        else
                        {
                            dest = TCoreRoutines.FindNode(dynEntity, params_[3]);
                        }
                    }

                    // Round-trips the destination through JSON into a typed list. From here on,
                    // lstDest is a detached copy, and nothing reaches the tree until the final
                    // write-back.
                    List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstDest = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(dest), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());

                    // loop through the source, find destination and add 
                    if (src != null || src1 != null)
                    {
                        // Items from itemsm0 come before items from itemsm1, which matters because
                        // matching takes the first destination hit.
                        List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrc = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();

                        if (src != null)
                        {
                            var srcSerial = Newtonsoft.Json.JsonConvert.SerializeObject(src);
                            var srcItems = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(srcSerial, (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                            lstSrc.AddRange(srcItems);
                        }
                        if (src1 != null)
                        {
                            var srcSerial = Newtonsoft.Json.JsonConvert.SerializeObject(src1);
                            var srcItems = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(srcSerial, (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                            lstSrc.AddRange(srcItems);
                        }

                        // ITEM_M0 keeps only unmanaged items and ITEM_M1 keeps only managed ones.
                        // ITEM_M0 is tested first, so a style naming both applies only ITEM_M0.
                        if (compStyle.Contains("ITEM_M0"))
                        {
                            // remove managed pallets
                            for (int j = lstSrc.Count - 1; j >= 0; j--)
                            {
                                // The loop runs backwards so that RemoveAt does not shift
                                // unvisited items into an index already passed.
                                if (lstSrc[j].managed == true)
                                    lstSrc.RemoveAt(j);
                            }
                        }
                        else
                                if (compStyle.Contains("ITEM_M1"))
                        {
                            // remove NOT managed pallets
                            for (int j = lstSrc.Count - 1; j >= 0; j--)
                            {
                                if (lstSrc[j].managed == false)
                                    lstSrc.RemoveAt(j);
                            }
                        }

                        // Each source item either updates the first matching destination item or
                        // is appended as a new item. Destination items no source item matches are
                        // kept unchanged.
                        foreach (var srcitem in lstSrc)
                        {
                            SYREVIA.ScriptLibrary.Models.DMScannableItem destfound = null;
                            // With MATCHBYPARTS, items match by PartsHash; otherwise they match by
                            // id. Only the first match is used, so any further duplicates in the
                            // destination are never updated.
                            if (compStyle.Contains("|MATCHBYPARTS|"))
                                destfound = lstDest.Where(o => o.PartsHash == srcitem.PartsHash).FirstOrDefault();
                            else
                                destfound = lstDest.Where(o => o.id == srcitem.id).FirstOrDefault();
                            if (destfound == null)
                            {
                                // A new item is a deep copy of the source item, so later edits to
                                // it do not touch lstSrc.
                                destfound = SYREVIA.ScriptLibrary.Models.DMScannableItem.DeepCopy(srcitem);
                                if (compStyle.Contains("|ACTUALTOEXP|"))
                                    destfound.expected.FromOther(srcitem.actual);
                                if (destfound.actual == null)
                                    destfound.actual = new SYREVIA.ScriptLibrary.Models.DMMetrics();
                                // For new items, actual is set by exactly one rule.
                                // OVERWRITEACTUAL clears, adds or copies the source actual;
                                // failing that, EXPTOACT copies the source expected; otherwise the
                                // copied actual stays.
                                if (compStyle.Contains("|OVERWRITEACTUAL|"))
                                {
                                    if (compStyle.Contains("|CLEARACTQTY|"))
                                        destfound.actual.ClearQtyWeight();
                                    else if (compStyle.Contains("|ADDACTQTY|"))
                                        destfound.actual.AddQtyWeight(srcitem.actual);
                                    else
                                        destfound.actual.FromOther(srcitem.actual);
                                }
                                else
                                        if (compStyle.Contains("EXPTOACT"))
                                    destfound.actual.FromOther(srcitem.expected);
                                // NOEXPQTY zeroes the expected quantity and weight of a new item
                                // while keeping its other expected fields. Example:
                                // BL_OVERWRITEITEMSACTUAL adds a new item with the scanned actuals
                                // and expected 0 / 0.0.
                                if (compStyle.Contains("NOEXPQTY"))
                                {
                                    destfound.expected.qty = 0;
                                    destfound.expected.weight = 0.0M;
                                }
                                lstDest.Add(destfound);
                            }
                            else
                            {
                                // items already there, update its actuals and expected
                                if (compStyle.Contains("|OVERWRITEACTUAL|"))
                                {
                                    if (compStyle.Contains("|CLEARACTQTY|"))
                                        destfound.actual.ClearQtyWeight();
                                    else if (compStyle.Contains("|ADDACTQTY|"))
                                        destfound.actual.AddQtyWeight(srcitem.actual);
                                    else
                                        destfound.actual.FromOther(srcitem.actual);
                                }
                                // For an existing item, NOEXPQTY takes the source's expected
                                // fields but keeps the destination's own expected quantity and
                                // weight. Without it, expected comes from the source actual
                                // (ACTUALTOEXP) or from the source expected.
                                if (compStyle.Contains("NOEXPQTY"))
                                {
                                    // The quantity and weight are saved first because FromOther
                                    // would overwrite them.
                                    var xqty = destfound.expected.qty;
                                    var xweight = destfound.expected.weight;
                                    destfound.expected.FromOther(srcitem.expected);
                                    destfound.expected.qty = xqty;
                                    destfound.expected.weight = xweight;
                                }
                                else if (compStyle.Contains("|ACTUALTOEXP|"))
                                    destfound.expected.FromOther(srcitem.actual);
                                else
                                    destfound.expected.FromOther(srcitem.expected);
                                // For existing items, EXPTOACT runs after any OVERWRITEACTUAL
                                // step, so when both flags are set the source expected wins. For
                                // new items, the else-if above lets OVERWRITEACTUAL take
                                // precedence instead.
                                if (compStyle.Contains("EXPTOACT"))
                                    destfound.actual.FromOther(srcitem.expected);
                            }
                        }
                    }

                    // Serialising the typed list back to a JArray turns the merged items into a
                    // token that can be placed in the tree.
                    Newtonsoft.Json.Linq.JArray jar = Newtonsoft.Json.Linq.JArray.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(lstDest));

                    Newtonsoft.Json.Linq.JToken destParent = null;
                    if (TCoreRoutines.AsBool(params_[2]))
                    {
                        destParent = TCoreRoutines.FindNode(dynEntityVars, strDestNavpath2);
                    }
                    else
                    {
                        destParent = TCoreRoutines.FindNode(dynEntity, strDestNavpath2);
                    }
                    // Replaces the property named by the last path segment on the parent, so the
                    // destination array is swapped wholesale for the merged one. The parent is
                    // looked up again because only its path was kept.
                    destParent[strDestNavpath3] = jar;
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: BL_INITITEMS( SourceisTempField, SourceFullPath, DestIsTempField, DestFullPath, [Style e.g. ITEM_M0 or ITEM_M1 for pallet management, blank (or missing) for Redgum) (true = in ~, false = in *) e.g. BL_INITITEMS( \"no\", \"\\main.stops[1].puitems\", \"yes\", \"\\stops[1].blpuitems\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "BL_ITEMRESULTS")
            {
                // Formats one item array, or two with an "M_" style, as text or XML. Styles: TEXT,
                // EXPECTEDTEXT, HEADING or SUMMARY, and anything else produces the XML form. The
                // source path (and second path for M_ styles) must contain a dot, although only
                // the check uses the split position.
                Chk(cmd, 3, 4, ref params_, "Usage: BL_ITEMRESULTS( Style, SourceIsTempField, SourceFullPath, [2ndPATH] (e.g. for pallet manageement) ) (true = in ~, false = in *) e.g. BL_ITEMRESULTS( \"XMLA\", \"yes\", \"\\stops[1].blpuitems\", [\"\\stops[1].blpuitemsm1\"] )");

                try
                {
                    // The style is matched after upper-casing, so "text" and "Text" both select
                    // TEXT.
                    string compType = params_[0].ToUpper();

                    n = params_[2].LastIndexOf('.');
                    if (n == -1)
                        throw new Exception("Source path is invalid");

                    Newtonsoft.Json.Linq.JToken src = null;

                    List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrc = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();

                    // An M_ style needs the fourth parameter; with only three, params_[3] throws
                    // and the usage text is rethrown. Missing source nodes are skipped.
                    if (compType.StartsWith("M_"))
                    {
                        List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrcPart = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();

                        n = params_[3].LastIndexOf('.');
                        if (n == -1)
                            throw new Exception("Source path 2 is invalid");

                        if (TCoreRoutines.AsBool(params_[1]))
                        {
                            src = TCoreRoutines.FindNode(dynEntityVars, params_[2]);
                        }
                        else
                        {
                            src = TCoreRoutines.FindNode(dynEntity, params_[2]);
                        }
                        if (src != null)
                        {
                            lstSrcPart = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(src), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                            if (lstSrcPart.Count > 0)
                                lstSrc.AddRange(lstSrcPart as IEnumerable<SYREVIA.ScriptLibrary.Models.DMScannableItem>);
                        }
                        if (TCoreRoutines.AsBool(params_[1]))
                        {
                            src = TCoreRoutines.FindNode(dynEntityVars, params_[3]);
                        }
                        else
                        {
                            src = TCoreRoutines.FindNode(dynEntity, params_[3]);
                        }
                        if (src != null)
                        {
                            lstSrcPart = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(src), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                            if (lstSrcPart.Count > 0)
                                lstSrc.AddRange(lstSrcPart as IEnumerable<SYREVIA.ScriptLibrary.Models.DMScannableItem>);
                        }

                        // Strips the prefix so the remaining style is matched as usual, e.g.
                        // "M_TEXT" becomes "TEXT".
                        compType = compType.Remove(0, ("M_").Length);
                    }
                    else
                    {
                        if (TCoreRoutines.AsBool(params_[1]))
                        {
                            src = TCoreRoutines.FindNode(dynEntityVars, params_[2]);
                        }
                        else
                        {
                            src = TCoreRoutines.FindNode(dynEntity, params_[2]);
                        }
                        if (src != null)
                        {
                            lstSrc = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(src), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                        }
                    }

                    string xstr2 = "";
                    // One line per item with actual quantity above zero. Example: qty 3, name
                    // "Box", barcode "B1", weight 12, uom "kg" gives "3 x Box [B1] 12kg". Lines
                    // are joined with CRLF, and an empty list gives "".
                    if (compType == "TEXT")
                    {
                        foreach (var itm in lstSrc)
                        {
                            if (itm.actual.qty > 0)
                            {
                                if (!String.IsNullOrEmpty(xstr2))
                                    xstr2 += "\r\n";

                                xstr2 += String.Format("{0} x ", itm.actual.qty);

                                // The label is name and barcode, whichever is present, or
                                // "item"/"items" when neither is. The weight part is shown only
                                // when the weight is above zero.
                                if (!String.IsNullOrEmpty(itm.name) && !String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += itm.name + " [" + itm.barcode + "]";
                                else if (!String.IsNullOrEmpty(itm.name) && String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += itm.name;
                                else if (String.IsNullOrEmpty(itm.name) && !String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += "[" + itm.barcode + "]";
                                else
                                    xstr2 += itm.actual.qty == 1 ? "item " : "items";

                                if (itm.actual.weight > 0.0M)
                                    xstr2 += String.Format(" {0}{1}", itm.actual.weight, itm.uom);
                            }
                        }
                        rs = xstr2;
                    }
                    else
                            if (compType == "EXPECTEDTEXT")
                    {
                        foreach (var itm in lstSrc)
                        {
                            if (itm.expected.qty > 0)
                            {
                                if (!String.IsNullOrEmpty(xstr2))
                                    xstr2 += "\r\n";

                                xstr2 += String.Format("{0} x ", itm.expected.qty);

                                if (!String.IsNullOrEmpty(itm.name) && !String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += itm.name + " [" + itm.barcode + "]";
                                else if (!String.IsNullOrEmpty(itm.name) && String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += itm.name;
                                else if (String.IsNullOrEmpty(itm.name) && !String.IsNullOrEmpty(itm.barcode))
                                    xstr2 += "[" + itm.barcode + "]";
                                else
                                    xstr2 += itm.expected.qty == 1 ? "item " : "items";

                                if (itm.expected.weight > 0.0M)
                                    xstr2 += String.Format(" {0}{1}", itm.expected.weight, itm.uom);
                            }
                        }
                        rs = xstr2;
                    }
                    else
                                if (compType == "HEADING" || compType == "SUMMARY")
                    {
                        // Totals actual quantity and weight over every item, including
                        // zero-quantity ones, into one line such as "5 x items".
                        n = 0;
                        decimal m = 0;
                        string s = "";
                        string s2 = "";
                        // Example: items qty 2 and 3, weights 1.5 and 2.5, both uom "kg", give "5
                        // x items 4.0kg". If one uom were "lb", the result would be "5 x items".
                        // An empty list gives "0 x ".
                        foreach (var itm in lstSrc)
                        {
                            n += itm.actual.qty;
                            m += itm.actual.weight;
                            // The label is the first non-empty name while only one named item has
                            // been seen. Once another item follows a named one, it becomes
                            // "items".
                            if (String.IsNullOrEmpty(s))
                                s = itm.name;
                            else
                                s = "items";
                            // The unit is the first non-empty uom; any later uom that differs
                            // case-insensitively turns it into "?".
                            if (String.IsNullOrEmpty(s2))
                                s2 = itm.uom;
                            else if (String.Compare(s2, itm.uom, true) != 0)
                                s2 = "?";
                        }
                        xstr2 += String.Format("{0} x {1}", n, s);
                        // Mixed units make the summed weight meaningless, so it is dropped from
                        // the output.
                        if (s2 == "?")
                            m = 0;
                        if (m > 0.0M)
                            xstr2 += String.Format(" {0}{1}", m, s2);

                        rs = xstr2;
                    }
                    else
                    {
                        //  XMLA
                        xstr2 += "<items>";
                        // The XML form lists every item regardless of quantity, with actual qty
                        // and weight, typeid, and name and barcode passed through AsXMLText, one
                        // element per line inside <items>.
                        foreach (var itm in lstSrc)
                        {
                            xstr2 += String.Format("<b qty=\"{0}\" typeid=\"{1}\"  name=\"{2}\" barcode=\"{3}\" weight=\"{4}\" />",
                                    itm.actual.qty, itm.typeid, TCoreRoutines.AsXMLText(itm.name, true), TCoreRoutines.AsXMLText(itm.barcode, true), itm.actual.weight) + "\r\n";
                        }
                        xstr2 += "</items>";
                        rs = xstr2;
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: BL_ITEMRESULTS( Style, DestIsTempField, DestFullPath, [2ndPath]) (true = in ~, false = in *) e.g. BL_ITEMRESULTS( \"XMLA\", \"yes\", \"\\stops[1].blpuitems\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "BL_ITEMOVERALLCOUNTS")
            {
                // Totals the positive actual quantities of pickup and delivery items across all
                // stops in the local data tree. It stores the totals and a two-line text in
                // globals and returns pickup minus delivery.
                Chk(cmd, 1, 1, ref params_, "Usage: BL_ITEMOVERALLCOUNTS(Setting) (DM1 = DM Redgum hardcoded paths) e.g. BL_ITEMOVERALLCOUNTS( \"DM1\" )");

                try
                {
                    // The four result globals are reset first, so if the command fails partway
                    // they hold zeros rather than a previous run's totals.
                    GlobalVariableCache["BLITEMTOTALPUQTY"] = "0";
                    GlobalVariableCache["BLITEMTOTALDELQTY"] = "0";
                    GlobalVariableCache["BLITEMTOTALREMAININGQTY"] = "0";
                    GlobalVariableCache["BLITEMTOTALTEXT"] = "";

                    bool isInstances = true;
                    String instNavpath = "";
                    bool isPU = true;
                    string PUNavpath = "";
                    string PUNavpath2 = "";
                    bool isDel = true;
                    string DelNavpath = "";
                    string DelNavpath2 = "";
                    // Only DM1 and DMM are known; any other setting throws. In both, "?" in each
                    // path stands for the 1-based stop number, and DMM reads two item arrays
                    // (itemsm0 and itemsm1) per stop and side.
                    if (params_[0].ToUpper() == "DM1")
                    {
                        isInstances = true;
                        instNavpath = @"\stops";
                        isPU = true;
                        PUNavpath = @"\stops[?].blpuitems";
                        PUNavpath2 = "";
                        isDel = true;
                        DelNavpath = @"\stops[?].bldelitems";
                        DelNavpath2 = "";
                    }
                    else if (params_[0].ToUpper() == "DMM")
                    {
                        isInstances = true;
                        instNavpath = @"\stops";
                        isPU = true;
                        PUNavpath = @"\stops[?].pickup.itemsm0";
                        PUNavpath2 = @"\stops[?].pickup.itemsm1";
                        isDel = true;
                        DelNavpath = @"\stops[?].deliver.itemsm0";
                        DelNavpath2 = @"\stops[?].deliver.itemsm1";
                    }
                    else
                        throw new Exception("Unhandled Setting: [" + params_[0] + "]");

                    int tpUQty = 0;
                    int tdUQty = 0;
                    int instancesStops = 0;

                    // work out how many stops ...
                    if (isInstances)
                    {
                        // Both settings set isInstances to true, so the stop count comes from the
                        // "\stops" array in the local data tree.
                        instancesStops = TCoreRoutines.Count(dynEntityVars, instNavpath);
                    }
                    else
                    {
                        instancesStops = TCoreRoutines.Count(dynEntity, instNavpath);
                    }

                    // Pass 1 totals pickup items and pass 2 totals delivery items, using the same
                    // per-stop loop.
                    for (int n2 = 1; n2 <= 2; n2++)
                    {
                        bool isX = n2 == 1 ? isPU : isDel;
                        string XNavpath = n2 == 1 ? PUNavpath : DelNavpath;
                        string XNavpath2 = n2 == 1 ? PUNavpath2 : DelNavpath2;

                        int tUQty = 0;
                        for (int j = 1; j <= instancesStops; j++)
                        {
                            List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrc = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();

                            Newtonsoft.Json.Linq.JToken aaa = null;
                            if (isX)
                            {
                                // Example: for stop 2, "\stops[?].blpuitems" becomes
                                // "\stops[2].blpuitems". isX is true in both settings, so reads
                                // use the local data tree.
                                aaa = TCoreRoutines.FindNode(dynEntityVars, XNavpath.Replace("?", Convert.ToString(j)));
                            }
                            else
                            {
                                aaa = TCoreRoutines.FindNode(dynEntity, XNavpath.Replace("?", Convert.ToString(j)));
                            }
                            if (aaa != null)
                            {
                                List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrcPart = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();
                                lstSrcPart = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(aaa), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                                if (lstSrcPart.Count > 0)
                                    lstSrc.AddRange(lstSrcPart as IEnumerable<SYREVIA.ScriptLibrary.Models.DMScannableItem>);
                            }
                            if (!String.IsNullOrEmpty(XNavpath2))
                            {
                                if (isX)
                                {
                                    aaa = TCoreRoutines.FindNode(dynEntityVars, XNavpath2.Replace("?", Convert.ToString(j)));
                                }
                                else
                                {
                                    aaa = TCoreRoutines.FindNode(dynEntity, XNavpath2.Replace("?", Convert.ToString(j)));
                                }
                                if (aaa != null)
                                {
                                    List<SYREVIA.ScriptLibrary.Models.DMScannableItem> lstSrcPart = new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>();
                                    lstSrcPart = (List<SYREVIA.ScriptLibrary.Models.DMScannableItem>)Newtonsoft.Json.JsonConvert.DeserializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(aaa), (new List<SYREVIA.ScriptLibrary.Models.DMScannableItem>()).GetType());
                                    if (lstSrcPart.Count > 0)
                                        lstSrc.AddRange(lstSrcPart as IEnumerable<SYREVIA.ScriptLibrary.Models.DMScannableItem>);
                                }
                            }

                            // Only positive actual quantities count, so a negative quantity cannot
                            // reduce the total.
                            foreach (var itm in lstSrc)
                            {
                                if (itm.actual.qty > 0)
                                {
                                    tUQty += itm.actual.qty;
                                }
                            }
                        }
                        if (n2 == 1)
                            tpUQty = tUQty;
                        else if (n2 == 2)
                            tdUQty = tUQty;
                    }

                    GlobalVariableCache["BLITEMTOTALPUQTY"] = Convert.ToString(tpUQty);
                    GlobalVariableCache["BLITEMTOTALDELQTY"] = Convert.ToString(tdUQty);
                    // Remaining can go negative when more has been delivered than picked up, e.g.
                    // 3 picked up and 5 delivered gives "-2".
                    GlobalVariableCache["BLITEMTOTALREMAININGQTY"] = Convert.ToString(tpUQty - tdUQty);
                    GlobalVariableCache["BLITEMTOTALTEXT"] = String.Format("Picked up {0} item{1}\r\nDelivered {2} item{3}", tpUQty, tpUQty == 1 ? "" : "s", tdUQty, tdUQty == 1 ? "" : "s");

                    // Example: 5 picked up and 3 delivered stores "Picked up 5 items\r\nDelivered
                    // 3 items" and returns "2"; a count of 1 drops the plural "s".
                    rs = Convert.ToString(tpUQty - tdUQty);
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: BL_ITEMOVERALLCOUNTS(Setting) (DM1 = DM Redgum hardcoded paths) e.g. BL_ITEMOVERALLCOUNTS( \"DM1\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "SETFIELD")
            {
                // Joins path and property with ':' so that SetFieldValue splits them apart again.
                Chk(cmd, 3, 3, ref params_, "Usage: SetField( \"Goods[2]\", \"Weight\", \"1.125\" )");
                SetFieldValue(params_[0] + ":" + params_[1], params_[2]);
            }
            else
                    if (strCmd == "SETTEMPFIELD")
            {
                Chk(cmd, 3, 3, ref params_, "Usage: SetTempField( \"Stops[2]\", \"ScanTypesDone\", \"LTG\" )");
                SetTempFieldValue(params_[0] + ":" + params_[1], params_[2]);
            }
            else
                    if (strCmd == "FIELDEXISTS")
            {
                // Checks the entity tree only. A lookup that throws is reported as "False" instead
                // of being rethrown.
                Chk(cmd, 1, 1, ref params_, "Usage: FieldExists( quotedPathWithoutStar) e.g. FieldExists( \"delivery.scantypesused[1].type\" )");

                try
                {
                    Newtonsoft.Json.Linq.JToken src = TCoreRoutines.FindNode(dynEntity, params_[0]);
                    if (src != null)
                        rs = "true";
                    else
                        rs = "false";
                }
                catch
                {
                    // This value is capitalised, while a missing node gives lower-case "false".
                    rs = "False";
                }
            }
            else
                    if (strCmd == "TEMPFIELDEXISTS")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: TempFieldExists( quotedPathWithoutStar) e.g. FieldExists( \"delivery.scantypesused[1].type\" )");

                try
                {
                    Newtonsoft.Json.Linq.JToken src = TCoreRoutines.FindNode(dynEntityVars, params_[0]);
                    if (src != null)
                        rs = "true";
                    else
                        rs = "false";
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: TempFieldExists( quotedPathWithoutStar) e.g. FieldExists( \"delivery.scantypesused[1].type\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "INDEXOFARRAYFORCHILD")
            {
                // Returns "-1" when the array path is missing or not an array, "0" when no element
                // matches, and otherwise the 1-based index of the first element whose child path
                // holds exactly childValue.
                Chk(cmd, 4, 4, ref params_, "Usage: IndexOfArrayForChild( isTempField (true = in ~, false = in *), quotedArrayPathWithoutStar, childPath, childValue) e.g. IndexOfArrayForChild( \"yes\", \"delivery.scantypesused\", \"type\", \"LTG\" )");

                try
                {
                    if (TCoreRoutines.AsBool(params_[0]))
                    {
                        Newtonsoft.Json.Linq.JToken src = TCoreRoutines.FindNode(dynEntityVars, params_[1]);
                        if (src == null || (!(src is Newtonsoft.Json.Linq.JArray)))
                            rs = "-1";
                        else
                        {
                            Newtonsoft.Json.Linq.JArray arr = (Newtonsoft.Json.Linq.JArray)src;
                            n = 0;
                            rs = "0";
                            // The loop ends as soon as rs leaves "0". Example: for elements with
                            // type "SCN" then "LTG", searching "type" = "LTG" fails at n = 0,
                            // matches at n = 1, and returns "2".
                            while (rs == "0" && n < arr.Count)
                            {
                                Newtonsoft.Json.Linq.JToken src2 = TCoreRoutines.FindNode(arr[n], params_[2]);
                                // The comparison is an exact, case-sensitive string match. A child
                                // that is an object or array cannot be cast to string and ends in
                                // the rethrown usage error.
                                if (src2 != null && (string)src2 == params_[3])
                                    rs = Convert.ToString(n + 1);
                                else
                                    n++;
                            }
                        }
                    }
                    else
                    {
                        Newtonsoft.Json.Linq.JToken src = TCoreRoutines.FindNode(dynEntity, params_[1]);
                        if (src == null || (!(src is Newtonsoft.Json.Linq.JArray)))
                            rs = "-1";
                        else
                        {
                            Newtonsoft.Json.Linq.JArray arr = (Newtonsoft.Json.Linq.JArray)src;
                            n = 0;
                            rs = "0";
                            while (rs == "0" && n < arr.Count)
                            {
                                Newtonsoft.Json.Linq.JToken src2 = TCoreRoutines.FindNode(arr[n], params_[2]);
                                if (src2 != null && (string)src2 == params_[3])
                                    rs = Convert.ToString(n + 1);
                                else
                                    n++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Usage: IndexOfArrayForChild( isTempField (true = in ~, false = in *), quotedArrayPathWithoutStar, childPath, childValue) e.g. IndexOfArrayForChild( \"yes\", \"delivery.scantypesused\", \"type\", \"LTG\" )\r\n" + ex.Message);
                }
            }
            else
                    if (strCmd == "DEBUGTHING")
            {
                // With no parameter, it dumps the entity tree, the local data tree and the global
                // variables. THING, LOCAL/LOCALDATA or VARS/VARIABLES select a single part.
                Chk(cmd, 0, 1, ref params_, "Usage: DEBUGTHING()");

                rs = "";
                params0 = "";
                if (params_.Count > 0)
                    params0 = params_[0].ToUpper();
                if (dynEntity != null)
                {
                    // Both tree dumps sit inside the dynEntity null check, so the local data tree
                    // is not shown when the entity tree is absent.
                    if (String.IsNullOrEmpty(params0) || params0 == "THING")
                        rs += Newtonsoft.Json.JsonConvert.SerializeObject(dynEntity, Newtonsoft.Json.Formatting.Indented) + "\r\n\r\n";

                    if (String.IsNullOrEmpty(params0) || params0 == "LOCAL" || params0 == "LOCALDATA")
                        rs += Newtonsoft.Json.JsonConvert.SerializeObject(dynEntityVars, Newtonsoft.Json.Formatting.Indented) + "\r\n\r\n";
                }
                if (String.IsNullOrEmpty(params0) || params0 == "VARS" || params0 == "VARIABLES")
                {
                    params0 = "";
                    // Unlike the debugvars variable, values here are printed in full with no
                    // length cap; params0 is reused as the text accumulator.
                    foreach (var item in GlobalVariableCache)
                        params0 += item.Key + " = " + item.Value + "\r\n";
                    rs += params0;
                }

            }
            else
                rs = base.HandleFunction(cmd, ref params_);

            return rs;
        }

        /// <summary>
        /// Runs a list of script lines on the given trees and variables. Labels are whole lines
        /// found by exact text match. GOSUB and RETURN use a stack of caller positions, and try
        /// blocks push an end-label line and a handler line. An exception jumps to the innermost
        /// handler, or leaves the method when none is open; unmatched GOSUB or RETURN also throws.
        /// </summary>
        public static void RunScript(List<string> steps, ref Dictionary<string, string> globalVariableCache, ref Newtonsoft.Json.Linq.JToken tknCurrent, ref Newtonsoft.Json.Linq.JObject localData)
        {
            // Stack of line indexes to resume after; RETURN pops the top entry and then steps past
            // it.
            List<int> returnLines = new List<int>();
            // Parallel stacks of the innermost try block's end-label line and handler line;
            // entries are always pushed and popped together.
            List<int> tryEndLines = new List<int>();
            List<int> errorHandlerLines = new List<int>();
            string gotoLabel = "";
            string gosubLabel = "";
            string label = "";
            string tryEndLabel = "";
            string errorHandlerLabel = "";
            bool isReturn = false;
            bool isEnd = false;
            string errorMessage = "";
            // Uses the three-argument constructor, so no field-value or logging handlers are
            // attached during a RunScript run.
            JMEntityScripter scripter = new JMEntityScripter(ref tknCurrent, ref localData, ref globalVariableCache);
            int lineIndex = 0;
            bool stop = false;

            // stop is set only when a line fails to parse. It is reset by the catch when a handler
            // takes over, so otherwise the loop ends only by running past the last line.
            while (lineIndex < steps.Count && !stop)
            {
                try
                {
                    gotoLabel = "";
                    gosubLabel = "";
                    label = "";
                    tryEndLabel = "";
                    errorHandlerLabel = "";
                    isReturn = false;
                    isEnd = false;
                    // Published 1-based, so the script can read which line is running.
                    globalVariableCache["SCRIPTLINENUMBER"] = Convert.ToString(lineIndex + 1);

                    // The ref outputs tell this loop what control flow the line asked for. They
                    // are cleared above each time so a previous line's request is not acted on
                    // again.
                    stop = !scripter.ParseScriptLine(steps[lineIndex], ref label, ref gotoLabel, ref gosubLabel, ref tryEndLabel, ref errorHandlerLabel, ref isReturn, ref isEnd, ref errorMessage);
                    if (stop)
                    {
                        globalVariableCache["RESULT"] = String.Format("Script error on line {0}; {1}", lineIndex + 1, errorMessage);
                        throw new Exception(errorMessage);
                    }

                    // Only one request is acted on per line, in this order: gosub, goto, try,
                    // label, return, end.
                    if (!String.IsNullOrEmpty(gosubLabel))
                    {
                        returnLines.Add(lineIndex);
                        // Example: GOSUB on index 4 with its label at index 10 pushes 4 and sets
                        // 10. The increment below then resumes at 11, and RETURN later pops 4 and
                        // resumes at 5.
                        int target = steps.IndexOf(gosubLabel);
                        if (target == -1)
                            throw new Exception(String.Format("Gosub Label \"{0}\" not found from call on line {1}", gosubLabel, lineIndex + 1));
                        lineIndex = target;
                    }
                    else if (!String.IsNullOrEmpty(gotoLabel))
                    {
                        int target = steps.IndexOf(gotoLabel);
                        if (target == -1)
                            throw new Exception(String.Format("Label \"{0}\" not found from call on line {1}", gotoLabel, lineIndex + 1));
                        lineIndex = target;
                    }
                    else if (!String.IsNullOrEmpty(tryEndLabel))
                    {
                        // Both labels must exist when the try starts, so a missing handler is
                        // reported at entry rather than at the first error.
                        int tryEndLine = steps.IndexOf(tryEndLabel);
                        if (tryEndLine == -1)
                            throw new Exception(String.Format("\"End Try\" Label \"{0}\" not found", tryEndLabel));
                        int errorHandlerLine = steps.IndexOf(errorHandlerLabel);
                        if (errorHandlerLine == -1)
                            throw new Exception(String.Format("\"Error Handler\" Label \"{0}\" not found", errorHandlerLabel));
                        tryEndLines.Add(tryEndLine);
                        errorHandlerLines.Add(errorHandlerLine);
                    }
                    else if (!String.IsNullOrEmpty(label))
                    {
                        // reaching the end of the current try block closes it
                        if (tryEndLines.Count > 0 && lineIndex == tryEndLines[tryEndLines.Count - 1])
                        {
                            // Reaching the innermost try's end label on the normal path closes
                            // that block, so later errors go to an outer handler.
                            tryEndLines.RemoveAt(tryEndLines.Count - 1);
                            errorHandlerLines.RemoveAt(errorHandlerLines.Count - 1);
                        }
                    }
                    else if (isReturn)
                    {
                        // Popping with no caller recorded is an error, which can itself be caught
                        // by an open try block.
                        if (returnLines.Count == 0)
                            throw new Exception("RETURN without GOSUB");
                        // Restores the calling line's index; the shared increment then moves past
                        // the GOSUB line.
                        lineIndex = returnLines[returnLines.Count - 1];
                        returnLines.RemoveAt(returnLines.Count - 1);
                    }
                    else if (isEnd)
                    {
                        // Clearing the stack lets END inside a subroutine finish without the final
                        // GOSUB check firing, and Count - 1 plus the increment ends the loop.
                        returnLines.Clear();
                        lineIndex = steps.Count - 1;
                    }

                    // Every path except the error path steps past the current line, including
                    // after a jump, so a label line's own text is never executed twice.
                    lineIndex++;
                }
                catch (Exception ex)
                {
                    // Publishes the failing line, message and exception type name, then transfers
                    // to the innermost handler and closes that try block.
                    if (errorHandlerLines.Count > 0)
                    {
                        globalVariableCache["ERRORLINENUMBER"] = Convert.ToString(lineIndex + 1);
                        globalVariableCache["ERRORMESSAGE"] = ex.Message;
                        globalVariableCache["ERRORCLASSNAME"] = ex.GetType().Name;

                        // the handler returns to the end of the try block
                        returnLines.Add(tryEndLines[tryEndLines.Count - 1]);
                        // The catch does not increment, so the handler's label line is the next
                        // line executed. The try-end line pushed onto the return stack means a
                        // RETURN in the handler resumes just after the end label, and a handler
                        // that never returns leaves an entry that triggers the final GOSUB check.
                        lineIndex = errorHandlerLines[errorHandlerLines.Count - 1];
                        tryEndLines.RemoveAt(tryEndLines.Count - 1);
                        errorHandlerLines.RemoveAt(errorHandlerLines.Count - 1);
                        // Clears the stop flag set by a parse failure so the handler can run.
                        stop = false;
                    }
                    else
                        throw;
                }
            }

            // Any caller position still stacked when the lines run out means a GOSUB, or an error
            // handler entry, never reached its RETURN.
            if (returnLines.Count > 0)
                throw new Exception("GOSUB without RETURN");
        }
    }
}
