/*
 * A collapsible group control that owns a list of child tracked controls. It hides or shows each
 * child's top layout together with a pair of collapse and expand icons. ToggleCollapsed reads the
 * collapse icon's visibility as the current state, so both icons must be assigned before any of
 * the three display methods run. When the group is required with a count style, validation counts
 * the satisfied children instead of checking the group itself.
 */
using System;
using System.Collections.Generic;
using SYREVIA.Core.Shared.Models.DynamicScreens;
using CalvoVia.Shared.Helpers;
using Xamarin.Forms;

namespace CalvoVia.Shared
{
    public class UIDSTaggedControl_Group : UIDSTrackedControl
    {
        public UIDSTaggedControl_Group()
        {
            // Starts empty so the loops below run zero times until children are added.
            Children = new List<UIDSTrackedControl>();
        }

        public List<UIDSTrackedControl> Children { get; set; }
        public Image imageview_collapse { get; set; }
        public Image imageview_expand { get; set; }

        public void Collapse()
        {
            for (Int32 i = Children.Count - 1; i >= 0; i--)     //collapse or remove has to be reversed too
            {
                this.Children[i].TopLayout.IsVisible = false;
            }
            imageview_collapse.IsVisible = false;
            imageview_expand.IsVisible = true;
        }

        public void Expand()
        {
            for (Int32 i = 0; i < Children.Count; i++)
            {
                this.Children[i].TopLayout.IsVisible = true;
            }
            imageview_expand.IsVisible = false;
            imageview_collapse.IsVisible = true;
        }

        public void ToggleCollapsed()
        {
            if (imageview_collapse.IsVisible)     //this is unusual.. collapse visible means its not collapsed, while true means it is
            {
                Collapse();     //so if the collapsed button is visible, do the collapsing
            } else
            {
                Expand();
            }
        }

        public override bool CheckRequiredMet(ref int MetCounter, ref string alertTitle_, ref string alertText_, ref List<string> RawValues, ref List<string> deMaskedValues)
        {
            if (control.Required.GetValueOrDefault(false))
            {
                bool bMeetsReqs = true;
                int MetCount = 0;
                // Children add to the local MetCount, not the caller's MetCounter, and only that
                // count decides the result; the children's own return values are unused. Children
                // can still overwrite the alert texts and append to both value lists. With
                // GroupRequiredCount 2, two met children pass both styles, while three pass
                // MinCount and fail ExactCount. A group with no children passes ExactCount only
                // when the count is 0.
                switch (control.GroupRequiredStyle)
                {
                    case ScreenGroupRequiredStyle.ExactCount:
                        for (int i = 0; i < Children.Count; i++)
                        {
                            Children[i].CheckRequiredMet(ref MetCount, ref alertTitle_, ref alertText_, ref RawValues, ref deMaskedValues);       //calculate how many names have reqs met
                        }
                        bMeetsReqs = (MetCount == control.GroupRequiredCount);
                        break;
                    case ScreenGroupRequiredStyle.MinCount:
                        for (int i = 0; i < Children.Count; i++)
                        {
                            Children[i].CheckRequiredMet(ref MetCount, ref alertTitle_, ref alertText_, ref RawValues, ref deMaskedValues);       //calculate how many names have reqs met
                        }
                        bMeetsReqs = (MetCount >= control.GroupRequiredCount);
                        break;
                    // Any other group style falls back to the base check for this control.
                    default:
                        return base.CheckRequiredMet(ref MetCounter, ref alertTitle_, ref alertText_, ref RawValues, ref deMaskedValues);
                }
                return bMeetsReqs;      //when we meet our required count..
            }
            else
            {
                return base.CheckRequiredMet(ref MetCounter, ref alertTitle_, ref alertText_, ref RawValues, ref deMaskedValues);
            }
        }
    }
}
