using System;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
	public enum HCLStyleType
	{
		DM1 = 0
	}

	public enum ScreenEditTextEntryType
	{
		UNSET = 0,
		none = 1,
		text = 2,
		textCapCharacters = 3,
		textCapWords = 4,
		textCapSentences = 5,
		textAutoCorrect = 6,
		textAutoComplete = 7,
		textMultiLine = 8,
		textImeMultiLine = 9,
		textNoSuggestions = 10,
		textUri = 11,
		textEmailAddress = 12,
		textEmailSubject = 13,
		textShortMessage = 14,
		textLongMessage = 15,
		textPersonName = 16,
		textPostalAddress = 17,
		textPassword = 18,
		textVisiblePassword = 19,
		textWebEditText = 20,
		textFilter = 21,
		textPhonetic = 22,
		textWebEmailAddress = 23,
		textWebPassword = 24,
		number = 25,
		numberSigned = 26,
		numberDecimal = 27,
		numberPassword = 28,
		phone = 29,
		datetime = 30,
		date = 31,
		time = 32,
		DecimalDigitsOnly = 33,
		NumberDigitsOnly = 34,
		UrlForWebView = 35,
		EntryDecimalPassword = 36,
		None = none,
		Integer = number,
		NumbersOnly = number,
		NUMBERINTEGER = number,
		EntryNumber = number,
		NUMBERINTEGER0 = numberSigned,
		Decimal = numberDecimal,
		NUMBERDECIMALS = numberDecimal,
		EntryDecimal = numberDecimal,
		EntryNumberPassword = numberPassword,
		Email = textEmailAddress,
		EntryEmail = textEmailAddress,
		Phone = phone,
		EntryPhone = phone,
		Url = textUri,
		EntryWebAddr = textUri,
		EntryMemoPassword = textPassword
	}




	public enum PathAndIsLocalDataSourceType
	{
		None = 0,    //set this 'no menu'
		UNUSED_Static = 1, //unlikely
		FieldData = 2, //most common - used often across V1->V2
		LocalData = 3,   //used often across V1->V2 - note that all fields have LocalData
		VariablePair = 4,   //all variables are pairs of .value and .valueString
		RowPath = 5,        //used often across V1->V2 - note that all fields have Row
		PropertiesPath = 6,    //all fields have properties
		TypeStatusPath = 7,    //all fields have type and status
		UNUSUED_PersistedVariable = 8,    //unlikely..
		VariableLinkToPair = 9,
		// a single control (not repeated over an array)
		Undefined = None,
		Standard = None,
		AllLocal = None,
		PathURL = None,
		AbsoluteRowPath = FieldData,
		AbsoluteLocalPath = LocalData,
		GlobalVariable = VariablePair,
		GlobalVariablePointer = VariableLinkToPair
	}

	public enum ListDataSourceType
	{
		None = 0,
		Static = 1,
		SyncList = 2,
		VariableRoot = 3,  //single value (string) and link to the pair e..g. VariableLinkToPair better for cascade update
		FieldData = 4,

		LocalData = 5,   //used often across V1->V2 - note that all fields have LocalData


		VariablePair = 6,   //all variables are pairs of .value and .valueString.
		RowPath = 7,
		PropertiesPath = 8,
		TypeStatusPath = 9,
		UNUSUED_PersistedVariable = 10,
		VariableLinkToPair = 11,
		InLine = Static,
		SimpleListVariable = VariableRoot,
		ExistingNavPath = FieldData,
		ExistingNavPathIsLocal = LocalData,
		ExistingNavPathPointer = VariablePair,
		ExistingNavPathPointerPointer = VariableLinkToPair,
		RelativeRowPath = RowPath,
		RelativeDataPairPath = PropertiesPath,
		RelativeDataPairTypestatusPath = TypeStatusPath
	}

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
		WebView,		//a web view
		Header,			//used to draw the heading at the top
		BarcodeListFull,//used to show the barcode list with all columns
		BarcodeListLarge,//used to show the barcode list with some columns
		BarcodeListSmall,//used to show the barcode list with fewer columns
		SignatureMedium,          //full width, medium, max height container, signature
		PhotoGroup,          //an extra Photo Group section
		LabelsAndRightEdit,	//label on left, full width edit right aligned
		LabelsRightEditSwitchEdit,  //label (left), edit (right) and an expanded edit underneath on a switch
		LabelCheckBoxEdit2,	//same as 12, but edit on right hand side 

		jmcttLabel = Label,
		jmcttLabelAndEdit = LabelAndEdit,
		jmcttSignature = Signature,
		jmcttLabelAndCheckBox = LabelAndCheckbox,
		jmcttMemo = Memo,
		jmcttPickList = LabelsAndPickList,
		jmcttFiller = Filler,
		jmcttTimePicker = TimePicker,
		jmcttLabelsAndEdit = LabelsAndEdit,
		jmcttGroup = Group,
		jmcttLabelCheckBoxEdit = LabelCheckBoxEdit,
		jmcttLabelsAndAutoComplete = LabelsAndAutoComplete,
		jmcttWebView = WebView,
		jmcttHeader = Header,
		jmcttBarcodeListFull = BarcodeListFull,
		jmcttBarcodeListLarge = BarcodeListLarge,
		jmcttBarcodeListSmall = BarcodeListSmall,
		jmcttSignatureMedium = SignatureMedium,
		jmcttPhotoGroup = PhotoGroup,
		jmcttLabelsAndRightEdit = LabelsAndRightEdit,
		jmcttLabelsRightEditSwitchEdit = LabelsRightEditSwitchEdit,
		jmcttLabelCheckBoxEditStacked = LabelCheckBoxEdit2,

		DynamicTextEntry = LabelAndEdit,
		DynamicCheckMark = LabelAndCheckbox,
		DynamicPhoto = Signature,
		DynamicMultiPhoto = SignatureMedium,
		DynamicPickList = LabelsAndPickList,
		DynamicTimePicker = TimePicker,
		DynamicLabelAndCheckBoxAndEdit = LabelCheckBoxEdit,
		DynamicLabelAndCheckBoxAndEdit2 = LabelCheckBoxEdit2,
		DynamicAutoComplete = LabelsAndAutoComplete,
		DynamicBarcode = BarcodeListFull,
		DynamicBarcodeButton = BarcodeListLarge,
		DynamicBarcodeButtonMulti = BarcodeListSmall,
		DynamicPhotoGroup = PhotoGroup,
		DynamicEditable = Memo,
		DynamicTextEditable = LabelsAndEdit,
		DynamicLabelRightEditable = LabelsAndRightEdit,
		DynamicLabelLeftRightEditSwitch = LabelsRightEditSwitchEdit,
		DynamicEditableIsRequired = Group,

		StringText = LabelAndEdit,
		StringTextMultiline = LabelsAndEdit,
		LabelAndEdit_Multiline = LabelsAndEdit,
		NumericTextOrDisplay = LabelsAndRightEdit,
		DateTime = TimePicker,
		Combo_AC_WithWebService = LabelsAndAutoComplete,
		BarcodeList = BarcodeListFull,
		BarcodeListCounted = BarcodeListSmall,
	}
	public enum ScreenActionButtonMethod
	{
		Action = 0,        //Call the action name
		OKModal = 1,        //Call the action name, it will finish with OK - used for printers
		Cancel = 2,         //Kills the screen if any changes (there shouldn't ever be any) - used for printers
		Page = 3,			//Only changes page - used for V2  (in V1 page was a control)
	}

	public enum ScreenGroupRequiredStyle
	{
		None = 0,
		AbsoluteQuantity = 1,   //then Group.RequiredValue = 100, then all child ordered quantities must sum to 100;
		MinimumQuantity = 2,    //then Group.RequiredValue = 100, then all child ordered quantities must sum to 0 or >= 100;
		ExactCount = AbsoluteQuantity,
		MinCount = MinimumQuantity,

	}

}
