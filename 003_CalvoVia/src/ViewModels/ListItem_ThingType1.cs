/*
 * Turns a Thing into one list row. The constructor works out the row's type and status through
 * ThingHelper, falling back to the values stored on the thing. It joins the two into the GroupID
 * key, then reads the row's texts and colours from the properties node that propertiesNavPath
 * finds in Data or LocalData. The second constructor builds a group header that holds only its
 * text and one colour. Selecting a row swaps OverrideCellColor between the two stored colours,
 * CompareTo gives the sort order, and GetGroupedList splits an already ordered list by GroupID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvoVia.Shared;
using CalvoVia.Shared.Helpers;
using Newtonsoft.Json.Linq;
using SYREVIA.ScriptLibrary;
using Xamarin.Forms;

namespace CalvoVia.ViewModels
{
    // one row of SharedListPage: a thing (or a row of an array inside it) with the texts of its properties node,
    // or a group header
    public class ListItem_ThingType1 : BaseViewModel, IComparable<ListItem_ThingType1>
    {
        /// <summary>
        /// Both colours are fixed at construction, and ForceSelectedValues switches
        /// OverrideCellColor between them.
        /// </summary>
        private readonly Color rowBGColour;
        private readonly Color rowSelectedBGColour;

        public ListItem_ThingType1(Thing thing, string rowPath, string typeStatusNavPath, string propertiesNavPath, bool typeStatusAreLocal, bool propertiesAreLocal,
            Color rowBGColour_, Color rowSelectedBGColour_)
        {
            EntityId = thing.EntityId;
            ReferenceDate = thing.ReferenceDate;
            RowPath = rowPath;
            TypeStatusNavPath = typeStatusNavPath;
            PropertiesNavPath = propertiesNavPath;
            TypeStatusAreLocal = typeStatusAreLocal;
            PropertiesAreLocal = propertiesAreLocal;
            rowBGColour = rowBGColour_;
            rowSelectedBGColour = rowSelectedBGColour_;

            string jmType;
            string jmStatus;
            // The path item receives this row after its RowPath, nav paths and local flags have
            // been assigned above, so those assignments must stay ahead of this call.
            ThingHelper.GetJMTypeAndStatus(ref thing, new JMPathItem(this), out jmType, out jmStatus);
            // When the helper returns a null or empty type or status, the value stored on the
            // thing is used instead.
            JMType = string.IsNullOrEmpty(jmType) ? thing.JMType : jmType;
            JMStatus = string.IsNullOrEmpty(jmStatus) ? thing.JMStatus : jmStatus;
            // For example, type JOB and status OPEN give the key JOB/OPEN, and all rows with that
            // pair share one group and its GroupText.
            GroupID = JMType + "/" + JMStatus;
            GroupText = SingletonSharedData.Instance.Locked_StatusStackStatusDisplayName(JMType, JMStatus);

            // A null propertiesNavPath is searched as an empty path, and the flag picks whether
            // LocalData or Data is the root.
            JToken properties = TCoreRoutines.FindNode(propertiesAreLocal ? (JToken)thing.LocalData : thing.Data, propertiesNavPath ?? "");
            // Each missing name gives an empty text or Color.Default, so a properties node that is
            // absent or not an object leaves every slot blank.
            TopLeft = Text_(properties, "topleft");
            TopLeftFGColour = Colour_(properties, "topleftfgcolour");
            TopLeftBGColour = Colour_(properties, "topleftbgcolour");
            TopRight = Text_(properties, "topright");
            TopRightFGColour = Colour_(properties, "toprightfgcolour");
            TopRightBGColour = Colour_(properties, "toprightbgcolour");
            MiddleLeft = Text_(properties, "middleleft");
            MiddleLeftFGColour = Colour_(properties, "middleleftfgcolour");
            MiddleLeftBGColour = Colour_(properties, "middleleftbgcolour");
            MiddleRight = Text_(properties, "middleright");
            MiddleRightFGColour = Colour_(properties, "middlerightfgcolour");
            MiddleRightBGColour = Colour_(properties, "middlerightbgcolour");
            Text = Text_(properties, "text");
            TextFGColour = Colour_(properties, "textfgcolour");
            TextBGColour = Colour_(properties, "textbgcolour");
            // When all five texts are empty, the row still shows something: with an empty
            // Reference1 and EntityId E1, TopLeft becomes E1 and TopRight takes Reference2.
            if (string.IsNullOrEmpty(TopLeft) && string.IsNullOrEmpty(TopRight) && string.IsNullOrEmpty(MiddleLeft) && string.IsNullOrEmpty(MiddleRight) && string.IsNullOrEmpty(Text))
            {
                TopLeft = string.IsNullOrEmpty(thing.Reference1) ? EntityId : thing.Reference1;
                TopRight = thing.Reference2;
            }
            // Rows start unselected, so they begin with the plain row colour.
            OverrideCellColor = rowBGColour;
        }

        /// <summary>
        /// A header has no EntityId, GroupID or date, and both of its colours are the header
        /// colour, so selecting it does not change how it looks.
        /// </summary>
        public ListItem_ThingType1(string groupText, Color headerBGColour)
        {
            IsHeader = true;
            GroupText = groupText;
            Text = groupText;
            rowBGColour = headerBGColour;
            rowSelectedBGColour = headerBGColour;
            OverrideCellColor = headerBGColour;
        }

        public string EntityId { get; set; }
        public string JMType { get; set; }
        public string JMStatus { get; set; }
        public string jmtype { get { return JMType; } }
        public string jmstatus { get { return JMStatus; } }
        public DateTime ReferenceDate { get; set; }
        public string GroupID { get; set; }
        public string GroupText { get; set; }
        public string RowPath { get; set; }
        public string TypeStatusNavPath { get; set; }
        public string PropertiesNavPath { get; set; }
        public bool TypeStatusAreLocal { get; set; }
        public bool PropertiesAreLocal { get; set; }
        public string actionText { get; set; }
        public string TimeActionError { get; set; }
        public string ConnectError { get; set; }
        public bool IsHeader { get; set; }
        public bool IsItem { get { return !IsHeader; } }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            // ForceSelectedValues runs on every set, even when the value is unchanged, so the cell
            // colour is reapplied each time.
            set { SetProperty(ref _isSelected, value); ForceSelectedValues(); }
        }

        public void ForceSelectedValues()
        {
            OverrideCellColor = IsSelected ? rowSelectedBGColour : rowBGColour;
        }

        /// <summary>
        /// These are plain auto-properties, so changing a text after construction raises no change
        /// notification, and neither bound cells nor the HasLine flags are refreshed by it.
        /// </summary>
        public string TopLeft { get; set; }
        public Color TopLeftFGColour { get; set; }
        public Color TopLeftBGColour { get; set; }
        public string TopRight { get; set; }
        public Color TopRightFGColour { get; set; }
        public Color TopRightBGColour { get; set; }
        public string MiddleLeft { get; set; }
        public Color MiddleLeftFGColour { get; set; }
        public Color MiddleLeftBGColour { get; set; }
        public string MiddleRight { get; set; }
        public Color MiddleRightFGColour { get; set; }
        public Color MiddleRightBGColour { get; set; }
        public string Text { get; set; }
        public Color TextFGColour { get; set; }
        public Color TextBGColour { get; set; }
        /// <summary>
        /// HasLine1 and HasLine2 are false for headers but HasLine3 is not, so a header shows its
        /// group text on the third line.
        /// </summary>
        public bool HasLine1 { get { return !IsHeader && (!string.IsNullOrEmpty(TopLeft) || !string.IsNullOrEmpty(TopRight)); } }
        public bool HasLine2 { get { return !IsHeader && (!string.IsNullOrEmpty(MiddleLeft) || !string.IsNullOrEmpty(MiddleRight)); } }
        public bool HasLine3 { get { return !string.IsNullOrEmpty(Text); } }

        private Color _overrideCellColor;
        public Color OverrideCellColor
        {
            get { return _overrideCellColor; }
            set { SetProperty(ref _overrideCellColor, value); }
        }

        // rows sort by their group (type and status), then oldest first
        public int CompareTo(ListItem_ThingType1 other)
        {
            // Ordinal comparison orders by character code, so A/B sorts before A/C. EntityId and
            // then RowPath break ties, which keeps two array rows of one thing with the same date
            // in a fixed order.
            int ret = string.Compare(GroupID, other.GroupID, StringComparison.Ordinal);
            if (ret == 0) { ret = ReferenceDate.CompareTo(other.ReferenceDate); }
            if (ret == 0) { ret = string.Compare(EntityId, other.EntityId, StringComparison.Ordinal); }
            if (ret == 0) { ret = string.Compare(RowPath, other.RowPath, StringComparison.Ordinal); }
            return ret;
        }

        public static List<IGrouping<string, ListItem_ThingType1>> GetGroupedList(List<ListItem_ThingType1> items)
        {
            // GroupBy keeps the order in which keys first appear and the order of items within
            // each group, but does no sorting, so callers sort the list first.
            return items.GroupBy(i => i.GroupID).ToList();
        }

        private static string Text_(JToken node, string name)
        {
            // Returns an empty string when the node is null or not an object, when the name is
            // missing, or when the value is JSON null; other scalars come back as their text, so
            // the number 5 gives 5.
            return node == null || !(node is JObject) || node[name] == null ? "" : (string)node[name] ?? "";
        }

        private static Color Colour_(JToken node, string name)
        {
            string colour = Text_(node, name);
            // An empty text means no colour was set and gives Color.Default; any other text is
            // parsed by UIHelper.
            return string.IsNullOrEmpty(colour) ? Color.Default : UIHelper.ColorFromRGBColourString(colour);
        }
    }
}
