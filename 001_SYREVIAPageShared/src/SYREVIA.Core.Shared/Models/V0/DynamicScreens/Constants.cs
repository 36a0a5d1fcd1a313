using System;

namespace SYREVIA.Core.Shared.Models.V0.DynamicScreens
{
	/// <summary>
	/// Here DM1 is 0, but in Models.V0.HCLStyleType 0 is None and DM1 is 1. The same stored number
	/// means different styles under the two enums.
	/// </summary>
	public enum HCLStyleType
	{
		DM1 = 0
	}

	public enum ScreenActionButtonMethod
	{
		Action = 0,        //Call the action name
		OKModal = 1,        //Call the action name, it will finish with OK - used for printers
		Cancel = 2,         //Kills the screen if any changes (there shouldn't ever be any) - used for printers
		Page = 3,           //Only changes page - used for V2  (in V1 page was a control)
	}

	/// <summary>
	/// Members have no explicit values, so each number is its position. Inserting or reordering
	/// members renumbers every later member and breaks stored numbers, so add new members at the
	/// end.
	/// </summary>
	public enum ScreenControlType
	{
		Label,              //simple static, bulletin board
		LabelAndEdit,       //label on left full width edit
		Signature,          //full width, max height container, signature
		LabelAndCheckbox,   //label, and checkbox on the left
		Memo,               //can be single or multiline
		LabelsAndPickList,  //picklist to select label 1, 2 or 3 from
		ActionButton,       //a button that requires an action - usually completely different way of doing the screen..
		PageChangeButton,        //a change page button within the screen - not really an action.
		Filler,             //an empty space
		TimePicker,         //label followed by a time pick1er
		LabelsAndEdit,       //label on left, full width edit (2o - the original was Control 1, add new ones - so some V1->V2 migration issues already!)
		Group,              //used a thing grouped into a single screen - no data operations.
		LabelCheckBoxEdit,   //not in V1 -but edit should be on the right hand side - rather than next to checkbox.   NotUsed.
		LabelsAndAutoComplete,  //same as PickList, but only on what has been entered, like google maps.
		WebView,        //a web view
		Header,         //used to draw the heading at the top
		BarcodeListFull,//used to show the barcode list with all columns
		BarcodeListLarge,//used to show the barcode list with some columns
		BarcodeListSmall,//used to show the barcode list with fewer columns
		SignatureMedium,          //full width, medium, max height container, signature
		PhotoGroup,          //an extra Photo Group section
		LabelsAndRightEdit, //label on left, full width edit right aligned
		LabelsRightEditSwitchEdit,  //label (left), edit (right) and an expanded edit underneath on a switch

	}

	public enum ScreenGroupRequiredStyle
	{
		None = 0,
		AbsoluteQuantity = 1,   //then Group.RequiredValue = 100, then all child ordered quantities must sum to 100;
		/// <summary>
		/// Zero passes, so an untouched group is accepted. With RequiredValue 100, sums of 0, 100
		/// or 150 pass and 50 fails.
		/// </summary>
		MinimumQuantity = 2,    //then Group.RequiredValue = 100, then all child ordered quantities must sum to 0 or >= 100;

	}
}
