namespace SYREVIA.Core.Shared.Models.V0
{
	using SYREVIA.Core.Shared.Models.V0.DynamicScreens;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class TStatusStack
	{
		public TStatusStack()
		{
			this.version = "0";
			types = new List<TStatusStackType>();
		}

		public string version { get; set; }

		public List<TStatusStackType> types { get; set; }

		/// <summary>
		/// Returns true with an empty message when there are no types. Otherwise it stops at the
		/// first failing status and prefixes that status's message with its type and status names.
		/// </summary>
		public bool Validate(out string errMsg)
		{
			var b = true;
			errMsg = "";
			for (var idx = 0; b && idx < this.types.Count; idx++)
			{
				var type = this.types[idx];
				for (var qdx = 0; b && qdx < type.statuses.Count; qdx++)
				{
					var type_ss = type.statuses[qdx];
					if (b)
					{
						b = type_ss.Validate(out errMsg);
						if (!b)
						{
							errMsg = $"Type [{type.name}], Status [{type_ss.name}], {errMsg}";
						}
					}
				}
			}

			return b;
		}

		public TStatusStackAction FindAction(string jmType, string jmStatus, string name_, bool deepCopy = false)
		{
			TStatusStackAction f = null;
			var ss_type = this.Status_For(jmType, jmStatus);
			if (ss_type != null)
			{
				f = ss_type.FindAction(name_, deepCopy);
			}
			return f;
		}

		/// <summary>
		/// Names are compared case-sensitively, and only the first type and status with a given
		/// name are ever found. Returns null when either is missing.
		/// </summary>
		public TStatusStackStatus Status_For(string jmType, string jmStatus)
		{
			TStatusStackStatus f = null;
			var type = this.types.Where(t => t.name == jmType).FirstOrDefault();
			if (type != null)
			{
				f = type.statuses.Where(s => s.name == jmStatus).FirstOrDefault();
			}
			return f;
		}

		/// <summary>
		/// The returned list is always new, so adding to it leaves the stack unchanged. Without
		/// deepCopy its elements are still the stored actions. An unknown type or status gives an
		/// empty list.
		/// </summary>
		public List<TStatusStackAction> StandardActions_For(string jmType, string jmStatus, bool deepCopy = false)
		{
			var l = new List<TStatusStackAction>();
			var type = this.types.Where(t => t.name == jmType).FirstOrDefault();
			if (type != null)
			{
				var type_ss = type.statuses.Where(s => s.name == jmStatus).FirstOrDefault();
				if (type_ss != null)
				{
					foreach (var a in type_ss.StandardActions)
					{
						if (deepCopy)
						{
							l.Add(TStatusStackAction.DeepCopy(a));
						}
						else
						{
							l.Add(a);
						}
					}
				}
			}
			return l;
		}

		public static readonly string ListItemClickName = "LISTITEMCLICK";

		public TStatusStackAction ListItemClickAction_For(string jmType, string jmStatus, bool deepCopy = false)
		{
			TStatusStackAction f = null;
			var type = this.types.Where(t => t.name == jmType).FirstOrDefault();
			if (type != null)
			{
				var type_ss = type.statuses.Where(s => s.name == jmStatus).FirstOrDefault();
				if (type_ss != null && type_ss.ListItemClickAction != null)
				{
					if (deepCopy)
					{
						f = TStatusStackAction.DeepCopy(type_ss.ListItemClickAction);
					}
					else
					{
						f = type_ss.ListItemClickAction;
					}
				}
			}
			return f;
		}
	}

	public class TStatusStackType
	{
		public TStatusStackType()
		{
			this.statuses = new List<TStatusStackStatus>();
		}

		public string name { get; set; }

		public string DisplayName { get; set; }

		public List<TStatusStackStatus> statuses { get; set; }
	}

	public class TStatusStackStatus
	{
		public TStatusStackStatus()
		{
			this.StandardActions = new List<TStatusStackAction>();
			this.HiddenActions = new List<TStatusStackAction>();
		}

		public string name { get; set; }

		public string DisplayName { get; set; }

		public TStatusStackAction ListItemClickAction { get; set; }

		public List<TStatusStackAction> StandardActions { get; set; }

		public List<TStatusStackAction> HiddenActions { get; set; }

		/// <summary>
		/// Stops at the first duplicate action name across the list-click, standard and hidden
		/// actions, and returns its message. Two actions with null names also count as duplicates.
		/// </summary>
		public bool Validate(out string errMsg)
		{
			var b = true;
			errMsg = "";
			var names = new List<string>();
			if (this.ListItemClickAction != null)
			{
				// hard-code it
				this.ListItemClickAction.name = TStatusStack.ListItemClickName;

				names.Add(this.ListItemClickAction.name);
			}

			if (b)
			{
				foreach (var act in this.StandardActions)
				{
					if (b)
					{
						if (names.Contains(act.name))
						{
							errMsg = $"Standard Action [{act.name}] [{act.DisplayName}] is using an existing name";
							b = false;
						}
						else
						{
							names.Add(act.name);
						}
					}
				}
			}

			if (b)
			{
				foreach (var act in this.HiddenActions)
				{
					if (b)
					{
						if (names.Contains(act.name))
						{
							errMsg = $"Hidden Action [{act.name}] [{act.DisplayName}] is using an existing name";
							b = false;
						}
						else
						{
							names.Add(act.name);
						}
					}
				}
			}

			return b;
		}

		/// <summary>
		/// Searches the list-click action, then standard actions, then hidden actions, and the
		/// first name match wins. Without deepCopy the caller gets the stored instance, and changes
		/// to it alter this stack.
		/// </summary>
		public TStatusStackAction FindAction(string name_, bool deepCopy = false)
		{
			TStatusStackAction f = null;

			if (this.ListItemClickAction != null)
			{
				if (this.ListItemClickAction.name == name_)
				{
					if (deepCopy)
					{
						f = TStatusStackAction.DeepCopy(this.ListItemClickAction);
					}
					else
					{
						f = this.ListItemClickAction;
					}
				}
			}

			if (f == null)
			{
				foreach (var act in this.StandardActions)
				{
					if (f == null)
					{
						if (act.name == name_)
						{
							if (deepCopy)
							{
								f = TStatusStackAction.DeepCopy(act);
							}
							else
							{
								f = act;
							}
						}
					}
				}
			}

			if (f == null)
			{
				foreach (var act in this.HiddenActions)
				{
					if (f == null)
					{
						if (act.name == name_)
						{
							if (deepCopy)
							{
								f = TStatusStackAction.DeepCopy(act);
							}
							else
							{
								f = act;
							}
						}
					}
				}
			}
			return f;
		}
	}

	public class TStatusStackAction
	{
		/// <summary>
		/// Deserialization also runs this constructor, so these values apply to any property absent
		/// from the JSON.
		/// </summary>
		public TStatusStackAction()
		{
			// set some default action settings
			this.ActionType = StatusStackActionType.None;
			this.BackFlowType = StatusStackBackFlowType.None;
			this.CancelFlowType = StatusStackBackFlowType.Back;
			this.BulkSelectStyle = StatusStackBulkSelectStyle.Single;
			this.IsLocal_NavPath_1 = false;
			this.IsLocal_NavPath_2 = false;
			this.notesDisplayStyle = NotesDisplayStyle.Memo;
			this.ListDefaultDropDownIndex = -1;
			this.ActionTypeList_RowPathIsArray = true;
			this.ActionTypeList_TypeStatusAreLocal = false;
			this.ActionTypeList_PropertiesAreLocal = false;
			this.ActionTypeList_UseScanner = false;
			this.Required = true;
		}

		/// <summary>
		/// Copies by a JSON round trip, so only serialized properties carry over. A null input
		/// returns null.
		/// </summary>
		public static TStatusStackAction DeepCopy(TStatusStackAction other)
		{
			TStatusStackAction newObject = null;
			if (other != null)
			{
				newObject = JObject.Parse(JsonConvert.SerializeObject(other)).ToObject<TStatusStackAction>();
			}

			return newObject;
		}

		public string name { get; set; }

		public string DisplayName { get; set; }

		public string Condition { get; set; }

		public string[] ScriptCondition { get; set; }

		public string[] ScriptValidation { get; set; }

		public string[] ScriptActionPicker { get; set; }

		public StatusStackBulkSelectStyle BulkSelectStyle { get; set; }

		public string[] ScriptBeforeCalculation { get; set; }

		public StatusStackActionType ActionType { get; set; }

		public StatusStackBackFlowType CancelFlowType { get; set; }

		public StatusStackBackFlowType BackFlowType { get; set; }



		//
		// properties for ActionType_Screen
		//

		public string ScreenName { get; set; }



		//
		// properties for ActionType_List
		//

		public string ListNameForDropdown { get; set; }

		public string ListFakeTopValue { get; set; }

		public int ListDefaultDropDownIndex { get; set; }

		public string ListDefaultText { get; set; }



		//
		// properties for ActionType_Input and ActionType_InputList
		//

		// used for getting data codes
		public string[] listCodes { get; set; }

		// used for displaying data texts
		public string[] listTexts { get; set; }

		public string[] listFullTexts { get; set; }



		//
		// properties for ActionType_Notes
		//

		public NotesDisplayStyle notesDisplayStyle { get; set; }

		public bool Required { get; set; }



		//
		// properties for ActionType_NavPath
		//

		public string RelativeNavPath_1 { get; set; }

		public bool IsLocal_NavPath_1 { get; set; }

		public string RelativeNavPath_2 { get; set; }

		public bool IsLocal_NavPath_2 { get; set; }



		//
		// properties for ActionType_ActionTypeList
		//


		public string ActionTypeList_HeadingCode { get; set; }

		public string[] ActionTypeList_JMTypes { get; set; }

		public string[] ActionTypeList_JMStatuses { get; set; }

		public string[] ActionTypeList_NotJMTypes { get; set; }

		public string[] ActionTypeList_NotJMStatuses { get; set; }

		public string ActionTypeList_RowPath { get; set; }

		public bool ActionTypeList_RowPathIsArray { get; set; }

		public bool ActionTypeList_RowPathIsLocalData { get; set; }

		public bool ActionTypeList_UseScanner { get; set; }

		public string ActionTypeList_BarcodeMask { get; set; }

		public string[] ActionTypeList_BarcodePaths { get; set; }

		public bool ActionTypeList_OverridePathAndIsLocal { get; set; }

		public string ActionTypeList_TypeStatusNavPath { get; set; }

		public string ActionTypeList_PropertiesNavPath { get; set; }

		public bool ActionTypeList_TypeStatusAreLocal { get; set; }

		public bool ActionTypeList_PropertiesAreLocal { get; set; }

		public bool ActionTypeList_MultiSelect { get; set; }

		public string ActionTypeList_StaticActionsJMType { get; set; }

		public string ActionTypeList_StaticActionsJMStatus { get; set; }


		//
		// properties for ActionType_ActionTypeHCLItems
		//


		public string ActionTypeHCLItems_VariableName { get; set; }

		public bool ActionTypeHCLItems_AreLocal { get; set; }

		public string ActionTypeHCLItems_FlagsVariableName { get; set; }

		public bool ActionTypeHCLItems_FlagsAreLocal { get; set; }

		public string[] ScriptCalculation { get; set; }

		/// <summary>
		/// True when some action in the list could be merged with this one for bulk selection. Both
		/// must use a Detailed style and agree on DisplayName, ActionType, Condition, every script
		/// and both flow types. name is not compared. The type, status and group arguments are
		/// compared with each other, never with the list item. An empty list gives false.
		/// </summary>
		public bool ActionsListContainsSimilarAction(string firstJMType, string firstJMStatus, string firstGroupKey, string secondJMType, string secondJMStatus, string secondGroupKey, ref List<TStatusStackAction> listOfActions_)
		{
			var found = false;
			for (int backdx = 0; !found && backdx < listOfActions_.Count; backdx++)
			{
				if (this.BulkSelectStyle != StatusStackBulkSelectStyle.Single && listOfActions_[backdx].BulkSelectStyle != StatusStackBulkSelectStyle.Single
					&& (this.BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedAnyStatus, StatusStackBulkSelectStyle.Detailed,
					StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus, StatusStackBulkSelectStyle.DetailedSameGroup))
					&& (listOfActions_[backdx].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedAnyStatus, StatusStackBulkSelectStyle.Detailed,
					StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus, StatusStackBulkSelectStyle.DetailedSameGroup))
					&& listOfActions_[backdx].DisplayName == this.DisplayName && listOfActions_[backdx].ActionType == this.ActionType && listOfActions_[backdx].Condition == this.Condition
					&& NullOrEqual(listOfActions_[backdx].ScriptCondition, this.ScriptCondition) && NullOrEqual(listOfActions_[backdx].ScriptBeforeCalculation, this.ScriptBeforeCalculation)
					&& NullOrEqual(listOfActions_[backdx].ScriptValidation, this.ScriptValidation) && NullOrEqual(listOfActions_[backdx].ScriptCalculation, this.ScriptCalculation)
					&& NullOrEqual(listOfActions_[backdx].ScriptActionPicker, this.ScriptActionPicker)
					&& listOfActions_[backdx].BackFlowType == this.BackFlowType && listOfActions_[backdx].CancelFlowType == this.CancelFlowType)
				{
					// A SameGroup style on either side takes precedence over the plain Detailed
					// styles. Within each family the stricter style wins: same type and status,
					// then same type, then any.
					if (this.BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus, StatusStackBulkSelectStyle.DetailedSameGroup)
						|| listOfActions_[backdx].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus, StatusStackBulkSelectStyle.DetailedSameGroup))
					{
						if (this.BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroup || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroup)
						{
							if (firstGroupKey == secondGroupKey && firstJMType == secondJMType && firstJMStatus == secondJMStatus)
							{
								found = true;
							}
						}
						else if (this.BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyStatus)
						{
							if (firstGroupKey == secondGroupKey && firstJMType == secondJMType)
							{
								found = true;
							}
						}
						else if (this.BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedSameGroupAnyTypeOrStatus)
						{
							if (firstGroupKey == secondGroupKey)
							{
								found = true;
							}
						}
					}
					else if (this.BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedAnyStatus, StatusStackBulkSelectStyle.Detailed)
						|| listOfActions_[backdx].BulkSelectStyle.IsIn(StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus, StatusStackBulkSelectStyle.DetailedAnyStatus, StatusStackBulkSelectStyle.Detailed))
					{
						if (this.BulkSelectStyle == StatusStackBulkSelectStyle.Detailed || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.Detailed)
						{
							if (firstJMType == secondJMType && firstJMStatus == secondJMStatus)
							{
								found = true;
							}
						}
						else if (this.BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyStatus || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyStatus)
						{
							if (firstJMType == secondJMType)
							{
								found = true;
							}
						}
						else if (this.BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus || listOfActions_[backdx].BulkSelectStyle == StatusStackBulkSelectStyle.DetailedAnyTypeOrStatus)
						{
							// Under DetailedAnyTypeOrStatus any type or status matches once the
							// fields above agree.
							found = true;
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Two nulls are equal, and two arrays are equal when their elements match in order. A null
		/// against an array of more than three lines counts as equal only if the joined text is
		/// blank once CR, LF, tab and edge spaces are removed. A null against an array of one to
		/// three lines, even if blank, or against an empty array, is unequal.
		/// </summary>
		public static bool NullOrEqual(string[] i1, string[] i2)
		{
			if (i1 == null && i2 == null)
			{
				return true;
			}
			else if (i1 != null && i2 != null)
			{
				return i1.SequenceEqual(i2);
			}

			if (i1 == null && i2.Length > 3)
			{
				return string.IsNullOrEmpty(string.Join("", i2).Replace("\r", "").Replace("\n", "").Replace("\t", "").Trim());
			}
			else if (i2 == null && i1.Length > 3)
			{
				return string.IsNullOrEmpty(string.Join("", i1).Replace("\r", "").Replace("\n", "").Replace("\t", "").Trim());
			}

			return false;
		}
	}

	public static class MyExtensions
	{
		//http://stackoverflow.com/questions/945956/check-if-variable-equals-one-of-multiple-values

		// Example usage: if (firstTry.IsIn("foo", "bar", "hello", "world")) // True because firstTry == "foo"

		public static bool IsIn<T>(this T @this, params T[] possibles)
		{
			return possibles.Contains(@this);
		}
	}

	/// <summary>
	/// Pairs an optional enum value with display text, "NA" standing for no value. The constraint
	/// does not force T to be an enum, and GetList throws at runtime if it is not one.
	/// </summary>
	public class NullableEnum<T> where T : struct, IComparable
	{
		public string Display { get; private set; }

		public T? Value { get; private set; }

		/// <summary>
		/// Throws when the wrapper itself is null.
		/// </summary>
		public static implicit operator T?(NullableEnum<T> o) { return o.Value; }
		public static implicit operator NullableEnum<T>(T? o)
		{
			return new NullableEnum<T>() { Display = o?.ToString() ?? "NA", Value = o };
		}

		/// <summary>
		/// Private, so instances come only from the implicit conversion or GetList.
		/// </summary>
		private NullableEnum() { }

		public static IEnumerable<NullableEnum<T>> GetList()
		{
			// The "NA" entry always comes first, ahead of the enum values in declaration order.
			var l = new List<NullableEnum<T>>()
			{
				new NullableEnum<T>() { Display = "NA", Value = null }
			};

			foreach (T item in Enum.GetValues(typeof(T)))
			{
				l.Add(item);
			}

			return l;
		}
	}
}
