/*
 * Runs scripts that read and set tracked UI controls and run named scripts on one or many things,
 * on top of the base device scripter. RunScript fills the shared global variable dictionary with
 * IDs, profile and device identifiers. It then builds a scripter over the same controls, thing and
 * dictionary and steps through the lines with ParseScriptLine, moving its position for gosub,
 * goto, try, end try, return and end. HandleFunction calls RunScript again for RUNSCRIPT and the
 * two apply functions, so nested scripts share one variable dictionary and one control list.
 * Script steps are always fetched from the shared settings while holding the shared versions lock.
 */
using SYREVIA.ScriptLibrary;
using CalvoVia.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CalvoVia.Shared
{
    public class JMUIDeviceScripter : JMDeviceScripter
    {
        /// <summary>
        /// Holds the caller's list reference, not a copy, and is searched by tag in GetControlValue
        /// and SetControlValue; it may be null, in which case GetControlValue returns "" and
        /// SetControlValue returns "false".
        /// </summary>
        private List<UIDSTrackedControl> TrackedControls;

        /// <summary>
        /// Leaves the controls, thing and variable cache unset; Initialise must supply them before
        /// RunScript-style use, and it needs a non-null variable cache.
        /// </summary>
        public JMUIDeviceScripter() : base()
        {
        }

        /// <summary>
        /// Same as the fuller constructor, but with no entity-field or logging handlers attached.
        /// </summary>
        public JMUIDeviceScripter(ref List<UIDSTrackedControl> TrackedControls_, ref CalvoVia.Shared.Thing thing_, ref Dictionary<string, string> GlobalVariableCache_) : base()
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();

            Initialise(ref TrackedControls_, ref thing_, ref GlobalVariableCache_, null, null);
        }

        public JMUIDeviceScripter(ref List<UIDSTrackedControl> TrackedControls_, ref CalvoVia.Shared.Thing thing_, ref Dictionary<string, string> GlobalVariableCache_, EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_, EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_) : base()
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();

            Initialise(ref TrackedControls_, ref thing_, ref GlobalVariableCache_, OnRequestEntityFieldValue_, OnScriptLogging_);
        }

        /// <summary>
        /// Can be called more than once; each call replaces FakeFieldValues and LocalOnlyVariables,
        /// and dynEntity and dynEntityVars become null when no thing is given. Handlers are added
        /// with +=, so passing the same handler on a second call subscribes it twice.
        /// </summary>
        public void Initialise(ref List<UIDSTrackedControl> TrackedControls_, ref CalvoVia.Shared.Thing thing_, ref Dictionary<string, string> GlobalVariableCache_, EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_, EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_)
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();

            TrackedControls = TrackedControls_;
            thing = thing_;
            dynEntity = (thing != null ? thing._Data : null);
            dynEntityVars = (thing != null ? thing._LocalData : null);
            GlobalVariableCache = GlobalVariableCache_;

            if (OnRequestEntityFieldValue_ != null) OnRequestEntityFieldValue += OnRequestEntityFieldValue_;
            if (OnScriptLogging_ != null) OnScriptLogging += OnScriptLogging_;

            // Clears RESULT, which RunScript overwrites with an error message when a line fails to
            // parse; a null cache throws here.
            GlobalVariableCache["RESULT"] = "";
        }

        /// <summary>
        /// Function names match case-insensitively through ToUpper; any name not handled here goes
        /// to the base scripter. Results are strings such as "true", "false", "False" or a control
        /// value.
        /// </summary>
        protected override string HandleFunction(string cmd, ref List<string> params_)
        {
            string sResult = "";

            string u = cmd.ToUpper();
            string sTag1 = "";
            string sTag2 = "";
            if (u == "GETCONTROLVALUE")
            {
                Chk(cmd, 1, 2, ref params_, "Usage: GetControlValue([TAG], {SPECIFIC}) e.g. (\"FULLNAME\")   or (\"PICKTYPE\", \"CODE\")");

                sTag1 = params_[0];
                sTag2 = "";
                // The optional second argument picks a specific part of the control value, as in
                // ("PICKTYPE", "CODE"); when absent, GetValue receives "".
                if (params_.Count >= 2) sTag2 = params_[1];

                if (string.IsNullOrEmpty(sTag1)) throw new Exception("Tag was blank");
                try
                {
                    if (TrackedControls != null)
                    {
                        // Only the first control with an exactly equal tag is used; if none
                        // matches, the result stays "".
                        var ctrl = TrackedControls.FirstOrDefault(t => t.Tag == sTag1);
                        if (ctrl != null) sResult = ctrl.GetValue(sTag2);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are rethrown as a plain Exception carrying the usage text, so a
                    // script error handler sees ERRORCLASSNAME as "Exception".
                    throw new Exception($"Usage: GetControlValue([TAG], {{SPECIFIC}}) e.g. (\"FULLNAME\")   or (\"PICKTYPE\", \"CODE\")\r\n{ex.Message}");
                }
            }
            else
            if (u == "SETCONTROLVALUE")
            {
                Chk(cmd, 2, 3, ref params_, "Usage: SetControlValue([TAG], {Specific,} [VALUE]) e.g. (\"FULLNAME\", \"Joe Bloggs\") or (\"CBTEXTTAG1\", \"CHECKED\", \"True\") ");

                sTag1 = params_[0];

                if (string.IsNullOrEmpty(sTag1)) throw new Exception("Tag was blank");
                try
                {
                    if (TrackedControls != null)
                    {
                        var ctrl = TrackedControls.FirstOrDefault(t => t.Tag == sTag1);
                        if (ctrl != null)
                        {
                            // With two arguments the value is params_[1] and the specific part is
                            // ""; with three, ("CBTEXTTAG1", "CHECKED", "True") calls
                            // SetValue("True", "CHECKED").
                            if (params_.Count == 2)
                                sResult = TCoreRoutines.AsString(ctrl.SetValue(params_[1], ""));
                            else
                                sResult = TCoreRoutines.AsString(ctrl.SetValue(params_[2], params_[1])); // params can be TGA, value   or TAG, specific, value
                        }
                    }
                    else
                    {
                        // A missing control list gives "false", whereas an unmatched tag leaves
                        // the result "".
                        sResult = "false";
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Usage: SetControlValue([TAG], {{Specific,}} [VALUE]) e.g. (\"FULLNAME\", \"Joe Bloggs\") or (\"CBTEXTTAG1\", \"CHECKED\", \"True\")\r\n{ex.Message}");
                }
            }
            else
            if (u == "RUNSCRIPT")
            {
                Chk(cmd, 1, 2, ref params_, "Usage: RunScript([optional JM Type],  \"name\") e.g. (\"DEFAULT\")");

                // With one argument the script type comes from the current thing: for a thing of
                // type "X", ("DEFAULT") looks up ("X", "DEFAULT").
                if (params_.Count == 1)
                {
                    if (thing == null) throw new Exception("\"Thing\" is null. Is this a Static Action?");

                    sTag1 = thing.JMType;
                    sTag2 = params_[0];
                }
                else
                {
                    sTag1 = params_[0];
                    sTag2 = params_[1];
                }

                var steps = new List<string>();
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    steps = SingletonSharedData.Instance.ThingSettings.Script_For(sTag1, sTag2);
                }

                if (steps.Count > 0)
                {
                    // The nested run shares this cache, control list and thing; an exception
                    // inside it propagates back through here to the calling script's error
                    // handling.
                    RunScript(steps, ref GlobalVariableCache, ref TrackedControls, ref thing);
                    sResult = "true";
                }
                else
                {
                    sResult = "false";
                }
            }
            else
            if (u == "APPLYSCRIPTTOTHINGS")
            {
                // The first four arguments filter things in the database; the last two name the
                // script to apply to each one.
                Chk(cmd, 6, 6, ref params_, "Usage: ApplyScriptToThings(\"JMType\", \"JMStatus\", \"reference1\", \"reference2\",   \"scriptJMType\", \"scriptName\") : e.g. (\"DESPDIR\", \"12345\", \"\",   \"DESPDIR\", \"ACCEPTSILENTLY\") - will get a list of matching things, and apply the script to them all (including ourself, if we matched in the database)");
                sResult = "true";

                List<Thing> things = new List<Thing>();

                // The current thing, if the query returns it, is kept out of the list and run last
                // against the live instance rather than a copy built from the database row.
                bool DoSelf = false; // apply this last
                var dbthings = DAL.GetThingsInDB(params_[0], params_[1], params_[2], params_[3]);
                foreach (var dbthing in dbthings)
                {
                    if (thing != null && thing.EntityId == dbthing.EntityID)
                    {
                        DoSelf = true;
                    }
                    else
                    {
                        things.Add(new Thing(dbthing));
                    }
                }

                for (int i = 0; i < things.Count; i++)
                {
                    var t = things[i];

                    if (thing == null || thing.EntityId != t.EntityId)
                    {
                        var steps = new List<string>();
                        lock (SingletonSharedData.Instance.lockVersions)
                        {
                            // The script is looked up again for every thing; if it is missing, the
                            // result becomes "False", but the loop still visits the remaining
                            // things.
                            steps = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
                        }

                        if (steps.Count > 0)
                        {
                            RunScript(steps, ref GlobalVariableCache, ref TrackedControls, ref t);
                        }
                        else
                        {
                            sResult = "False";
                        }
                    }
                }

                // Running the current thing last means any changes the script makes to it come
                // after all the other things have been processed.
                if (DoSelf)
                {
                    var steps = new List<string>();
                    lock (SingletonSharedData.Instance.lockVersions)
                    {
                        steps = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
                    }

                    if (steps.Count > 0)
                    {
                        RunScript(steps, ref GlobalVariableCache, ref TrackedControls, ref thing);
                    }
                    else
                    {
                        sResult = "False";
                    }
                }

                things.Clear();
                things = null;
            }
            else
            if (u == "APPLYSCRIPTTOOTHERTHINGS")
            {
                // Same query as ApplyScriptToThings, but the current thing is skipped entirely
                // rather than run last.
                Chk(cmd, 6, 6, ref params_, "Usage: ApplyScriptToOtherThings(\"JMType\", \"JMStatus\", \"reference1\", \"reference2\",   \"scriptJMType\", \"scriptName\") : e.g. (\"DESPDIR\", \"12345\", \"\",   \"DESPDIR\", \"ACCEPTSILENTLY\") - will get a list of matching things, and apply the script to themall (ignoring the thing that is \"this\" thing)");
                sResult = "true";

                List<Thing> things = new List<Thing>();

                var dbthings = DAL.GetThingsInDB(params_[0], params_[1], params_[2], params_[3]);
                foreach (var dbthing in dbthings)
                {
                    things.Add(new Thing(dbthing));
                }

                for (int i = 0; i < things.Count; i++)
                {
                    Thing t = things[i];

                    // Rows for the current thing were built into Thing objects above and are
                    // dropped only here.
                    if (thing == null || thing.EntityId != t.EntityId)
                    {
                        var steps = new List<string>();
                        lock (SingletonSharedData.Instance.lockVersions)
                        {
                            steps = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
                        }

                        if (steps.Count > 0)
                        {
                            RunScript(steps, ref GlobalVariableCache, ref TrackedControls, ref t);
                        }
                        else
                        {
                            sResult = "False";
                        }
                    }
                }

                things.Clear();
                things = null;
            }
            else
            {
                sResult = base.HandleFunction(cmd, ref params_);
            }
            return sResult;
        }

        /// <summary>
        /// Interprets steps with a position counter and three stacks: GoSubStack holds the
        /// positions of gosub calls, and TryStack and TryStackErrorHandler hold the end-try and
        /// handler positions of each active try as parallel lists.
        /// </summary>
        public static void RunScript(List<string> steps, ref Dictionary<string, string> globalVariableCache, ref List<UIDSTrackedControl> TrackedControls_, ref CalvoVia.Shared.Thing thing_)
        {
            var GoSubStack = new List<int>();
            var TryStack = new List<int>();
            var TryStackErrorHandler = new List<int>();

            string sLabelName = "";
            string sGoto = "";
            string sTryOrCatch = "";
            string sEndTry = "";
            string sErrorHandlingLabelName = "";
            bool bReturn = false;
            bool bEnd = false;
            string sError = "";

            // These values are refreshed at the start of every run, including nested runs,
            // overwriting whatever a script stored under these names.
            globalVariableCache["ID1"] = SingletonSharedData.Instance.Locked_Get(SDString.ID1);
            globalVariableCache["ID2"] = SingletonSharedData.Instance.Locked_Get(SDString.ID2);
            globalVariableCache["ID3"] = SingletonSharedData.Instance.Locked_Get(SDString.ID3);
            globalVariableCache["IDS"] = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            globalVariableCache["PROFILE"] = SingletonSharedData.Instance.Locked_Get(SDString.Profile);

            // The one device identifier is exposed under three names.
            string sConstantID = ContainerConfig.UniqueID;
            globalVariableCache["DEVICEID"] = sConstantID;
            globalVariableCache["DEVICE"] = sConstantID;
            globalVariableCache["DEVICE_ID"] = sConstantID;

            globalVariableCache["NAVIGATION"] = "";

            // Each run gets its own scripter, so nested runs have separate fake field values and
            // local-only variables but share the cache; creating it also resets RESULT to "".
            var queue = new JMUIDeviceScripter(ref TrackedControls_, ref thing_, ref globalVariableCache);

            int pos = 0;
            bool finished = false;
            while (pos < steps.Count && !finished)
            {
                try
                {
                    // These outputs are cleared every line so that a jump or flag from the
                    // previous line cannot fire again.
                    sLabelName = "";
                    sGoto = "";
                    sTryOrCatch = "";
                    sEndTry = "";
                    sErrorHandlingLabelName = "";
                    bReturn = false;
                    bEnd = false;

                    globalVariableCache["SCRIPTLINENUMBER"] = Convert.ToString(pos + 1);
                    // A false return from ParseScriptLine means the line failed, and sError
                    // carries the reason.
                    finished = (queue.ParseScriptLine(steps[pos], ref sEndTry, ref sLabelName, ref sGoto, ref sTryOrCatch, ref sErrorHandlingLabelName, ref bReturn, ref bEnd, ref sError) == false);

                    if (finished)
                    {
                        globalVariableCache["RESULT"] = $"Script error on line {pos + 1}; {sError}";
                        throw new Exception(sError);
                    }

                    if (!string.IsNullOrEmpty(sGoto))
                    {
                        // we're doing a GOSUB
                        GoSubStack.Add(pos);
                        // Labels are found by IndexOf on whole step text, so only the first
                        // identical line counts. Because pos++ follows, a label at index 10
                        // resumes execution at index 11.
                        int p = steps.IndexOf(sGoto);
                        if (p == -1) throw new Exception($"Gosub Label \"{sGoto}\" not found from call on line {pos + 1}");
                        pos = p;
                    }
                    else if (!string.IsNullOrEmpty(sLabelName))             // we're doing a GOTO
                    {
                        // Unlike a gosub, a goto pushes no return position.
                        int p = steps.IndexOf(sLabelName);
                        if (p == -1) throw new Exception($"Label \"{sLabelName}\" not found from call on line {pos + 1}");
                        pos = p;
                    }
                    else if (!string.IsNullOrEmpty(sTryOrCatch))            // we're entering a TRY
                    {
                        // Both labels are resolved when the try is entered, so a missing label
                        // fails immediately; execution then simply continues with the next line.
                        int p = steps.IndexOf(sTryOrCatch);
                        if (p == -1) throw new Exception($"\"End Try\" Label \"{sTryOrCatch}\" not found");
                        int p2 = steps.IndexOf(sErrorHandlingLabelName);
                        if (p2 == -1) throw new Exception($"\"Error Handler\" Label \"{sErrorHandlingLabelName}\" not found");

                        TryStack.Add(p);
                        TryStackErrorHandler.Add(p2);
                    }
                    else if (!string.IsNullOrEmpty(sEndTry))                  // we're cancelling a TRY
                    {
                        if (TryStack.Count > 0)
                        {
                            // A try is removed only when execution reaches the line that is its
                            // own end-try label; reaching any other end-try line leaves the stack
                            // unchanged.
                            if (pos == TryStack[TryStack.Count - 1])
                            {
                                TryStack.RemoveAt(TryStack.Count - 1);
                                TryStackErrorHandler.RemoveAt(TryStackErrorHandler.Count - 1);
                            }
                        }
                    }
                    else if (bReturn)
                    {
                        if (GoSubStack.Count == 0) throw new Exception("RETURN without GOSUB");
                        // Resumes at the gosub line, which the pos++ below then steps past.
                        pos = GoSubStack[GoSubStack.Count - 1];
                        GoSubStack.RemoveAt(GoSubStack.Count - 1);
                    }
                    else if (bEnd)
                    {
                        GoSubStack.Clear();
                        // With pos at Count - 1, the pos++ below makes it Count, which ends the
                        // loop; clearing GoSubStack keeps the final check from throwing.
                        pos = steps.Count - 1; // cause the machine to exit
                    }

                    // Skipped when an exception is thrown, so the catch block sets pos itself.
                    pos++;
                }
                catch (Exception ex)
                {
                    // if there's an error handler, push a call to the error handler onto the call stack
                    if (TryStackErrorHandler.Count > 0)
                    {
                        // Records the one-based number of the failing line together with the
                        // message and exception type, for the handler script to read.
                        globalVariableCache["ERRORLINENUMBER"] = Convert.ToString(pos + 1);
                        globalVariableCache["ERRORMESSAGE"] = ex.Message;
                        globalVariableCache["ERRORCLASSNAME"] = ex.GetType().Name;

                        // The handler runs like a gosub that returns to the end-try line. Since
                        // pos is not incremented here, the handler label line is parsed first, and
                        // a later RETURN continues after the end-try line.
                        int p2 = TryStack[TryStack.Count - 1];
                        GoSubStack.Add(p2);
                        pos = TryStackErrorHandler[TryStackErrorHandler.Count - 1];
                        // The try is removed before its handler runs, so an error inside the
                        // handler goes to the next enclosing try, or out of RunScript if there is
                        // none.
                        TryStack.RemoveAt(TryStack.Count - 1);
                        TryStackErrorHandler.RemoveAt(TryStackErrorHandler.Count - 1);
                        // Undoes the stop caused by a parse failure so that the handler can run.
                        finished = false;
                    }
                    else
                    {
                        // With no active try, the error leaves RunScript; in a nested run it
                        // reaches the outer script's HandleFunction call.
                        throw;
                    }
                }
            }

            // Reached when the steps run out inside a subroutine before its RETURN.
            if (GoSubStack.Count > 0) throw new Exception("GOSUB without RETURN");

            queue = null;
            GoSubStack = null;
            TryStack = null;
            TryStackErrorHandler = null;
        }
    }
}
