/*
 * Models one page of a dynamic screen: its controls, its standard and hidden actions, the actions
 * that need validation or saving, and its signature and photo options. ValidateForSave checks
 * action names and the validate and save lists. It resolves names through FindAction, which
 * searches standard actions before hidden ones. The UpgradeFrom overloads walk the controls and
 * actions to bring an older page up to date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
    public class TScreenPage
    {
        /// <summary>
        /// Starts with empty control and action lists; SignatureUseImage is the only option that
        /// starts true.
        /// </summary>
        public TScreenPage()
        {
            Controls = new List<TScreenControl>();
            StandardActions = new List<TStatusStackAction>();
            HiddenActions = new List<TStatusStackAction>();
            ShowSignature = false;
            SignatureRequired = false;
            SignatureUseImage = true;
            ShowPhotoDraw = false;
            PhotoDrawRequired = false;
        }

        public string name { get; set; }

        /// <summary>
        /// Every name listed here must resolve through FindAction, and no name may appear in both
        /// arrays; either array may be null.
        /// </summary>
        public string[] ActionsThatRequireValidation { get; set; }
        public string[] ActionsThatRequireSaving { get; set; }

        public List<TScreenControl> Controls { get; set; }

        public List<TStatusStackAction> StandardActions { get; set; }
        public List<TStatusStackAction> HiddenActions { get; set; }

        public bool ShowSignature { get; set; }
        public bool SignatureRequired { get; set; }
        public bool SignatureUseImage { get; set; }
        public bool ShowPhotoDraw { get; set; }
        public bool PhotoDrawRequired { get; set; }


        //returns errMsg if issues are found
        public bool ValidateForSave(out string errMsg)
        {
            bool valid = true;
            errMsg = "";
            //Check that all standardActions have unique names
            List<string> usedSAnames = new List<string>();

            if (valid)
            {
                // Standard and hidden actions share one list of used names, so a duplicate among
                // standard actions, among hidden actions, or across the two fails. Checking stops
                // at the first problem, and errMsg describes only that one.
                foreach (TStatusStackAction ssa in StandardActions)
                {
                    if (valid)
                    {
                        if (usedSAnames.Contains(ssa.name))
                        {
                            errMsg = string.Format("Standard Action [{0}] [{1}] is using an existing name", ssa.name, ssa.DisplayName);
                            valid = false;
                        }
                        else
                        {
                            usedSAnames.Add(ssa.name);
                        }
                    }
                }
            }



            //Check that standardActions and hiddenActions do not share the same names
            //for namespace sake, hidden actions are also accessed/named without the _HIDDEN_ prefix, so can not both in the same name
            
            if (valid)
            {
                foreach (TStatusStackAction ssa in HiddenActions)
                {
                    if (valid)
                    {
                        if (usedSAnames.Contains(ssa.name))
                        {
                            errMsg = string.Format("Hidden Action [{0}] [{1}] is using an existing name", ssa.name, ssa.DisplayName);
                            valid = false;
                        }
                        else
                        {
                            usedSAnames.Add(ssa.name);
                        }
                    }
                }
            }



            //Check that actions validate/save is correct
            if (valid)
            {
                int i = 0;

                // Each validation entry must resolve to an action; FindAction is asked for a copy,
                // but only whether it returns null matters here.
                while(valid && ActionsThatRequireValidation != null && i < ActionsThatRequireValidation.Length)
                {
                    if (FindAction(ActionsThatRequireValidation[i], true) == null)
                    {
                        valid = false;
                        errMsg = string.Format("Can not find Action [{0}] (that requires validation for click)", ActionsThatRequireValidation[i]);
                    }

                    i++;
                }

                if (valid && ActionsThatRequireSaving != null)
                {
                    i = 0;

                    // Save entries must also resolve, and one that also appears in the validation
                    // list fails. For example, an action named Done in both arrays gives the
                    // both-lists message.
                    while (valid && i < ActionsThatRequireSaving.Length)
                    {
                        string ractn = ActionsThatRequireSaving[i];
                        if (FindAction(ractn, true) == null)
                        {
                            valid = false;
                            errMsg = string.Format("Can not find Action [{0}] (that requires saving for click)", ractn);
                        }
                        else if (ActionsThatRequireValidation != null && ActionsThatRequireValidation.Contains(ractn))
                        {
                            valid = false;
                            errMsg = string.Format("Controls cannot be in both save and validate list [{0}]", ractn);
                        }

                        i++;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Compares names exactly, standard actions first and then hidden ones, so a name in both
        /// lists returns the standard action. The first match is kept even though the loops
        /// continue. With deepCopy the caller gets the result of TStatusStackAction.DeepCopy
        /// instead of the stored instance. It returns null when nothing matches.
        /// </summary>
        public TStatusStackAction FindAction(string name_, bool deepCopy = false)
        {
            TStatusStackAction foundAction = null;

            if (foundAction == null)
            {
                foreach (TStatusStackAction ssa in StandardActions)
                {
                    if (foundAction == null && ssa.name == name_)
                    {
                        if (deepCopy)
                            foundAction = TStatusStackAction.DeepCopy(ssa);
                        else
                            foundAction = ssa;
                    }
                }
            }

            if (foundAction == null)
            {
                foreach (TStatusStackAction ssa in HiddenActions)
                {
                    if (foundAction == null && ssa.name == name_)
                    {
                        if (deepCopy)
                            foundAction = TStatusStackAction.DeepCopy(ssa);
                        else
                            foundAction = ssa;
                    }
                }
            }

            return foundAction;
        }
        
        /// <summary>
        /// Pairs each current control with the old control at the same index, so oldPage must have
        /// at least as many controls as this page.
        /// </summary>
        public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.DynamicScreens.TScreenPage oldPage)
        {
            //Migrate child controls
            for (int oc = 0; oc < Controls.Count; oc++)
            {
                Controls[oc].UpgradeFrom(oldPage.Controls[oc]);
            }
        }
        /// <summary>
        /// The version steps add up: oldVersion 1 upgrades all actions and then the controls, 2
        /// upgrades only the controls, and 3 or more changes nothing.
        /// </summary>
        public void UpgradeFrom(int oldVersion)
        {
            if (oldVersion < 2)
            {
                //StandardActions
                if (StandardActions != null)
                {
                    for (int a = 0; a < StandardActions.Count; a++)
                    {
                        StandardActions[a].UpgradeFrom(0);
                    }
                }

                //HiddenActions
                if (HiddenActions != null)
                {
                    for (int a = 0; a < HiddenActions.Count; a++)
                    {
                        HiddenActions[a].UpgradeFrom(0);
                    }
                }
            }

            if (oldVersion < 3)
            {
                for (int oc = 0; oc < Controls.Count; oc++)
                {
                    Controls[oc].UpgradeFrom(oldVersion);
                }
            }
        }
    }
}
