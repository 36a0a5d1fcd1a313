/*
 * Exposes device-side script functions over a thing (an entity with persistent `_Data` and local
 * `_LocalData`), shared application data, the database layer and a message queue, and runs whole
 * scripts line by line. `HandleFunction` matches a function name case-insensitively and dispatches
 * it to a branch, and any name it does not handle goes to the base scripter. The static
 * `RunScript` drives a script: it seeds device and identity variables into the shared variable
 * dictionary, builds a fresh scripter over the same dictionary and thing, parses each line, and
 * keeps its own stacks for GOSUB/RETURN and try/error-handler jumps. Several functions
 * (`RUNSCRIPT`, `APPLYSCRIPTTOTHINGS`) call `RunScript` again, so scripts can nest while sharing
 * one variable dictionary. Reads of shared settings and screens are wrapped in `lockVersions`.
 */
using SYREVIA.ScriptLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;


using SYREVIA.Core.Shared.Models;
using Newtonsoft.Json;
using Autofac;


//
//  JMDeviceScripter.cs              PelriNo [Device]
//
//       does anything scripts could want to do
//
//  Version              1.0
//  Version Date         20200313
//
// * >*<  ----------------------------------------------------------


namespace CalvoVia.Shared
{
	/// <summary>
	/// Scripter bound to at most one thing; when `thing` is null, functions that need a thing throw
	/// an exception that asks whether the script is a static action.
	/// </summary>
	public class JMDeviceScripter : JMEntityScripter
	{
        /// <summary>
        /// Thing the script acts on; may be null, and several branches check this before use.
        /// </summary>
        public Thing thing;

        public JMDeviceScripter() { }
        /// <summary>
        /// Both constructors route through `Initialise`, so a scripter built by either one has its
        /// entity nodes, variable cache and optional event handlers wired up.
        /// </summary>
        public JMDeviceScripter( ref Thing thing_, ref Dictionary<string, string> GlobalVariableCache_ ) { FakeFieldValues = new Dictionary<string, string>(); LocalOnlyVariables = new Dictionary<string, string>(); Initialise(ref thing_, ref GlobalVariableCache_, null,null); }
        public JMDeviceScripter(ref Thing thing_, ref Dictionary<string, string> GlobalVariableCache_, EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_, EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_) { FakeFieldValues = new Dictionary<string, string>(); LocalOnlyVariables = new Dictionary<string, string>(); Initialise(ref thing_, ref GlobalVariableCache_, OnRequestEntityFieldValue_, OnScriptLogging_); }
        /// <summary>
        /// Must be given a non-null variable cache, since it writes `RESULT` into it
        /// unconditionally; the cache is shared by reference with the caller, so variables set here
        /// are visible to it.
        /// </summary>
        public void Initialise( ref Thing thing_, ref Dictionary<string, string> GlobalVariableCache_, EventHandler<TOnRequestEntityFieldValue> OnRequestEntityFieldValue_, EventHandler<TOnScriptLoggingEventArgs> OnScriptLogging_)
        {
            FakeFieldValues = new Dictionary<string, string>();
            LocalOnlyVariables = new Dictionary<string, string>();
            thing = thing_;
            // `dynEntity` (the `*` fields) and `dynEntityVars` (the `~` fields) become null when
            // there is no thing, and path lookups on them then fail.
            dynEntity = (thing == null) ? null : thing._Data;
            dynEntityVars = (thing == null) ? null : thing._LocalData;

            GlobalVariableCache = GlobalVariableCache_;

            // Handlers are added only when supplied, so the two-argument constructor leaves both
            // events without these subscribers.
            if (OnRequestEntityFieldValue_ != null) OnRequestEntityFieldValue += OnRequestEntityFieldValue_;
            if (OnScriptLogging_ != null) OnScriptLogging += OnScriptLogging_;

            // Clears `RESULT` each time a scripter is set up, so a nested `RunScript` starts with
            // an empty `RESULT` in the shared cache.
            GlobalVariableCache["RESULT"] = "";

        }
        /// <summary>
        /// Returns the function's result as a string, usually "true"/"false" or a looked-up value;
        /// `res` starts as "" and stays so in branches that set nothing, such as `SNOOZEALERT` with
        /// a non-numeric seconds value.
        /// </summary>
        protected override string HandleFunction(string cmd, ref List<string> params_)
        {
            string res = "";

            // Upper-casing makes function names case-insensitive, so "jmTypeDisplayName" and
            // "JMTYPEDISPLAYNAME" hit the same branch.
            string c = cmd.ToUpper();
            string s = "";
            string d = "";
            int x = 0;
            bool b = false;


            if (c == "JMTYPEDISPLAYNAME")         // => JMTypeDisplayName("abc")123
            {
                // `Chk` receives the minimum and maximum argument counts together with the usage
                // text shown for this function.
                Chk(cmd, 1, 1, ref params_, "Usage: JMTypeDisplayName( \"PUDEL\" ) : returns \"Pickup/Delivery\"");
                s = params_[0];

                // Falls back to returning the type code itself when there is no status stack or no
                // type of that exact name.
                res = s;
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.StatusStack != null)
                    {
                        // Takes the first type whose name matches exactly (case-sensitive), e.g.
                        // "PUDEL" matches but "pudel" does not.
                        var type = SingletonSharedData.Instance.StatusStack.types.Where(t => t.name == res).FirstOrDefault();
                        if (type != null)
                            res = type.DisplayName;
                    }
                }
            }
            else if (c == "JMSTATUSDISPLAYNAME")
            {
                Chk(cmd, 2, 2, ref params_, "Usage: JMStatusDisplayName( \"PUDEL\", \"NEW\" ) : returns \"New\"");
                s = params_[0];
                d = params_[1];

                // Defaults to the raw status code, so an unknown type/status pair returns e.g.
                // "NEW" unchanged.
                res = d;
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.StatusStack != null)
                    {
                        var stat = SingletonSharedData.Instance.StatusStack.Status_For(s, d);
                        if (stat != null)
                            res = stat.DisplayName;
                    }
                }
            }
            else if (c == "SAVETHING")         // => SaveThing("abc")3
            {
                // Acts as an upsert of the current thing: an existing database row is updated and
                // "true" returned, otherwise the thing is added and "false" returned.
                Chk(cmd, 0, 1, ref params_, "Usage: SaveThing( ) : returns \"true\" if existed, \"false\" if added");

                res = s;
                if (thing == null)
                    throw new Exception("\"Thing\" is null. Is this a Static Action?");

                // The row fetched here only decides between update and add; its contents are not
                // used.
                var e= DAL.GetDBThingFromDB(thing.EntityId);
				if(e!=null)
				{
					e = null;
					DAL.UpdateThingInDB(thing.EntityId, thing);
					res = "true";
				}
				else
				{
					DAL.AddThingToDB(thing);
					res = "false";
				}
			}
			else if(c== "DELETETHING")
			{
                // Removes the current thing's database row; the in-memory thing itself is left
                // untouched.
                Chk(cmd, 0, 1, ref params_, "Usage: DeleteThing( ) : returns \"true\" if existed, \"false\" if not");

                if (thing == null)
                    throw new Exception("\"Thing\" is null. Is this a Static Action?");

                res = s;

                var e = DAL.GetDBThingFromDB(thing.EntityId);
				if (e != null)
				{
					e = null;
					DAL.RemoveDBThingFromDB(thing.EntityId);
					res = "true";
				}
				else
				{
					res = "false";
				}
			}
			else if (c == "RUNSCRIPT")
            {
                // With one argument the script type comes from the current thing; with two, the
                // caller names both the type and the script.
                Chk(cmd, 1, 2, ref params_, "Usage: RunScript([optional JM Type],  \"name\") e.g. (\"DEFAULT\")");
                if (params_.Count == 1)
                {
                    if (thing == null)
                        throw new Exception("\"Thing\" is null. Is this a Static Action?");
                    s = thing.JMType;
                    d = params_[0];
                }
                else
                {
                    s = params_[0];
                    d = params_[1];
                }

                List<string> scriptLines = new List<string>();
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    // Script lookup happens under the shared lock, but the script runs outside it,
                    // so nested scripts can take the lock again without blocking on this branch.
                    scriptLines = SingletonSharedData.Instance.ThingSettings.Script_For(s, d);
                }
                // An empty list means no script was found; "false" is returned without raising an
                // error.
                if (scriptLines.Count > 0)
                {
                    // Runs with this scripter's own variable cache and thing, so the nested script
                    // sees and changes the same variables; its start resets `RESULT` to "".
                    RunScript(scriptLines, ref GlobalVariableCache, ref thing);
                    res = "true";
                }
                else
                {
                    res = "false";
                }

            }
            // JMAlerts
            else if (c == "CREATEALERT")
            {
                // Takes 37 arguments (the type comes from the current thing) or 38 (an explicit
                // type first); after the type and id, 36 positional alert fields follow in the
                // order shown.
                Chk(cmd, 37, 38, ref params_, "Usage: CREATEALERT([optional JM Type(thing)], alertEntityID\r\n" +
                    "  ExpiryUTC, TimeUTC, Sound, ThingEntityID, \r\n" +
                    "  Label1_Text, FG, BG, Style, \r\n" +
                    "  Label2_Text, FG, BG, Style, \r\n" +
                    "  Label3_Text, FG, BG, Style, \r\n" +
                    "  Label4_Text, FG, BG, Style, \r\n" +
                    "  Divider1, \r\n" +
                    "  Button1NoLabel_Text, ActionName, \r\n" +
                    "  Button2Label_Label, FG, BG, Style, Text, ActionName, \r\n" +
                    "  Button3Label_Label, FG, BG, Style, Text, ActionName, \r\n" +
                    "  BottomMargin  )       e.g. (\"SHARED\", \"ALERT_ACCEPTREJECT_JOB12345\")\r\n       e.g. (\"SHARED\", \"ALERT_ACCEPTREJECT_JOB12345\")");
                int offset = 1;
                int expiryUtc,  alertUtc, sound, thingEntityId, label1Text, label1FG, label1BG, label1Style, label2Text, label2FG, label2BG, label2Style,  label3Text, label3FG, label3BG, label3Style, label4Text, label4FG, label4BG, label4Style, divider1, button1Text, button1Action, button2LabelText, button2LabelFG, button2LabelBG, button2LabelStyle, button2Text, button2Action, button3LabelText, button3LabelFG, button3LabelBG, button3LabelStyle, button3Text, button3Action, bottomMargin;

                // `offset` is the index of the first field after the alert id: with 37 args the id
                // is at 0 and `ExpiryUTC` at 1; with 38 the type is at 0, the id at 1 and
                // `ExpiryUTC` at 2.
                if(params_.Count==37)
                {
                    if (thing == null) throw new Exception("\"Thing\" is null. Is this a Static Action?");
                    s = thing.JMType;
                    d = params_[0];
                    offset = 1;
                }
                else
                {
                    s = params_[0];
                    d = params_[1];
                    offset = 2;
                }
                // Each field index is its position plus `offset`, e.g. with 38 args `label1Text` =
                // 4 + 2 = 6 and `bottomMargin` = 35 + 2 = 37, the last argument.
                expiryUtc = 0 + offset; alertUtc = 1 + offset; sound = 2 + offset; thingEntityId =3 + offset; label1Text = 4 + offset; label1FG = 5 + offset; label1BG = 6 + offset; label1Style = 7 + offset; label2Text = 8 + offset; label2FG = 9 + offset;
				label2BG = 10 + offset; label2Style = 11 + offset; label3Text = 12 + offset; label3FG = 13 + offset; label3BG = 14 + offset; label3Style = 15 + offset; label4Text = 16 + offset; label4FG = 17 + offset; label4BG = 18 + offset; label4Style = 19 + offset;
				divider1 = 20 + offset; button1Text = 21 + offset; button1Action = 22 + offset; button2LabelText = 23 + offset; button2LabelFG = 24 + offset; button2LabelBG = 25 + offset; button2LabelStyle = 26 + offset; button2Text = 27 + offset; button2Action = 28 + offset; button3LabelText = 29 + offset;
				button3LabelFG = 30 + offset; button3LabelBG = 31 + offset; button3LabelStyle = 32 + offset; button3Text = 33 + offset; button3Action = 34 + offset; bottomMargin = 35 + offset;

                TStatusStackAction ActionOnReject=null, ActionOnAccept=null, ActionOnTapped = null;

                DateTime dt_expiry, dt_alert;
                // Times must match "dd-MMM-yyyy HH:mm:ss.fff" exactly; `AssumeUniversal` reads
                // them as UTC but returns local time, so `ToUniversalTime` converts the result
                // back to UTC.
                if (!DateTime.TryParseExact(params_[expiryUtc], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeUniversal, out dt_expiry)) throw new Exception("invalid ExpiryUTC parameter");
                dt_expiry = dt_expiry.ToUniversalTime();
                if (!DateTime.TryParseExact(params_[alertUtc], "dd-MMM-yyyy HH:mm:ss.fff", null, System.Globalization.DateTimeStyles.AssumeUniversal, out dt_alert)) throw new Exception("invalid AlertUTC parameter");
                dt_alert = dt_alert.ToUniversalTime();

                lock (SingletonSharedData.Instance.lockVersions)
                {

                    // Button actions are resolved by name against the alert's type; an empty
                    // action name leaves that action null.
                    if (!String.IsNullOrEmpty(params_[button1Action]))
                        ActionOnReject = SingletonSharedData.Instance.ThingSettings.ThingAction_For(s, params_[button1Action], true);

                    if (!String.IsNullOrEmpty(params_[button2Action]))
                        ActionOnAccept = SingletonSharedData.Instance.ThingSettings.ThingAction_For(s, params_[button2Action], true);

                    if (!String.IsNullOrEmpty(params_[button3Action]))
                        ActionOnTapped = SingletonSharedData.Instance.ThingSettings.ThingAction_For(s, params_[button3Action], true);
                }

                // Any label or button whose text is empty becomes null, and a button's own label
                // is built only when that button exists and its label text is non-empty.
                AlertV1 ja = new AlertV1()
                {
                    Version = AlertV1._version,
                    EntityId = d,
                    ExpiryUTC = dt_expiry,
                    TimeUTC = dt_alert,
                    Sound = params_[sound],
                    ThingEntityId = params_[thingEntityId],
                    Label1 = (String.IsNullOrEmpty(params_[label1Text])) ? null : new AlertLabel() { Text = params_[label1Text], BGCol = params_[label1BG], FGCol = params_[label1FG], TypeFace = params_[label1Style] },
                    Label2 = (String.IsNullOrEmpty(params_[label2Text])) ? null : new AlertLabel() { Text = params_[label2Text], BGCol = params_[label2BG], FGCol = params_[label2FG], TypeFace = params_[label2Style] },
                    Label3 = (String.IsNullOrEmpty(params_[label3Text])) ? null : new AlertLabel() { Text = params_[label3Text], BGCol = params_[label3BG], FGCol = params_[label3FG], TypeFace = params_[label3Style] },
                    Label4 = (String.IsNullOrEmpty(params_[label4Text])) ? null : new AlertLabel() { Text = params_[label4Text], BGCol = params_[label4BG], FGCol = params_[label4FG], TypeFace = params_[label4Style]},
                    Divider1 = params_[divider1].AsBool(),
                    Button1 = (String.IsNullOrEmpty(params_[button1Text])) ? null : new AlertButtonNoLabel() { Text = params_[button1Text], IsSpecial = false, Action = ActionOnReject },
                    Button2 = (String.IsNullOrEmpty(params_[button2Text])) ? null : new AlertButtonWithLabel() { Text = params_[button2Text], IsSpecial = false, Action = ActionOnAccept, Label = (String.IsNullOrEmpty(params_[button2LabelText])) ? null : new AlertLabel() { Text = params_[button2LabelText], BGCol = params_[button2LabelBG], FGCol = params_[button2LabelFG], TypeFace = params_[button2LabelStyle] } },
                    Button3 = (String.IsNullOrEmpty(params_[button3Text])) ? null : new AlertButtonWithLabel() { Text = params_[button3Text], IsSpecial = false, Action = ActionOnTapped, Label = (String.IsNullOrEmpty(params_[button3LabelText])) ? null : new AlertLabel() { Text = params_[button3LabelText], BGCol = params_[button3LabelBG], FGCol = params_[button3LabelFG], TypeFace = params_[button3LabelStyle] } },
                    BottomMargin = params_[bottomMargin].AsBool()
                };
                // The alert is written to the database as serialized JSON first and then put in
                // the in-memory alert cache, so both hold the same content.
                DAL.UpdateJMAlertInDB(ja.EntityId, ja.Version, ja.ExpiryUTC, ja.ThingEntityId, JsonConvert.SerializeObject(ja));
                SingletonSharedData.Instance.Locked_SetAlert(ja);
                res = "true";
            }
            else if (c == "DELETEALERT")         
            {
                Chk(cmd, 1, 1, ref params_, "Usage: DELETEALERT(alertEntityID) e.g. (\"ALERT_ACCEPTREJECT_JOB12345\")");
                s = params_[0];
                // The result reports whether the database removal succeeded; the cached copy is
                // deleted whatever that result is.
                b = DAL.RemoveJMAlertFromDB(s);
                SingletonSharedData.Instance.Locked_DeleteAlert(s);
                res = (b) ? "true" : "false";
            }
            else if (c == "ALERTEXISTS")         
            {
                Chk(cmd, 1, 1, ref params_, "Usage: ALERTEXISTS(alertEntityID) e.g. (\"ALERT_ACCEPTREJECT_JOB12345\")");
                s = params_[0];

                // Checks only the in-memory alert cache, not the database.
                if (SingletonSharedData.Instance.Locked_HasAlert(s)) res = "true";
                else res = "false";
            }
            else if (c == "SNOOZEALERT")         
            {
                Chk(cmd, 2, 2, ref params_, "Usage: SNOOZEALERT(alertEntityID, seconds) e.g. (\"ALERT_ACCEPTREJECT_JOB12345\", 30)");
                s = params_[0];
                x = 0;
                // A non-numeric seconds value skips the branch and returns "".
                if (int.TryParse(params_[1], out x))
                {
                    if (SingletonSharedData.Instance.Locked_HasAlert(s))
                    {
                        AlertV1 ja = SingletonSharedData.Instance.Locked_GetAlert(s);
                        // Moves the alert time to now plus the given seconds (e.g. 30 makes it due
                        // 30 seconds from now); the expiry time stays the same.
                        ja.TimeUTC = DateTime.UtcNow.AddSeconds(Convert.ToDouble(x));
                        DAL.UpdateJMAlertInDB(ja.EntityId, ja.Version, ja.ExpiryUTC, ja.ThingEntityId, JsonConvert.SerializeObject(ja));
                        SingletonSharedData.Instance.Locked_SetAlert(ja);
                        ja = null;
                        res = "true";
                    }
                    else
                        res = "false";
                }
            }
            else if (c == "QUEUERAW")         
                {
                // The optional third argument is stored as `value` in the payload; with fewer
                // arguments it is "".
                Chk(cmd, 1, 3, ref params_, "Usage: QueueRaw(data, optional type (defaults to \"raw\"), optional_action) e.g. (\"<jr><jid>123</jid></jr>\", \"raw\", \"jr\")");
                    string od;
                    if (params_.Count <= 2) od = "";
                    else od = params_[2];
                
                DateTime n = DateTime.Now;
                n = n.ToUniversalTime();

                // Wraps the raw data in a JSON envelope with the current UTC time in ticks and the
                // device identity values, so the queued item carries its origin and time.
                string v = JsonConvert.SerializeObject(new { value = od, t = n.Ticks, is1 = SingletonSharedData.Instance.Locked_Get(SDString.ID1), is2 = SingletonSharedData.Instance.Locked_Get(SDString.ID2), is3 = SingletonSharedData.Instance.Locked_Get(SDString.ID3), isall = SingletonSharedData.Instance.Locked_Get(SDString.IDs), data = params_[0] });

                // The queue type is "raw" alone, or "raw:" plus the second argument, e.g.
                // `QueueRaw(data, "jr")` queues as "raw:jr".
                string type = "raw" + ((params_.Count > 1) ? ":" + params_[1] : "");
                // The size limit comes from shared settings, and 512000 is used when that setting
                // is null.
                DAL.AddToQueue(type, v, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize) ?? 512000);
                res = "true";
            }
            else if (c == "QUEUE")         // => Queue("abc")3
            {        
                // Queues the JSON of one node found by path in either the local (`~`) or
                // persistent (`*`) data, with the queue type given by the first argument.
                Chk(cmd, 3, 3, ref params_, "Usage: Queue(type, isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"leginfo\", \"true\", \"job.dpts[1]\")");
                try
                {
                    JToken addThis = null;
                    // An argument of "true" reads from `dynEntityVars`, anything else from
                    // `dynEntity`.
                    if (params_[1].AsBool()) addThis = dynEntityVars.FindNode(params_[2]);
                    else addThis = dynEntity.FindNode(params_[2]);
                    if (addThis == null) throw new Exception("path not found");
                    string v = JsonConvert.SerializeObject(addThis);
                    DAL.AddToQueue(params_[0], v, SingletonSharedData.Instance.Locked_Get(SDIntQ.MaximumMessageSize) ?? 512000);
                    res = "true";
                }
                catch (Exception e)
                { throw new Exception("Usage: Queue(type, isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"leginfo\", \"true\", \"job.dpts[1]\")" + 
                    "\r\n" + e.Message); }
			

            }
            else if (c == "CREATEFAKELOCALDATA")         
			{
				try
				{
					// Works only when there is no local data, giving scripts without a thing an
					// empty `~` object to use; it never replaces existing local data.
					if (dynEntityVars != null) throw new Exception("Would overwirte an in-memory thing");

					dynEntityVars = new JObject();
				}
				catch (Exception e)
				{ throw new Exception("Usage: CreateFakeLocalData() - note: WILL FAIL IF THERE IS AN IN MEMORY THING ALREADY" +
					"\r\n" + e.Message); }
			}
			else if (c == "SERVICECOLOURS")         // => ServiceColours("D60")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: ServiceColours(\"name\") e.g. (\"D60\") - sets FG and BG Variables e.g. %BG=255,255,255");
                // `s` and `d` are the defaults for FG and BG, passed by reference so the lookup
                // can replace them; both variables are set even when the lookup fails.
                s = "255,255,255";
                d = "128,128,128";
                // Its return value alone decides the "true"/"false" result.
                b = SingletonSharedData.Instance.Locked_SyncList_BGColourWithNiceFGString("servicecolours", params_[0], ref s, ref d);
                GlobalVariableCache["FG"] = s;
                GlobalVariableCache["BG"] = d;
                if (b) res = "true";
                else res = "false";
            }

            // Persisted Variables
            else if (c == "SETPERSISTEDVARIABLE")
            {
                Chk(cmd, 2, 2, ref params_, "Usage: SetPersistedVariable(\"name\", \"value\" ) e.g. (\"LastSignInStatement\", \"01-Jan-2010 09:00:00\")");
                // Sets the variable in shared memory only; writing to storage happens separately
                // through `SAVEPERSISTEDVARIABLES`.
                SingletonSharedData.Instance.Locked_SetPersistedVariable(params_[0], params_[1],false);
                res = "true";
            }
            else if (c == "GETPERSISTEDVARIABLE")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: GetPersistedVariable(\"name\") e.g. (\"LastSignInStatement\")");
                res = SingletonSharedData.Instance.Locked_GetPersistedVariable(params_[0]);

            }
            else if (c == "SAVEPERSISTEDVARIABLES")
            {
                // Takes no argument check, so any arguments given are ignored.
                SingletonSharedData.Instance.Locked_SavePersistedVariables();
                res = "true";
            }
            else if (c == "SCREENEXISTS" || c == "HASSCREEN")         // => ScreenExists("SWS")
            {
                // `HASSCREEN` is an alias that shares this branch.
                Chk(cmd, 1, 1, ref params_, "Usage: ScreenExists( \"SWS\" ) : returns \"true/false\"");
                s = params_[0];
                res = "false";
                lock (SingletonSharedData.Instance.lockVersions)
                {
                    if (SingletonSharedData.Instance.DynamicScreens.ScreenExists(s))
                        res = "true";
                }
            }
            else if (c == "CRC")         // => CRC("text")
            {
                Chk(cmd, 1, 1, ref params_, "Usage: CRC(\"text\") : returns \"abc123\" (a crc hash)");
                using (MD5 md5 = MD5.Create())
                {
                    // Despite the function name this is an MD5 digest, returned as 32 uppercase
                    // hex characters with the dashes removed.
                    res=BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(params_[0]))).Replace("-", String.Empty);
                }
            }
            else if (c == "CRCOBJECT")         
            {        
                // Hashes the JSON of a node and its children, so two nodes with identical content
                // give the same hash.
                Chk(cmd, 2, 2, ref params_, "Usage: CRCObject(isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"false\", \"\\job.stops[1]\") : returns \"abc123\" (a crc hash of the node and its children)");
                try
                {
                    JToken check = null;
                    if (params_[0].AsBool()) check = dynEntityVars.FindNode(params_[1]);
                    else check = dynEntity.FindNode(params_[1]);

                    if (check != null)
                    {
                        // Looks for the node itself or an ancestor that sits inside an array or
                        // object; a found node whose value sits under a property still qualifies,
                        // because the property's parent is an object.
                        JToken found = check.AncestorsAndSelf().Where(j=>j.Parent is JArray || j.Parent is JObject).FirstOrDefault();
                        
                        if (found!=null)
                        { 
                            d = JsonConvert.SerializeObject(check);
                            using (MD5 md5 = MD5.Create())
                            {
                                res = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(d))).Replace("-", String.Empty);
                            }
                        }
                        else
                        {
                            // A null lookup leaves `res` as "", while a node with no such
                            // container ancestor gives "NOTFOUND".
                            res = "NOTFOUND";
                        }
                    }
                }
                catch(Exception e)
                {
                    // Out-of-range index errors raised by the path lookup (e.g. `[5]` on a 2-item
                    // array) are reported as "DIDNOTEXIST" instead of being thrown.
                    if (e.Message.Contains("was out of range"))
                    {
                        res = "DIDNOTEXIST";
                    }
                    else
                        throw new Exception("Usage: CRCObject(isTempField (true = in ~, false = in *), quotedPathWithoutStar) e.g. (\"false\", \"\\job.stops[1]\") : returns \"abc123\" (a crc hash of the node and its children)" +
                        "\r\n" + e.Message); 
                }
            }

            // Recursive Scripts
            else if (c == "APPLYSCRIPTTOTHINGS")         // => ApplyScriptToThings("DESPDIR", "12345", "",   "DESPDIR", "ACCEPTSILENTLY")
            {
                // Runs the named script on every database thing matching type, status and both
                // references, and the current thing is included when it matches.
                Chk(cmd, 6, 6, ref params_, "Usage: ApplyScriptToThings(\"JMType\", \"JMStatus\", \"reference1\", \"reference2\",   \"scriptJMType\", \"scriptName\") : e.g. (\"DESPDIR\", \"12345\", \"\",   \"DESPDIR\", \"ACCEPTSILENTLY\") - will get a list of matching things, and apply the script to them all (including ourself, if we matched in the database)");
                res = "true";
                List<Thing> things = new List<Thing>();
                bool updateme = false;
                // The loop variable `thing` hides the field, which is why the field is reached as
                // `this.thing` below.
                var back = DAL.GetThingsInDB(params_[0], params_[1], params_[2], params_[3]);
                foreach (var thing in back)
                {
                    // The current thing's database record is not copied; it is only flagged, so
                    // the script later runs on the in-memory instance.
                    if (this.thing != null && this.thing.EntityId == thing.EntityID)
                        updateme = true;
                    else
                        things.Add(new Thing(thing));
                }
                // Each matching thing gets its own `RunScript` call, with all calls sharing this
                // scripter's variable cache.
                for (int l2 =0;l2<things.Count;l2++)
				{
                    var newThing = things[l2];
					if (this.thing==null || this.thing.EntityId!=newThing.EntityId)
					{

						List<string> scriptLines = new List<string>();
						lock (SingletonSharedData.Instance.lockVersions)
						{
							scriptLines = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
						}
						if (scriptLines.Count > 0)
						{
							RunScript(scriptLines, ref GlobalVariableCache, ref newThing);
						}
						else
						{
							// A missing script sets "False" (capital F) and the loop goes on with
							// the remaining things.
							res = "False";
						}
					}
				}
				// The current thing is handled last, after all the others.
				if (updateme)
				{

					List<string> scriptLines = new List<string>();
					lock (SingletonSharedData.Instance.lockVersions)
					{
						scriptLines = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
					}
					if (scriptLines.Count > 0)
					{
						RunScript(scriptLines, ref GlobalVariableCache, ref this.thing);
					}
					else
					{
						res = "False";
					}
				}
                things.Clear();
                things = null;
            }
            else if (c == "APPLYSCRIPTTOOTHERTHINGS")         // => ApplyScriptToOtherThings("DESPDIR", "12345", "",   "DESPDIR", "ACCEPTSILENTLY")
            {
                // Same as `APPLYSCRIPTTOTHINGS`, except the current thing is skipped even when it
                // matches the database query.
                Chk(cmd, 6, 6, ref params_, "Usage: ApplyScriptToOtherThings(\"JMType\", \"JMStatus\", \"reference1\", \"reference2\",   \"scriptJMType\", \"scriptName\") : e.g. (\"DESPDIR\", \"12345\", \"\",   \"DESPDIR\", \"ACCEPTSILENTLY\") - will get a list of matching things, and apply the script to themall (ignoring the thing that is \"this\" thing)");
                res = "true";
                List<Thing> things = new List<Thing>();
                var back = DAL.GetThingsInDB(params_[0], params_[1], params_[2], params_[3]);
                foreach (var thing in back)
                {
                    things.Add(new Thing(thing));
                }
                for (int l2 = 0; l2 < things.Count; l2++)
                {
                    var newThing = things[l2];
					// Things are compared by `EntityId`, so the current thing's record is skipped
					// at this point.
					if (this.thing == null || this.thing.EntityId != newThing.EntityId)
					{

						List<string> scriptLines = new List<string>();
						lock (SingletonSharedData.Instance.lockVersions)
						{
							scriptLines = SingletonSharedData.Instance.ThingSettings.Script_For(params_[4], params_[5]);
						}
						if (scriptLines.Count > 0)
						{
							RunScript(scriptLines, ref GlobalVariableCache, ref newThing);
						}
						else
						{
							res = "False";
						}
					}
				}
                things.Clear();
                things = null;
            }
            
            // method calls from a device side
            else if (c == "LOCATIONASXML" || c == "LOCATIONASXMLTEXT")
            {
                // With one argument the age limit is 300 seconds and that argument is
                // `isAttribute`; with two, the first is the seconds, and a non-numeric value makes
                // `Convert.ToInt32` throw.
                Chk(cmd, 1, 2, ref params_, "Usage: LocationAsXML( [AcceptableSeconds], isAttribute ) - defaults to 300 (5 minutes)");
                if (params_.Count == 1)
                {
                    x = 300;
                    b = params_[0].AsBool();
                }
                else
                {
                    x = Convert.ToInt32(params_[0]);
                    b = params_[1].AsBool();
                }
                res = "";
                // A location update is forced before the XML is built.
                SingletonSharedData.Instance.Locked_ForceLocationUpdate();
                res= SingletonSharedData.Instance.Locked_LocationAsXML(x, b);
            }
            else
            {
                // Any name not matched above is passed to the base scripter, which returns the
                // result.
                res = base.HandleFunction(cmd, ref params_);
            }

            return res;
        }


        /// <summary>
        /// Runs script lines in order: labels are whole lines matched exactly, GOSUB/RETURN use
        /// `callstack`, and each active try pushes its end-label index onto `endstack` and its
        /// handler index onto `errorstack`.
        /// </summary>
        public static void RunScript(List<string> steps, ref Dictionary<string, string> globalVariableCache, ref Thing thing_)
        {
            List<int> callstack = new List<int>();
            List<int> endstack = new List<int>();
            List<int> errorstack = new List<int>();
            string label = "";
            string gosub = "";
            string linelabel = "";

            string endtry = "";
            string errorhandler = "";

            bool returnop = false;
            bool endop = false;
            string error = "";

            // Identity and profile values are refreshed into the shared cache on every run, so
            // nested runs overwrite them with the current values.
            globalVariableCache["ID1"] = SingletonSharedData.Instance.Locked_Get(SDString.ID1);
            globalVariableCache["ID2"] = SingletonSharedData.Instance.Locked_Get(SDString.ID2);
			globalVariableCache["ID3"] = SingletonSharedData.Instance.Locked_Get(SDString.ID3);
            globalVariableCache["IDS"] = SingletonSharedData.Instance.Locked_Get(SDString.IDs);
            globalVariableCache["PROFILE"] = SingletonSharedData.Instance.Locked_Get(SDString.Profile);

            // The same device id is stored under three variable names.
            string unique = CalvoVia.IoC.ContainerConfig.UniqueID;
			globalVariableCache["DEVICEID"] = unique;
			globalVariableCache["DEVICE"] = unique;
			globalVariableCache["DEVICE_ID"] = unique;
            globalVariableCache["NAVIGATION"] = "";


            // A new scripter over the same cache and thing; its setup resets `RESULT` to "".
            JMDeviceScripter jms = new JMDeviceScripter(ref thing_, ref globalVariableCache);
            int x = 0;
            bool fail = false;

            // Ends when execution runs past the last line or when a parse failure is not caught by
            // a handler.
            while (x < steps.Count && !fail)
            {
                try
                {
                    label = "";
                    gosub = "";
                    linelabel = "";
                    endtry = "";
                    errorhandler = "";
                    returnop = false;
                    endop = false;
                    // The line number stored here is 1-based.
                    globalVariableCache["SCRIPTLINENUMBER"] = Convert.ToString(x + 1);
                    // `ParseScriptLine` reports control flow through the ref outputs; at most one
                    // of them is acted on per line, in the order of the branches below.
                    fail = !(jms.ParseScriptLine(steps[x], ref linelabel, ref label, ref gosub, ref endtry, ref errorhandler, ref returnop, ref endop, ref error));
                    if (fail)
                    {
                        // `RESULT` holds the error text even when a try handler later catches the
                        // thrown exception.
                        globalVariableCache["RESULT"] = string.Format("Script error on line {0}; {1}", x + 1, error);
                        throw new Exception(error);
                    }
                    // Records the GOSUB line and jumps to the label line; the `x++` below resumes
                    // at the line after the label, e.g. a GOSUB at index 1 to a label at index 3
                    // continues at 4.
                    if (!String.IsNullOrEmpty(gosub))
                    {
                        callstack.Add(x);
                        // `IndexOf` needs a line equal to the upper-cased label, so label lines
                        // must appear in the script in upper case.
                        int gotoIndex = steps.IndexOf(gosub.ToUpper());
                        if (gotoIndex == -1) throw new Exception(string.Format("Gosub Label \"{0}\" not found from call on line {1}", gosub, x + 1));
                        x = gotoIndex;
                    }
                        
                    else if (!String.IsNullOrEmpty(label))
                    {
                        int gotoIndex = steps.IndexOf(label.ToUpper());
                        if (gotoIndex == -1) throw new Exception(string.Format("Label \"{0}\" not found from call on line {1}", label, x + 1));
                        x = gotoIndex;
                    }
                        
                    else if (!String.IsNullOrEmpty(endtry))
                    {
                        // Both labels must exist when the try starts, otherwise an error is thrown
                        // right away.
                        int endop2 = steps.IndexOf(endtry.ToUpper());
                        if (endop2 == -1) throw new Exception(string.Format("\"End Try\" Label \"{0}\" not found", endtry));
                        int onerrorgo = steps.IndexOf(errorhandler.ToUpper());
                        if (onerrorgo == -1) throw new Exception(string.Format("\"Error Handler\" Label \"{0}\" not found", errorhandler));
                        endstack.Add(endop2);
                        errorstack.Add(onerrorgo);
                    }
                        
                    else if (!String.IsNullOrEmpty(linelabel))
                    {  // most line types it will be empty for this, but for error handlers it won't
                        // Reaching the end label of the innermost try closes it by popping both
                        // stacks.
                        if (endstack.Count > 0 && x == endstack[endstack.Count - 1])
                        {
                            endstack.RemoveAt(endstack.Count - 1);
                            errorstack.RemoveAt(errorstack.Count - 1);
                        }
                    }
                        
                    else if (returnop)
                    {
                        // Pops the caller's index, and the `x++` below resumes after it, e.g. a
                        // RETURN back to a GOSUB at index 1 continues at index 2.
                        if (callstack.Count == 0) throw new Exception("RETURN without GOSUB");
                        x = callstack[callstack.Count - 1];
                        callstack.RemoveAt(callstack.Count - 1);
                    }
                        
                    else if (endop)
                    {
                        // END drops any pending returns and jumps to the last index, so the `x++`
                        // below ends the loop without the GOSUB-without-RETURN error.
                        callstack.Clear();
                        x = steps.Count - 1;   // METHOD, END
                    }
                    x++;
                }
                catch(Exception e)
                {
                    // Only an active try catches an error; with none, the exception goes up to the
                    // caller.
                    if (errorstack.Count > 0)
                    {
                        globalVariableCache["ERRORLINENUMBER"] = Convert.ToString(x+1);
                        globalVariableCache["ERRORMESSAGE"] = e.Message;
						globalVariableCache["ERRORCLASSNAME"] = e.GetType().Name;
						// The end-label index is pushed as a return point, so a RETURN inside the
						// handler resumes after the end label; a handler that never returns leaves
						// this entry and causes "GOSUB without RETURN".
						int o = endstack[endstack.Count - 1];
                        callstack.Add(o);
                        // No `x++` runs on this path, so execution restarts at the handler label
                        // line itself, and the try is popped before that.
                        x = errorstack[errorstack.Count-1];
                        endstack.RemoveAt(endstack.Count - 1);
                        errorstack.RemoveAt(errorstack.Count - 1);
                        fail = false;
                    }
                    else
                        throw;
                }
            }
            // Any GOSUB still open at the end of the script, including an unreturned error
            // handler, is reported as an error.
            if (callstack.Count > 0)
                throw new Exception("GOSUB without RETURN");
            jms = null;
            callstack = null;
            endstack = null;
            errorstack = null;
        }


    }
}
