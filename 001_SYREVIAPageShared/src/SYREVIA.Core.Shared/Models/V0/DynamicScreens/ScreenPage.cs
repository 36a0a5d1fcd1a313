/*
 * TScreenPage describes one page of a dynamic screen. It holds a list of controls, standard and
 * hidden action lists, arrays that name actions needing validation or saving, and flags for a
 * signature and a photo drawing. ValidateForSave and FindAction use the same rules as
 * THCListScreen. Names must be unique across both action lists, and every named action must
 * resolve. A name may not be in both arrays. Lookups search standard actions before hidden ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
    public class TScreenPage
    {
        /// <summary>
        /// Lists start empty so the validation and lookup loops can run on a new page. Signature
        /// and photo drawing start off and not required, with SignatureUseImage true.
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
        public string[] ActionsThatRequireValidation { get; set; }
        public string[] ActionsThatRequireSaving { get; set; }
        public bool ShowSignature { get; set; }
        public bool SignatureRequired { get; set; }
        public bool SignatureUseImage { get; set; }

        public bool ShowPhotoDraw { get; set; }
        public bool PhotoDrawRequired { get; set; }

        public List<TScreenControl> Controls { get; set; }
        public List<TStatusStackAction> StandardActions { get; set; }
        public List<TStatusStackAction> HiddenActions { get; set; }

        /// <summary>
        /// Returns true with an empty errMsg when all checks pass. Only the action lists and the
        /// two name arrays are checked, not the entries of Controls. Each check stops at the first
        /// failure, so errMsg holds only the first problem found.
        /// </summary>
        public bool ValidateForSave(out string errMsg)
        {
            bool result = true;
            errMsg = "";

            // Names from both action lists go into one list, so a hidden action that reuses any
            // standard action's name is reported.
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
                int fillNum = 0;
                // A null ActionsThatRequireValidation counts as empty. Each listed name must be
                // found by FindAction among standard or hidden actions.
                while ((result == true) && (this.ActionsThatRequireValidation != null) && (fillNum < this.ActionsThatRequireValidation.Length))
                {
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
                            errMsg = String.Format("Controls cannot be in both save and validate list [{0}]", this.ActionsThatRequireSaving[fillNum]);
                        }


                        fillNum++;
                    }
                }
                

            }



            return result;
        }

        /// <summary>
        /// Uses exact, case-sensitive name equality and keeps the first match. Standard actions are
        /// searched before hidden ones. Returns null when no name matches. When deepCopy is true,
        /// the result comes from TStatusStackAction.DeepCopy rather than being the stored element.
        /// </summary>
        public TStatusStackAction FindAction(string name_, bool deepCopy = false)
        {
            TStatusStackAction result = null;
            if (result == null)
            {
                foreach (TStatusStackAction ssa_ in this.StandardActions)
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
