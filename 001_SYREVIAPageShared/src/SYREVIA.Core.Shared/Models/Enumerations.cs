using System;
using System.Collections.Generic;

namespace SYREVIA.Core.Shared.Models
{
	/// <summary>
	/// Aliases share a value, so a number read back cannot tell OpenForm from ListScreen. Compare
	/// values, not names.
	/// </summary>
	public enum MainScreenRowClickAction
	{
		None = 0,
		ListScreen = 1,
		Break = 2,
		Action = 3,
		OpenForm = ListScreen,
		OpenBreakForm = Break,
		ActionTopFirstThing = Action
	}

	public enum MainScreenRowStyle
	{
		CountIconText = 0,
		IconText = 1,
		Text = 2,
		Action = 3,
		LeftRightLittleBig = CountIconText,
		NoneOrUnknown = CountIconText
	}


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
        BackGo = 9,
        EditRow = 10,
        /// <summary>
        /// 11 is not used. Stored values depend on these numbers, so they must not be renumbered.
        /// </summary>
        JM5Command = 12,
        PhotoDraw = Photo,
        Dynamic = DialogScreen,
        MainList = List,
        JMDetails = Details1,
        TypeAndStatusAsHeadingWithThingAndSiblingSubEntities = Details1,
        JMDetailsCalc = DetailsDespatchMaster1,
        HCList = HCListScreen,
        Break = BreakScreen,
        Macro = JM5Command,
        ApplicationActionProcessIndependent = JM5Command,
	}

    /// <summary>
    /// Only 0 to 10 are distinct. Every alias below resolves to one of them.
    /// </summary>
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
		BackToHCList = 8,		//back to a HC List
		ExitApplication = 9,	//closes the app (from the first screen)
		STAY = 10,				//(deallocation handling) the screen stays and reloads
		HardBackReload = STAY,
		// None: the screen that receives it stays where it is; Back: it takes the type the closing screen typed
		DoNothing = None,
		NoBackFlow = None,
		none = None,
		Cancel = None,
		Typed = Back,
		Classic = Back,
		Forward = Back,
		Pop = Back,
		PopOrDefaultAndClearList = Back,
		PopForwardBackoutState = Back,
		Procedure = Back,
		ReturnAndReload = Back,
		ScreenstackWithoutWorkflow = Back,
		Standard_Context = Back,
		parentScreen = Back,
		screenItself = Back,
		// how far a result backs out: up to the first screen of that kind
		List = BackToList,
		MainList = BackToMainList,
		WithBackThree = BackToDetails,
		Menu = BackToMenu,
		ListWithRefresh = BackToList_2,
		ListWithDoubleRefresh = BackToList_3,
		WithBackFive = BackToHCList,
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
        DetailedSameGroupAnyTypeOrStatus = 7,
        SeperateItemsCannotIntermingle = Single
    }


    public enum ThingSettingsArrivalType
    {
        New = 0,
        Update = 1,
        Deallocate = 2,
        Delete = 3,
        EnterDevice = New,
        BecameAllocated = Update,
        BecameDeallocated = Deallocate,
        Gone = Delete,
    }


    public enum ListViewLayoutType
    {
        None = 0,
        Type1 = 1
    }


    public enum QuestionnaireType
    {
        NotRequired = 0,
        Always = 1,
        DayLogic = 2,
        None = NotRequired,
        Never = NotRequired,
        /// <summary>
        /// Every16Hours and IfNotShownRecently are the same value as DayLogic, so code cannot tell
        /// them apart.
        /// </summary>
        Every16Hours = DayLogic,
        IfNotShownRecently = DayLogic
    }


	public enum DataSourceType
	{
		None = 0,
		Static = 1,
		FieldData = 2,
		LocalData = 3,
		Variable = 4,
		
		RowPath = 5,            //single values - backward compatible
		PropertiesPath = 6,     //single values - backward compatible
		TypeStatusPath = 7,     //single values - backward compatible
		PersistedVariable = 8,
		/// <summary>
		/// Ignore sits below None, so a range check from zero leaves it out.
		/// </summary>
		Ignore = -1,
		Unknown = None,
		JustString = Static,
		AbsolutePath = FieldData,
		AbsolutePathForLocalData = LocalData,
		Local = LocalData,
		GVC = Variable,
		Data = RowPath,
		DataPair = PropertiesPath,
		DataPairTypestatus = TypeStatusPath,
		Persisted = PersistedVariable,
		// the sources of a label on a dynamic screen
		jmdstData = None,
		jmdstConstant = Static,
		jmdstAbsoluteDataRow = FieldData,
		jmdstAbsoluteLocalRow = LocalData,
		jmdstLocal = Variable,
		jmdstRelativeRow = RowPath,
		jmdstRelativeProperties = PropertiesPath,
		jmdstPersistedVar = PersistedVariable,
	}

	public enum LoginMemoryStyle
	{
		Forgets = 0,
		Remembers = 1,
		Hides = 2,		//valid when the user has a default operator id so doesn't need to see this anymore
		ReadOnly = 3,	//valid when the user has a default operator id so doesn't need to see this anymore - but we want to see it so that we can clear it back to be the default operator id
		MandatoryShowEntry = Forgets,
		Search_Style = Forgets,
		ShowEntry = Remembers,
		UiHide = Hides,
		ShowTextOnly = ReadOnly
	}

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

	public enum WorkflowActionMenuButtonStyle
	{
		MultiRow = 0,
		SingleRow = 1,
		MenuItems = 2,
		InRightPanel = 3,
		/// <summary>
		/// Many aliases collapse onto four values, so only MultiRow, SingleRow, MenuItems and
		/// InRightPanel can be told apart.
		/// </summary>
		Everywhere = MultiRow,
		Mixed = MultiRow,
		BulkModeOnly = MultiRow,
		FixedMaximum = SingleRow,
		ShowIfNeeded = SingleRow,
		ShowMenuIfNeeded = SingleRow,
		OneButtonShowMenu = SingleRow,
		OneButtonOrDefault = SingleRow,
		Toolbar = SingleRow,
		UseMenuWithZipZap = SingleRow,
		MenuOnly = MenuItems,
		AllButtonsInMenu = MenuItems,
		OverflowOnly = MenuItems,
		UseMenu = MenuItems,
	}



}
