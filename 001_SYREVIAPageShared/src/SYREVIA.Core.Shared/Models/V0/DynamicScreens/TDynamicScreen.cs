namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Root of all screen definitions. The constructor sets version to "0" and starts with empty
	/// screen and HC list screen lists.
	/// </summary>
	public class TDynamicScreens
	{
		public TDynamicScreens()
		{
			this.version = "0";
			this.screens = new List<TDynamicScreen>();
			this.hclistscreens = new List<THCListScreen>();
		}

		public string version { get; set; }

		public List<TDynamicScreen> screens { get; set; }

		/// <summary>
		/// Validates every page of every screen, then every HC list screen, and stops at the first
		/// failure with the screen and page names prefixed to errMsg. This check writes to the
		/// model: Group controls without a GroupID are given one during the control walk.
		/// </summary>
		public bool ValidateForSave(out string errMsg)
		{
			var b = true;
			errMsg = "";
			var l_tags = new List<string>();
			var l_groupids = new List<string>();
			for (var dx = 0; b && dx < this.screens.Count; dx++)
			{
				var ts_ = this.screens[dx];

				// Tags and group ids must be unique across all pages of one screen. The lists are
				// reset per screen, not per page.
				l_tags.Clear();
				l_groupids.Clear();
				for (var pdx = 0; b && pdx < ts_.Pages.Count; pdx++)
				{
					var tp_ = ts_.Pages[pdx];
					if (b)
					{
						b = tp_.ValidateForSave(out errMsg);
					}
					// The loop condition means b was true on entry, so this only wraps a failure
					// from the page's own check.
					if (!b)
					{
						errMsg = $"Screen [{ts_.name}], Page [{tp_.name}], [{errMsg}]";
					}

					if (b)
					{
						b = Recurse_IterateControlsForValidate(tp_.Controls, ref l_tags, ref l_groupids, ts_.name, tp_, ref errMsg);
					}
					if (b)
					{
						if (tp_.ActionsThatRequireValidation != null)
						{
							foreach (var r_ in tp_.ActionsThatRequireValidation)
							{
								if (b)
								{
									if (tp_.FindAction(r_) == null)
									{
										b = false;
										errMsg = $"Screen [{ts_.name}], Page [{tp_.name}] cannot find action that requires controls validated [{r_}]";
									}
								}
							}
						}
						if (tp_.ActionsThatRequireSaving != null)
						{
							foreach (var r_ in tp_.ActionsThatRequireSaving)
							{
								if (b)
								{
									if (tp_.FindAction(r_) == null)
									{
										b = false;
										errMsg = $"Screen [{ts_.name}], Page [{tp_.name}] cannot find action that requires controls saving [{r_}]";
									}
									else if (tp_.ActionsThatRequireValidation != null && tp_.ActionsThatRequireValidation.Contains(r_))
									{
										b = false;
										errMsg = $"Screen [{ts_.name}], Page [{tp_.name}] controls cannot be in both save and validate list [{r_}]";
									}
								}
							}
						}
					}
				}
			}

			if (b)
			{
				for (var dx = 0; b && dx < this.hclistscreens.Count; dx++)
				{
					var hl_ = this.hclistscreens[dx];

					l_tags.Clear();
					l_groupids.Clear();

					if (b)
					{
						b = hl_.ValidateForSave(out errMsg);
					}

					if (!b)
					{
						errMsg = $"HCList Screen [{hl_.name}], [{errMsg}]";
					}

					if (b)
					{
						if (hl_.ActionsThatRequireValidation != null)
						{
							foreach (var r_ in hl_.ActionsThatRequireValidation)
							{
								if (b)
								{
									if (hl_.FindAction(r_) == null)
									{
										b = false;
										errMsg = $"HCList Screen [{hl_.name}], cannot find action that requires controls validated [{r_}]";
									}
								}
							}
						}
						if (hl_.ActionsThatRequireSaving != null)
						{
							foreach (var r_ in hl_.ActionsThatRequireSaving)
							{
								if (b)
								{
									if (hl_.FindAction(r_) == null)
									{
										b = false;
										errMsg = $"HCList Screen [{hl_.name}], cannot find action that requires controls saving [{r_}]";
									}
									else if (hl_.ActionsThatRequireValidation != null && hl_.ActionsThatRequireValidation.Contains(r_))
									{
										b = false;
										errMsg = $"HCList Screen [{hl_.name}], cannot be in both save and validate list [{r_}]";
									}
								}
							}
						}
					}
				}
			}

			return b;
		}

		/// <summary>
		/// Walks the controls depth first, descending into Group children, and shares tags and
		/// groupids with the whole screen. Returns false at the first problem, with errMsg set.
		/// </summary>
		private bool Recurse_IterateControlsForValidate(List<TScreenControl> controls, ref List<string> tags, ref List<string> groupids, string screenName, TScreenPage page_, ref string errMsg)
		{
			var b = true;
			for (int cdx = 0; b && cdx < controls.Count; cdx++)
			{
				var tag_ = controls[cdx].Tag;
				if (!string.IsNullOrEmpty(tag_))
				{
					// Reserved tags are matched without regard to case.
					if (tag_.ToUpper() == "SIGNATURE" || tag_.ToUpper() == "PHOTODRAW" || tag_.ToUpper() == "DRAW")
					{
						b = false;
						errMsg = $"Screen [{screenName}], Page [{page_.name}] cannot have a control with reserved \"Tag\" of [\"{tag_}\"]";
					}
					else if (string.IsNullOrEmpty(controls[cdx].Condition))
					{
						if (tags.Contains(tag_))
						{
							b = false;
							errMsg = $"Screen [{screenName}], Page [{page_.name}] has a control with a duplicate \"Tag\" [{tag_}]";
						}
						else
						{
							tags.Add(tag_);
						}
					}
				}

				// The assigned id is "GROUP" followed by the number of ids seen so far plus one,
				// so a group that is the third id on the screen gets "GROUP3". If another control
				// already uses that exact id, it is reported as a duplicate below.
				if (controls[cdx].ControlType == ScreenControlType.Group && string.IsNullOrEmpty(controls[cdx].GroupID))
				{
					// give it one... for validation
					controls[cdx].GroupID = $"GROUP{Convert.ToString(groupids.Count + 1)}";
				}

				var gid_ = controls[cdx].GroupID;
				if (!string.IsNullOrEmpty(gid_))
				{
					if (groupids.Contains(gid_))
					{
						b = false;
						errMsg = $"Screen [{screenName}], Page [{page_.name}] has a control with a duplicate \"GroupID\" [{gid_}]";
					}
					else
					{
						groupids.Add(gid_);
					}
				}

				var sLinked = controls[cdx].LinkedControl;
				if (!string.IsNullOrEmpty(sLinked))
				{
					// The self-link test ignores case.
					if (sLinked.ToLower() == controls[cdx].Tag?.ToLower())
					{
						b = false;
						errMsg = $"Screen [{screenName}], Page [{page_.name}] control cannot link to itself [{controls[cdx].Tag}]";
					}
					else
					{
						TScreenControl linked_c = null;
						{
							// The target is matched case sensitively and only among the controls
							// of this same list, not among parents or children.
							linked_c = controls.Where(c => c.Tag == sLinked).FirstOrDefault();
						}
						if (linked_c == null)
						{
							b = false;
							errMsg = $"Screen [{screenName}], Page [{page_.name}] control cannot find linked control [{sLinked}]";
							if (!string.IsNullOrEmpty(controls[cdx].Tag))
							{
								errMsg += $" from control [{controls[cdx].Tag}]";
							}
						}
					}
				}

				var myActionName = controls[cdx].HiddenActionName;
				if (!string.IsNullOrEmpty(myActionName))
				{
					if (b && page_.FindAction(myActionName) == null)
					{
						b = false;
						// An untagged control is named by its 1-based position and its type, for
						// example "3-Group".
						var sCtlName = !string.IsNullOrEmpty(controls[cdx].Tag) ? controls[cdx].Tag : $"{cdx + 1}-{ Enum.GetName(typeof(ScreenControlType),  controls[cdx].ControlType)}";
						errMsg = $"Screen [{screenName}], Page [{page_.name}] cannot find hidden action [{myActionName}] for control [{sCtlName}]";
					}
				}

				// Only descends while everything so far has passed.
				if (b && controls[cdx].ControlType == ScreenControlType.Group)
				{
					b = Recurse_IterateControlsForValidate(controls[cdx].ChildControls, ref tags, ref groupids, screenName, page_, ref errMsg);
				}
			}

			return b;
		}

		/// <summary>
		/// Exact, case-sensitive name match.
		/// </summary>
		public bool ScreenExists(string name_)
		{
			if (this.screens.Where(s => s.name == name_).FirstOrDefault() != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the first screen with that name, or null if there is none. With deepCopy the
		/// result is a detached JSON copy.
		/// </summary>
		public TDynamicScreen FindScreen(string name_, bool deepCopy = false)
		{
			var s = this.screens.Where(s_ => s_.name == name_).FirstOrDefault();
			if (s != null)
			{
				if (deepCopy)
				{
					return TDynamicScreen.DeepCopy(s);
				}
				else
				{
					return s;
				}
			}

			return null;
		}

		public List<THCListScreen> hclistscreens { get; set; }

		public bool HCListScreenExists(string name_)
		{
			if (this.hclistscreens.Where(s => s.name == name_).FirstOrDefault() != null)
			{
				return true;
			}
			return false;
		}

		public THCListScreen FindHCListScreen(string name_, bool deepCopy = false)
		{
			var s = this.hclistscreens.Where(s_ => s_.name == name_).FirstOrDefault();
			if (s != null)
			{
				if (deepCopy)
				{
					return THCListScreen.DeepCopy(s);
				}
				else
				{
					return s;
				}
			}

			return null;
		}
	}

	public class TDynamicScreen
	{
		public TDynamicScreen()
		{
			this.Pages = new List<TScreenPage>();
		}

		/// <summary>
		/// Copies by a JSON round trip. A null argument gives null.
		/// </summary>
		public static TDynamicScreen DeepCopy(TDynamicScreen other)
		{
			TDynamicScreen newObject = null;
			if (other != null)
			{
				newObject = JObject.Parse(JsonConvert.SerializeObject(other)).ToObject<TDynamicScreen>();
			}

			return newObject;
		}

		public string name { get; set; }

		public string DisplayName { get; set; }

		public StatusStackBackFlowType DeallocationHandling { get; set; }

		public bool? HomeButtonOverride { get; set; }

		public List<TScreenPage> Pages { get; set; }
	}
}
