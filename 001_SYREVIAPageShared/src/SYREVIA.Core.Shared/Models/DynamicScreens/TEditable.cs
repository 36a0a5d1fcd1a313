/*
 * Describes one editable field on a dynamic screen as a Newtonsoft.Json model, covering its
 * display, entry limits, data source, dropdown list and regex mask settings. Each property has a
 * short lowercase JSON name. Newtonsoft builds the object through the constructor, so a property
 * missing from the JSON keeps the constructor default. MatchesMask checks text against Mask and
 * returns the matched or grouped part. MinMaxText turns the optional numeric bounds into a short
 * range phrase.
 */
using System.Text.RegularExpressions;

namespace SYREVIA.Core.Shared.Models.DynamicScreens
{
    public class TEditable
    {
        /// <summary>
        /// Only these settings are set: the field is editable, MaxLength is 0, the value comes from
        /// a static source, and there is no entry type or list source yet.
        /// </summary>
        public TEditable()
        {
            ReadOnly = false;
            MaxLength = 0;
            RegexUsesGroups = false;
            SourceType = DataSourceType.Static;
            UpdateSource = false;
            TextEntryType = ScreenEditTextEntryType.UNSET;
            ListSource = ListDataSourceType.None;
        }
        [Newtonsoft.Json.JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "fg")]
        public string FG { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "bg")]
        public string BG { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "textstyle")] 
        public string TextStyle { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "readonly")]
        public bool ReadOnly { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "texttype")]
        public ScreenEditTextEntryType TextEntryType { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "maxlength")]
        public int MaxLength { get; set; }
        
        /// <summary>
        /// Null means this bound is not set; MinMaxText picks its wording from which of the two
        /// bounds are present.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "minnumeric")]
        public int? MinNumericValue { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "maxnumeric")]
        public int? MaxNumericValue { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "hint")]
        public string Hint { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "sourcetype")]
        public DataSourceType SourceType { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "value")]
        public string Value { get; set; }
        
        /// <summary>
        /// TScreenControl.UpgradeFrom carries this flag over as true only when the migrated value
        /// decoded to a source type other than None.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "updatesource")]
        public bool UpdateSource { get; set; }
        

        [Newtonsoft.Json.JsonProperty(PropertyName = "listsource")]
        public ListDataSourceType ListSource { get; set; }
        
        /// <summary>
        /// A non-empty list name makes TScreenControl.UpgradeFrom(int) choose SyncList for
        /// ListSource, ahead of any listCodes.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "listname")]
        public string ListNameForDropdown { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "listfaketop")]
        public string ListFakeTopValue { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "listdefaultindex")]
        public int ListDefaultDropDownIndex { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "listdefaulttext")]
        public string ListDefaultText { get; set; }
        
        /// <summary>
        /// When there is no list name, a non-empty listCodes is what
        /// TScreenControl.UpgradeFrom(int) treats as a Static list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "listcodes")]
        public string[] listCodes { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "listtexts")]
        public string[] listTexts { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "listfulltexts")]
        public string[] listFullTexts { get; set; }


        //Mask Stuff
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "mask")]
        public string Mask { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "regexusesgroups")]
        public bool RegexUsesGroups { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "alertmasktitle")]
        public string MaskAlertTitle { get; set; }
        
        [Newtonsoft.Json.JsonProperty(PropertyName = "alertmasktext")]
        public string MaskAlertText { get; set; }

        /// <summary>
        /// Returns false with an empty OutValue_ when Mask is null or empty, so an unset mask never
        /// counts as a match. The pattern is built on every call with CultureInvariant and is not
        /// anchored, so a match anywhere in the input succeeds: Mask (123|456) with input x456y
        /// returns true with OutValue_ 456.
        /// </summary>
        public bool MatchesMask(string InValue_, out string OutValue_)  //OutValue returns the "result" group if useregexgroups = true, otherwise whole match
        {
            bool matches = false;
            OutValue_ = "";

            if (string.IsNullOrEmpty(Mask))
            {
                return matches;
            }

            if (RegexUsesGroups)
            {
                // e.g. (?<result>349439|25886|256887)
                Regex reg = new Regex(Mask, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                Match mc = reg.Match(InValue_);

                if (mc.Success)
                {
                    matches = true;
                    // A successful match whose pattern has no named group result still returns
                    // true, but OutValue_ stays empty; with (?<result>\d+)-X and input 77-X the
                    // output is 77.
                    OutValue_ = mc.Groups["result"].Success ? mc.Groups["result"].Value : "";
                }
            }
            else
            {
                // e.g. (349439|25886|256887)
                Regex reg = new Regex(Mask, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                Match mc = reg.Match(InValue_);

                if (mc.Success)
                {
                    matches = true;
                    OutValue_ = mc.Value;
                }
            }

            return matches;
        }


        /// <summary>
        /// Min 1 and Max 5 give between 1 and 5, only Min 3 gives greater than 3, only Max 9 gives
        /// less than 9, and neither gives an empty string.
        /// </summary>
        public string MinMaxText()
        {
            string ret = "";

            if(MinNumericValue.HasValue)
                if(MaxNumericValue.HasValue)
                    ret = $"between {MinNumericValue.Value} and {MaxNumericValue.Value}";
                else
                    ret = $"greater than {MinNumericValue.Value}";
            else
                if(MaxNumericValue.HasValue)
                    ret = $"less than {MaxNumericValue.Value}";
                else
                    ret = "";

                return ret;
        }
    }
}
