/*
 * Describes one item line with an expected and an actual DMMetrics, and derives the display texts,
 * the status image and the remove button's visibility from them. Assigning either metrics object
 * moves the PropertyChanged subscription from the old object to the new one, so a later change of
 * qty or weight inside it re-announces the derived properties. DeepCopy clones through a JSON
 * round trip, so only properties not marked JsonIgnore carry over.
 */
namespace SYREVIA.ScriptLibrary.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// One line of a job's item list (pickup or delivery): what is expected and what was scanned or counted.
    /// </summary>
    public class DMScannableItem : System.ComponentModel.INotifyPropertyChanged
    {
        private DMMetrics _expected;
        private DMMetrics _actual;

        public int id { get; set; }

        public int typeid { get; set; }

        public string barcode { get; set; }

        public string name { get; set; }

        public string uom { get; set; }

        public bool captureweight { get; set; }

        public bool managed { get; set; }

        public DMMetrics expected { get { return _expected; } set { Watch(ref _expected, value); } }

        public DMMetrics actual { get { return _actual; } set { Watch(ref _actual, value); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // what a row of the check list (HCListPage.xaml) shows of the item
        [JsonIgnore]
        public string TransactionDescriptionCamelCase
        {
            // Lower-cases the name first because ToTitleCase leaves all-capital words as they are:
            // "BOX OF NAILS" gives "Box Of Nails"; a null name gives an empty string.
            get { return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase((name ?? "").ToLowerInvariant()); }
        }

        [JsonIgnore]
        public string TransactionLineString
        {
            get
            {
                // A missing metrics object counts as zero: actual 3, expected 5, uom "KG" gives "3
                // / 5 KG"; Trim drops the trailing space when uom is empty, and with captureweight
                // the weights follow as " actual / expected".
                string line = string.Format("{0} / {1} {2}", actual?.qty ?? 0, expected?.qty ?? 0, uom ?? "").Trim();
                return captureweight ? line + string.Format(" {0} / {1}", actual?.weight ?? 0, expected?.weight ?? 0) : line;
            }
        }

        [JsonIgnore]
        public string TransactionAlternateString { get { return barcode; } }

        /// <summary>
        /// Shows the ok image only when the actual and expected quantities match, a null side
        /// counting as 0; weights play no part.
        /// </summary>
        [JsonIgnore]
        public string Image { get { return (actual?.qty ?? 0) == (expected?.qty ?? 0) ? "itemok.png" : "itemnotok.png"; } }

        [JsonIgnore]
        public bool AddImageVisible { get { return true; } }

        [JsonIgnore]
        public string AddImageBackgroundColour { get { return "#4CAF50"; } }

        [JsonIgnore]
        public bool RemoveImageVisible { get { return (actual?.qty ?? 0) > 0; } }

        [JsonIgnore]
        public string RemoveImageBackgroundColour { get { return "#F44336"; } }

        /// <summary>
        /// Unhooks the old metrics before replacing it so a discarded object no longer raises this
        /// item's events, then announces the derived properties once for the new value, even when
        /// it is null.
        /// </summary>
        private void Watch(ref DMMetrics field_, DMMetrics value_)
        {
            if (field_ != null)
            {
                field_.PropertyChanged -= MetricsChanged;
            }
            field_ = value_;
            if (value_ != null)
            {
                value_.PropertyChanged += MetricsChanged;
            }
            MetricsChanged(this, null);
        }

        private void MetricsChanged(object sender_, System.ComponentModel.PropertyChangedEventArgs e_)
        {
            // Only these three properties depend on the metrics, so only they are re-announced.
            foreach (string name_ in new[] { nameof(TransactionLineString), nameof(Image), nameof(RemoveImageVisible) })
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name_));
            }
        }

        /// <summary>
        /// The parts that identify an item apart from its id (type, barcode, name, unit), for matching items by their parts.
        /// </summary>
        [JsonIgnore]
        public string PartsHash
        {
            // Nulls become empty text, so a null barcode and an empty one give the same hash, e.g.
            // "4|123||EA".
            get { return string.Join("|", typeid, barcode ?? "", name ?? "", uom ?? ""); }
        }

        public static DMScannableItem DeepCopy(DMScannableItem other_)
        {
            if (other_ == null)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<DMScannableItem>(JsonConvert.SerializeObject(other_));
        }
    }
}
