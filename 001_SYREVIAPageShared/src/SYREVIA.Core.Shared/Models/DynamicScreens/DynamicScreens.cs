/*
 * Holds the app's dynamic screens and list screens as read from JSON, checks them before saving,
 * and raises older stored structures to the current structure number. Load first reads only the
 * structure value, then deserializes into these types. For structure 0 it also reads the older V0
 * model and copies it across by position, then applies the numbered upgrade steps. ValidateForSave
 * walks every screen's pages and their control trees, stops at the first failure and returns that
 * message through its out parameter. Lookups match names exactly, and can return a deep copy made
 * by a JSON round trip.
 */
using SYREVIA.Core.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
  public class TDynamicScreens 
  {

    /// <summary>
    /// The constructor leaves screens unset, so it stays null until deserialization fills it; the
    /// methods that loop over or search it need it to be set.
    /// </summary>
    public TDynamicScreens()
    {
      // A deserialized object keeps this latest value only when the JSON has no structure of its
      // own, because Newtonsoft assigns properties after the constructor has run.
      structure = Convert.ToString(TDynamicScreens.LATEST_STRUCTURE);
      hclistscreens = new List<THCListScreen>();
    }




    public string version { get; set; }
    public string structure { get; set; }
    public List<TDynamicScreen> screens { get; set; }

    /// <summary>
    /// Tags and group ids are cleared per screen, not per page, so they must be unique across all
    /// pages of one screen. For each page the order is: the page's own check, then the control
    /// tree, then the action lists. Every name in either list must resolve through FindAction, and
    /// a name may not be in both lists.
    /// </summary>
    public bool ValidateForSave(out string errMsg)
    {
      bool ok = true;
      errMsg = "";

      List<string> tags = new List<string>();
      List<string> groupids = new List<string>();

      // Dynamic Screens validate
      for (int isc = 0; ok && isc < screens.Count; isc++)
      {
        TDynamicScreen screen_ = screens[isc];
        tags.Clear();
        groupids.Clear();
        for (int ipg = 0; ok && ipg < screen_.Pages.Count; ipg++)
        {
          TScreenPage page_ = screen_.Pages[ipg];
          if (ok)
          {
            ok = page_.ValidateForSave(out errMsg);
          }
          if (!ok)
          {
            // Wraps the page's own message with screen and page names so the caller can locate the
            // failure.
            errMsg = $"Screen [{screen_.name}], Page [{page_.name}], [{errMsg}]";
          }

          // The leading ok short-circuits the recursion, so an earlier message in errMsg is kept.
          ok = ok && Recurse_IterateControlsForValidate(page_.Controls, ref tags, ref groupids, screen_.name, page_, ref errMsg);


          if (ok)
          {
            if (page_.ActionsThatRequireValidation!= null)
            {
              foreach (string acn in page_.ActionsThatRequireValidation)
              {
                if (ok && page_.FindAction(acn, false) == null)
                {
                  ok = false;
                  errMsg = $"Screen [{screen_.name}], Page [{ page_.name}] cannot find action that requires controls validated [{acn}]";
                }
              }
            }
            if (page_.ActionsThatRequireSaving != null)
            {
              foreach (string acn in page_.ActionsThatRequireSaving)
              {
                if (ok && page_.FindAction(acn, false) == null)
                {
                  ok = false;
                  errMsg = $"Screen [{screen_.name}], Page [{ page_.name}] cannot find action that requires controls saving [{acn}]";
                }
                else if (page_.ActionsThatRequireValidation != null && page_.ActionsThatRequireValidation.Contains(acn))
                {
                  ok = false;
                  errMsg = $"Screen [{screen_.name}], Page [{page_.name}] controls cannot be in both save and validate list [{acn}]";
                }
              }
            }
          }
        }
      }


      // HCListScreens validate

      if (ok)
      {
        // List screens are checked only after every dynamic screen has passed; they have no
        // control tree, so the cleared tag lists are not used here.
        for (int isc = 0; ok && isc < hclistscreens.Count; isc++)
        {
          THCListScreen screen_ = hclistscreens[isc];
          tags.Clear();
          groupids.Clear();

          if (ok)
          {
            ok = screen_.ValidateForSave(out errMsg);
          }
          if (!ok)
          {
            errMsg = $"HCList Screen [{screen_.name}], [{errMsg}]";
          }
          if (ok)
          {
            if (screen_.ActionsThatRequireValidation != null)
            {
              foreach (string acn in screen_.ActionsThatRequireValidation)
              {
                if (ok && screen_.FindAction(acn, false) == null)
                {
                  ok = false;
                  errMsg = $"HCList Screen [{screen_.name}], cannot find action that requires controls validated [{acn}]";
                }
              }
            }
            if (screen_.ActionsThatRequireSaving != null)
            {
              foreach (string acn in screen_.ActionsThatRequireSaving)
              {
                if (ok && screen_.FindAction(acn, false) == null)
                {
                  ok = false;
                  errMsg = $"HCList Screen [{screen_.name}], cannot find action that requires controls saving [{acn}]";
                }
                else if (screen_.ActionsThatRequireValidation != null && screen_.ActionsThatRequireValidation.Contains(acn))
                {
                  ok = false;
                  errMsg = $"HCList Screen [{screen_.name}], cannot be in both save and validate list [{acn}]";
                }
              }
            }
          }
        }
      }


      return ok;
    }

    /// <summary>
    /// Fails on the first bad control and writes errMsg. Tags are case-insensitively barred from
    /// SIGNATURE, PHOTODRAW and DRAW. Tag uniqueness is enforced only for controls without a
    /// Condition, so conditional controls may share a tag. GroupIDs must be unique, links must
    /// resolve, and label hidden actions must exist on the page. Groups recurse into ChildControls
    /// and share the same tag and id lists.
    /// </summary>
    bool Recurse_IterateControlsForValidate(List<TScreenControl> controls, ref List<string> tags, ref List<string> groupids, string screenName, TScreenPage page_, ref string errMsg)
    {
      bool ok = true;
      for (int ictl = 0; ok && ictl < controls.Count; ictl++)
      {
        string tag = controls[ictl].Tag;
        if (!string.IsNullOrEmpty(tag))
        {
          if (tag.ToUpper() == "SIGNATURE" || tag.ToUpper() == "PHOTODRAW" || tag.ToUpper() == "DRAW")
          {
            ok = false;
            errMsg = $"Screen [{screenName}], Page [{page_.name}] cannot have a control with reserved \"Tag\" of [\"{tag}\"]";

          }
          else if (string.IsNullOrEmpty(controls[ictl].Condition))
          {
            if (tags.Contains(tag))
            {
              ok = false;
              errMsg = $"Screen [{screenName}], Page [{page_.name}] has a control with a duplicate \"Tag\" [{tag}]";
            }
            else
            {
              tags.Add(tag);
            }
          }
        }
        if (ok)
        {
          if (controls[ictl].ControlType == ScreenControlType.Group && string.IsNullOrEmpty(controls[ictl].GroupID))
          {
            // This fills in the id on the model itself, so validation changes the data. For
            // example, with two ids already recorded it assigns "GROUP3", which then goes through
            // the same duplicate check as a given id.
            controls[ictl].GroupID = "GROUP" + Convert.ToString(groupids.Count + 1);
          }
        }
        tag = controls[ictl].GroupID;
        if (ok && !string.IsNullOrEmpty(tag))
        {
          if (groupids.Contains(tag))
          {
            ok = false;
            errMsg = $"Screen [{screenName}], Page [{page_.name}] has a control with a duplicate \"GroupID\" [{tag}]";
          }
          else
          {
            groupids.Add(tag);
          }
        }
        string sLinked = controls[ictl].LinkedControl;
        if (ok && !string.IsNullOrEmpty(sLinked))
        {
          // The self-link check ignores case.
          if (sLinked.ToLower() == (controls[ictl].Tag ?? "").ToLower())
          {
            ok = false;
            errMsg = $"Screen [{screenName}], Page [{page_.name}] control cannot link to itself [{controls[ictl].Tag}]";
          }
          else
          {
            // look for the control
            TScreenControl ctl = controls.Where(c => c.Tag == sLinked).FirstOrDefault();
            // The lookup uses an exact, case-sensitive Tag match. It searches only the list at the
            // current level, so a control inside a group can link only to its siblings.
            if (ctl == null)
            {
              ok = false;
              errMsg = $"Screen [{screenName}], Page [{page_.name}] control cannot find linked control [{sLinked}]";
              if (!string.IsNullOrEmpty(controls[ictl].Tag))
              {
                errMsg += $" from control [{controls[ictl].Tag}]";
              }
            }
          }

        }

        for (int ilb = 0; ok && ilb < controls[ictl].Labels.Count; ilb++)
        {
          string acn = controls[ictl].Labels[ilb].HiddenActionName;
          if (!string.IsNullOrEmpty(acn))
          {
            if (ok && page_.FindAction(acn, false) == null)
            {
              ok = false;
              // Untagged controls are named by their 1-based position and type name, for example
              // "3-Group" for a third control with no tag.
              string cname = !string.IsNullOrEmpty(controls[ictl].Tag) ? controls[ictl].Tag:$"{ictl + 1}-{Enum.GetName(typeof(ScreenControlType),controls[ictl].ControlType)}";
              errMsg = $"Screen [{screenName}], Page [{ page_.name}] cannot find hidden action [{acn}] for control [{cname}]";
            }
          }
        }
        if (ok && controls[ictl].ControlType == ScreenControlType.Group)
        {
          ok = Recurse_IterateControlsForValidate(controls[ictl].ChildControls, ref tags, ref groupids, screenName, page_, ref errMsg);
        }

      }
      return ok;
    }


    /// <summary>
    /// Compares names exactly and case-sensitively.
    /// </summary>
    public bool ScreenExists(string name_)
    {
      var screen_ = screens.Where(s => s.name == name_).FirstOrDefault();
      if (screen_ != null)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns null when no name matches. With deepCopy the caller gets an independent object, so
    /// edits to it leave the stored list unchanged.
    /// </summary>
    public TDynamicScreen FindScreen(string name_, bool deepCopy = false)
    {
      var screen_ = screens.Where(s => s.name == name_).FirstOrDefault();
      if (screen_ != null)
      {
        if (deepCopy)
        {
          return TDynamicScreen.DeepCopy(screen_);
        }
        return screen_;
      }
      return null;
    }

    public List<THCListScreen> hclistscreens { get; set; }

    public bool HCListScreenExists(string name_)
    {
      var screen_ = hclistscreens.Where(s => s.name == name_).FirstOrDefault();
      if (screen_ != null)
      {
        return true;
      }
      return false;
    }

    public THCListScreen FindHCListScreen(string name_, bool deepCopy = false)
    {
      var screen_ = hclistscreens.Where(s => s.name == name_).FirstOrDefault();
      if (screen_ != null)
      {
        if (deepCopy)
        {
          return THCListScreen.DeepCopy(screen_);
        }
        return screen_;
      }
      return null;
    }

    /// <summary>
    /// Both lists must exist and hold the same number of screens, because old and new screens are
    /// paired by index. List screens get no old data and are given step 1 instead. The result is
    /// marked structure 1, ready for the numbered steps.
    /// </summary>
    public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.DynamicScreens.TDynamicScreens oldDynamicScreens)
    {
      if (this.screens == null)
      {
        throw new Exception("Could not deserialize as new");
      }
      if (oldDynamicScreens == null || oldDynamicScreens.screens == null)
      {
        throw new Exception("Could not deserialize old");
      }
      if (oldDynamicScreens.screens.Count != this.screens.Count)
      {
        throw new Exception("Screen count differs");
      }
      for (int iscr = 0; iscr < oldDynamicScreens.screens.Count; iscr++)
      {
        this.screens[iscr].UpgradeFrom(oldDynamicScreens.screens[iscr]);

      }

      if (this.hclistscreens != null && oldDynamicScreens.hclistscreens != null)
      {
        for (int iscr = 0; iscr < oldDynamicScreens.hclistscreens.Count; iscr++)
        {
          this.hclistscreens[iscr].UpgradeFrom(1);
        }
      }
      this.structure = "1";
    }
    /// <summary>
    /// Steps run in sequence. Input 1 runs step 1 on every screen, sets structure 2, then falls
    /// into the second block, which runs step 2 and sets the latest number, 3. Input 2 runs only
    /// the second block. Input 3 or above changes nothing.
    /// </summary>
    public void UpgradeFrom(int oldVersion)
    {
      if (oldVersion == 1)
      {
        for (int iscr = 0; iscr < this.screens.Count; iscr++)
        {
          this.screens[iscr].UpgradeFrom(oldVersion);
        }
        if (this.hclistscreens != null)
        {
          for (int iscr = 0; iscr < this.hclistscreens.Count; iscr++)
          {
            this.hclistscreens[iscr].UpgradeFrom(oldVersion);
          }
        }
        this.structure = "2";
        oldVersion = Convert.ToInt32(this.structure);
      }
      if (oldVersion < TDynamicScreens.LATEST_STRUCTURE)
      {

        for (int iscr = 0; iscr < this.screens.Count; iscr++)
        {
          this.screens[iscr].UpgradeFrom(oldVersion);
        }
        if (this.hclistscreens != null)
        {
          for (int iscr = 0; iscr < this.hclistscreens.Count; iscr++)
          {
            this.hclistscreens[iscr].UpgradeFrom(oldVersion);
          }
        }

        // Jumps straight to the latest number after one step, so the second block covers exactly
        // one step.
        oldVersion = LATEST_STRUCTURE;
        this.structure = Convert.ToString(oldVersion);
      }


    }

    /// <summary>
    /// Stored structures below this number are upgraded by Load.
    /// </summary>
    public static int LATEST_STRUCTURE = 3;

    /// <summary>
    /// A missing or empty structure counts as 0, and non-numeric text makes Convert.ToInt32 throw.
    /// Trace for structure 0: deserialize as current, read the V0 form, copy across to reach 1,
    /// then UpgradeFrom(1) to reach 3. A structure of 3 or more is deserialized with no upgrade.
    /// Old-structure JSON without screens throws.
    /// </summary>
    public static TDynamicScreens Load(JToken jtMessage)
    {
      // Look at structure, then the deserialize as appropriate
      TStructureOnlyDynamicScreen d = jtMessage.ToObject<TStructureOnlyDynamicScreen>();
      int iStructure = 0;
      if (!string.IsNullOrEmpty(d.structure))
      {
        iStructure = Convert.ToInt32(d.structure);
      }

      if (iStructure < TDynamicScreens.LATEST_STRUCTURE)
      {

        TDynamicScreens outds = jtMessage.ToObject<TDynamicScreens>();
        if (outds == null || outds.screens == null)
        {
          throw new Exception("Could not deserialize as new");
        }
        if (iStructure < 1)
        {
          SYREVIA.Core.Shared.Models.V0.DynamicScreens.TDynamicScreens indds = jtMessage.ToObject<SYREVIA.Core.Shared.Models.V0.DynamicScreens.TDynamicScreens>();

          outds.UpgradeFrom(indds);
          outds.structure = "1";
          iStructure = 1;
        }
        if (iStructure < TDynamicScreens.LATEST_STRUCTURE)
        {
          outds.UpgradeFrom(iStructure);

        }
        return outds;
      }
      return jtMessage.ToObject<TDynamicScreens>();
    }





  }
  /// <summary>
  /// A named screen with its ordered pages; the upgrade methods forward to each page.
  /// </summary>
  public class TDynamicScreen 
  {
    public TDynamicScreen()
    {
      Pages = new List<TScreenPage>();
    }
    /// <summary>
    /// Returns null for null input. The copy holds only what JSON serialization writes and reads
    /// back.
    /// </summary>
    public static TDynamicScreen DeepCopy(TDynamicScreen other)
    {
      TDynamicScreen ret = null;
      if (other != null)
      {
        ret = JObject.Parse(JsonConvert.SerializeObject(other)).ToObject<TDynamicScreen>();
      }
      return ret;
    }
    public string name { get; set; }
    public string DisplayName { get; set; }
    public string[] ScriptDisplay { get; set; }
    public StatusStackBackFlowType DeallocationHandling { get; set; }
    public bool? HomeButtonOverride { get; set; }
    //  New array
    public List<TScreenPage> Pages { get; set; }


    /// <summary>
    /// The old screen must have at least as many pages as this one, because pages are paired by
    /// index.
    /// </summary>
    public void UpgradeFrom(SYREVIA.Core.Shared.Models.V0.DynamicScreens.TDynamicScreen oldScreen)
    {
      // Not guessing... its a 1:1 map of structure for every difference 
      for (int iscrpa = 0; iscrpa < this.Pages.Count; iscrpa++)
      {
        this.Pages[iscrpa].UpgradeFrom(oldScreen.Pages[iscrpa]);
      }
    }
    /// <summary>
    /// Passes the same step number to every page, in order.
    /// </summary>
    public void UpgradeFrom(int oldversion)
    {
      // Not guessing... its a 1:1 map of structure for every difference 
      for (int iscrpa = 0; iscrpa < this.Pages.Count; iscrpa++)
      {
        this.Pages[iscrpa].UpgradeFrom(oldversion);
      }
    }
  }







}
