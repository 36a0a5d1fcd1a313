/*
 * THCListScreen describes a list screen: its name, display name, style, scanner settings, two
 * lists of actions and two arrays that name actions needing validation or saving. Before a save,
 * ValidateForSave checks that action names are unique across both lists. It also checks, through
 * FindAction, that every name in the two arrays resolves to an action. A name may not appear in
 * both arrays. FindAction looks in the standard list first and then the hidden list. DeepCopy
 * builds an independent copy by round-tripping the object through Json.NET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
    public class THCListScreen
    {
        /// <summary>
        /// Both action lists start empty and the style starts at DM1, so ValidateForSave and
        /// FindAction can walk the lists on a new instance.
        /// </summary>
        public THCListScreen()
        {
            StandardActions = new List<TStatusStackAction>();
            HiddenActions = new List<TStatusStackAction>();
            Style = HCLStyleType.DM1;
        }
        /// <summary>
        /// Serializes with Json.NET, parses into a JObject and converts back. The copy therefore
        /// holds only what Json.NET writes and reads for this type, and it shares no list instances
        /// with the source. A null input returns null.
        /// </summary>
        public static THCListScreen DeepCopy(THCListScreen other)
        {
            THCListScreen result = null;
            if (other != null)
                result = (JObject.Parse(JsonConvert.SerializeObject(other))).ToObject<THCListScreen>();
            return result;
        }

        public string name { get; set; }
        public string DisplayName { get; set; }
        public HCLStyleType Style { get; set; }
        
        //scanning
        public Boolean UsesScanner { get; set; }
        public String BarcodeMask { get; set; }
        public StatusStackBackFlowType DeallocationHandling { get; set; }

        public string[] ActionsThatRequireValidation { get; set; }
        public string[] ActionsThatRequireSaving { get; set; }

        public List<TStatusStackAction> StandardActions { get; set; }
        public List<TStatusStackAction> HiddenActions { get; set; }

        public bool? HomeButtonOverride { get; set; }

        /// <summary>
        /// Returns true with an empty errMsg when every check passes. Checks run in a fixed order:
        /// standard names, hidden names, the validation list, then the saving list. The result flag
        /// halts each loop at the first failure, so errMsg describes only that first problem.
        /// </summary>
        public bool ValidateForSave(out string errMsg)
        {
            bool result = true;
            errMsg = "";

            // One list collects names from both action lists, so a hidden action that reuses a
            // standard action's name also fails. Example: standard ["ok", "back"] and hidden
            // ["ok"] give "Hidden Action [ok] [...] is using an existing name".
            List<string> list_names = new List<string>();
            if (result == true)
            {
                foreach (TStatusStackAction ssa_ in this.StandardActions)
                {
                    if (result == true)
                    {
                        if (list_names.Contains(ssa_.name))
                        {
                            errMsg = String.Format("Standard Action [{0}] [{1}] is using an existing name", ssa_.name, ssa_.DisplayName);
                            result = false;
                        }
                        else
                        {
                            list_names.Add(ssa_.name);
                        }
                    }
                }
            }

            if (result == true)
            {
                foreach (TStatusStackAction ssa_ in this.HiddenActions)
                {
                    if (result == true)
                    {
                        if (list_names.Contains(ssa_.name))
                        {
                            errMsg = String.Format("Hidden Action [{0}] [{1}] is using an existing name", ssa_.name, ssa_.DisplayName);
                            result = false;
                        }
                        else
                        {
                            list_names.Add(ssa_.name);
                        }
                    }

                }
            }

            if (result == true)
            {
                // A null ActionsThatRequireValidation is treated as empty, and the loop does not
                // run.
                int fillNum = 0;
                while ((result == true) && (this.ActionsThatRequireValidation != null) && (fillNum < this.ActionsThatRequireValidation.Length))
                {
                    // FindAction is asked for a copy here, but only whether it returns null
                    // matters. The lookup covers both standard and hidden actions.
                    if (FindAction(this.ActionsThatRequireValidation[fillNum], true) == null)
                    {
                        result = false;
                        errMsg = String.Format("Can not find Action [{0}] (that requires validation for click)", this.ActionsThatRequireValidation[fillNum]);
                    }
                    fillNum++;
                }

                if ((result == true) && (this.ActionsThatRequireSaving != null))
                {
                    fillNum = 0;
                    while ((result == true) && (fillNum < this.ActionsThatRequireSaving.Length))
                    {
                        if (FindAction(this.ActionsThatRequireSaving[fillNum], true) == null)
                        {
                            result = false;
                            errMsg = String.Format("Can not find Action [{0}] (that requires saving for click)", this.ActionsThatRequireSaving[fillNum]);
                        }
                        else if ((this.ActionsThatRequireValidation != null) && this.ActionsThatRequireValidation.Contains(this.ActionsThatRequireSaving[fillNum]))
                        {
                            result = false;
                            errMsg = String.Format("Cannot be in both save and validate list [{0}]", this.ActionsThatRequireSaving[fillNum]);
                        }


                        fillNum++;
                    }
                }
                


            }



            return result;
        }

        /// <summary>
        /// Matches on exact, case-sensitive string equality with name_. Standard actions win over
        /// hidden ones with the same name. Returns null when nothing matches. With deepCopy set, it
        /// returns the result of TStatusStackAction.DeepCopy instead of the list element itself.
        /// </summary>
        public TStatusStackAction FindAction(string name_, bool deepCopy = false)
        {
            TStatusStackAction result = null;
            if (result == null)
            {
                foreach (TStatusStackAction ssa_ in this.StandardActions)
                {
                    // The null guard keeps the first match even though the loop carries on through
                    // the rest of the list.
                    if ((result == null) && (ssa_.name == name_))
                    {
                        if (deepCopy)
                            result = TStatusStackAction.DeepCopy(ssa_);
                        else
                            result = ssa_;
                    }
                }
            }

            if (result == null)
            {
                foreach (TStatusStackAction ssa_ in this.HiddenActions)
                {
                    if ((result == null) && (ssa_.name == name_))
                    {
                        if (deepCopy)
                            result = TStatusStackAction.DeepCopy(ssa_);
                        else
                            result = ssa_;
                    }
                }
            }

            return result;
        }
    }

}
