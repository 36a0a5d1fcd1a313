/*
 * Describes one list screen: its name, style, scanner settings and two action lists, standard and
 * hidden, that share one set of names. ValidateForSave checks that no name repeats across both
 * lists, that each name in ActionsThatRequireValidation and ActionsThatRequireSaving resolves
 * through FindAction, and that no name appears in both arrays. FindAction searches the standard
 * actions before the hidden ones and can return a deep copy. DeepCopy clones the whole screen
 * through a JSON round trip. UpgradeFrom upgrades every action when the old version is below 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
	public class THCListScreen
	{
		/// <summary>
		/// Both action lists start empty rather than null, and FindAction, ValidateForSave and
		/// UpgradeFrom iterate them without null checks.
		/// </summary>
		public THCListScreen()
		{
			StandardActions = new List<TStatusStackAction>();
			HiddenActions = new List<TStatusStackAction>();

			Style = HCLStyleType.DM1;
		}
		/// <summary>
		/// Returns null for null input; otherwise the screen is serialized to JSON and read back,
		/// so the copy shares no object references with the original.
		/// </summary>
		public static THCListScreen DeepCopy(THCListScreen other)
		{
			THCListScreen ret = null;
			if (other != null)
			{
				//deep copy all levels down this way
				ret = Newtonsoft.Json.Linq.JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(other)).ToObject<THCListScreen>();
			}
			return ret;
		}

		public string name { get; set; }
		public string DisplayName { get; set; }
		public HCLStyleType Style { get; set; }
		public bool UsesScanner { get; set; }
		public string BarcodeMask { get; set; }

		public StatusStackBackFlowType DeallocationHandling { get; set; }

		public string[] ActionsThatRequireValidation { get; set; }
		public string[] ActionsThatRequireSaving { get; set; }
		public List<TStatusStackAction> StandardActions { get; set; }	//left hand column or stack
		public List<TStatusStackAction> HiddenActions { get; set; }     //right hand column of hidden actions

		public bool? HomeButtonOverride { get; set; }

		public bool ValidateForSave(out string errMsg) 
		{
			bool ret = true;
			errMsg = "";
			//validate integrity of the file.
			//eg don't allow two steps to have the same name (bad for dev - but not the worst crime)
			//check any actionThatRequiresValidation or ActionsThatRequireSaving actually exist (either standard or hidden layers are ok)

			// don't allow two steps to have the same name
			var allActionNames = new List<string>();
			// Once a check fails, every later check is skipped, so errMsg holds only the first
			// failure found.
			if (ret)
			{
				foreach (var a in this.StandardActions)
				{
					if (ret)
					{
						if (allActionNames.Contains(a.name))
						{
							errMsg = $"Standard Action [{a.name}] [{a.DisplayName}] is using an existing name";
							ret = false;
						}
						else
						{
							allActionNames.Add(a.name);
						}
					}
				}
			}
			if (ret)
			{
				foreach (var a in this.HiddenActions)
				{
					if (ret)
					{
						// For example, a standard action "Save" and a hidden action "Save" fail
						// here, and the message names the hidden one.
						if (allActionNames.Contains(a.name))
						{
							errMsg = $"Hidden Action [{a.name}] [{a.DisplayName}] is using an existing name";
							ret = false;
						}
						else
						{
							allActionNames.Add(a.name);
						}
					}
				}
			}

			//check any actionThatRequiresValidation or ActionsThatRequireSaving actually exist 
			if (ret)
			{
				// A null array means there is nothing to check; the copy that FindAction returns
				// is only tested for null.
				for (var i=0; ret && this.ActionsThatRequireValidation != null && i<this.ActionsThatRequireValidation.Length; i++)
				{
					var actionName = ActionsThatRequireValidation[i];
					if (FindAction(actionName, true) == null)
					{
						ret = false;
						errMsg = $"Can not find Action [{actionName}] (that requires validation for click)";
						
					}
				}
				if (ret && ActionsThatRequireSaving != null)
				{
					for (var i = 0; ret && i < this.ActionsThatRequireSaving.Length; i++)
					{
						var actionName = ActionsThatRequireSaving[i];
						if (FindAction(actionName, true) == null)
						{
							ret = false;
							errMsg = $"Can not find Action [{actionName}] (that requires saving for click)";

						}
						else
						{
							// An action listed in both arrays fails here even though both lookups
							// succeeded.
							if (this.ActionsThatRequireValidation != null && this.ActionsThatRequireValidation.Contains(actionName))
							{
								ret = false;
								errMsg = $"Cannot be in both save and validate list [{actionName}]";

							}
						}
					}
				}
			}

			return ret;
		}



		/// <summary>
		/// Standard actions are searched first, so a name in both lists resolves to the standard
		/// one; with deepCopy the caller gets a clone it can change without touching this screen's
		/// lists.
		/// </summary>
		public TStatusStackAction FindAction(string name_, bool deepCopy=false)
		{
			TStatusStackAction ret = null;

			if (ret == null)
			{
				foreach (var a in this.StandardActions)
				{
					if ((ret == null) && (a.name == name_))
					{
						if (deepCopy)
						{
							ret = TStatusStackAction.DeepCopy(a);
						} else
						{
							ret = a;
						}
						
					}
				}
			}
			if (ret == null)
			{
				foreach (var a in this.HiddenActions)
				{
					if ((ret == null) && (a.name == name_))
					{
						if (deepCopy)
						{
							ret = TStatusStackAction.DeepCopy(a);
						}
						else
						{
							ret = a;
						}

					}
				}
			}
			return ret;
		}

		public void UpgradeFrom(int oldVersion)
		{
			// Versions 0 and 1 both take this path, and each action gets UpgradeFrom(0) whatever
			// the old version was; version 2 or higher changes nothing.
			if (oldVersion < 2)
			{
				for (var i=0;i < StandardActions.Count; i++)
				{
					StandardActions[i].UpgradeFrom(0);
				}
				for (var i = 0; i < HiddenActions.Count; i++)
				{
					HiddenActions[i].UpgradeFrom(0);
				}
			}
		}
	}
}
