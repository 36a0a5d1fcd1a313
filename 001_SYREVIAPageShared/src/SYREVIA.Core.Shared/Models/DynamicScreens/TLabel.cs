namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
	/// <summary>
	/// Data holder only. How Value is read depends on SourceType.
	/// </summary>
	public class TLabel
	{
		public TLabel()
		{
		}

		public string Title { get; set; }
		public string FG { get; set; }
		public string BG { get; set; }
		public string TextStyle { get; set; }

		public DataSourceType SourceType { get; set; }		//determines how the value is obtained.
		//if any of these are more elaborate than static, then we need to pass them up to the parent.
		public string Value { get; set; }                  //the actual or field name or local data name

		public string HiddenActionName { get; set; }        //if we've changed a label to something like the printer, with actionName for change printer
															//when this screen exits (there will only be one such field on any status dialog, then this will be called...)

	}
}
