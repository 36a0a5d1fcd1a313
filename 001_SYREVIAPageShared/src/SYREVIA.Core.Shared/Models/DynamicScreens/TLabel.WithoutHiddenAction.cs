/*
 * Holds one text label's title, colours, text style and a value read according to SourceType.
 */
namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
    public class TLabel
    {
        public string Title { get; set; }
        public string FG { get; set; }
        public string BG { get; set; }
        
        public string TextStyle { get; set; }

        public DataSourceType SourceType { get; set; }
        public string Value { get; set; }

    }


}
