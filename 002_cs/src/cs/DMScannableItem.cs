namespace SYREVIA.ScriptLibrary.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// One line of a job's item list (pickup or delivery): what is expected and what was scanned or counted.
    /// </summary>
    public class DMScannableItem
    {
        public int id { get; set; }

        public int typeid { get; set; }

        public string barcode { get; set; }

        public string name { get; set; }

        public string uom { get; set; }

        public bool captureweight { get; set; }

        public bool managed { get; set; }

        public DMMetrics expected { get; set; }

        public DMMetrics actual { get; set; }

        /// <summary>
        /// The parts that identify an item apart from its id (type, barcode, name, unit), for matching items by their parts.
        /// </summary>
        [JsonIgnore]
        public string PartsHash
        {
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
