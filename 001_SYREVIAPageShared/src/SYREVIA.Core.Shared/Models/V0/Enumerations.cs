using System;
using System.Collections.Generic;

namespace SYREVIA.Core.Shared.Models.V0
{
	/// <summary>
	/// Values are explicit, so stored numbers stay stable. Keep existing numbers when adding
	/// members.
	/// </summary>
	public enum StatusStackActionType
	{
		None = 0,
		DialogScreen = 1,
		Layout = 2,
		List = 3,
		Details1 = 4,
		DetailsDespatchMaster1 = 5,
		Photo = 6,
		HCListScreen = 7,   //should notes screen be able to be passed to handhelp list.. I think so.
		BreakScreen = 8,
	}

	public enum StatusStackBackFlowType
	{
		None = 0,
		Back = 1,       //Back 1
		BackToList = 2, //back x2
		BackToMainList = 3, //back xsome 
		BackToDetails = 4, //back to details in the same main list
		BackToMenu = 5, //Menu, not the main menu button
		BackToList_2 = 6, //Menu, not the main menu button
		BackToList_3 = 7, //Menu, not the main menu button
		BackToHCList = 8,       //back to a HC List
	}

	public enum StatusStackBulkSelectStyle
	{
		None = 0,
		Single = 1,
		Detailed = 2,
		DetailedAnyStatus = 3,
		DetailedAnyTypeOrStatus = 4,
		DetailedSameGroup = 5,
		DetailedSameGroupAnyStatus = 6,
		DetailedSameGroupAnyTypeOrStatus = 7
	}


	/// <summary>
	/// These values differ from V0.DynamicScreens.HCLStyleType, where DM1 is 0.
	/// </summary>
	public enum HCLStyleType
	{
		None = 0,
		DM1 = 1
	}


	public enum NotesDisplayStyle
	{
		Memo = 0,
		ListEdit = 1,
		ListReadOnly = 2,
		ListOnlyReadOnly = 3,
	}

}
