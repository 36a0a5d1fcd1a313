/*
 * Thing is the in-memory job or message, built from server JSON, from a DBThing row, or as a copy
 * of another Thing. The remaining classes are sqlite-net row types, each keyed by an
 * auto-increment Id. Thing keeps its payload as Json.NET tokens: Data may be any JToken, while
 * LocalData is always a JObject. DBThing stores both as JSON text, which Thing parses back on
 * load. Matches applies the type and status filter in memory.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using SQLite;

namespace CalvoVia.Shared
{
    // a job or message ("thing") as the app works with it: the server's JSON, or a row of DBThing
    public class Thing
    {
        public string EntityId { get; set; }
        public string JMType { get; set; }
        public string JMStatus { get; set; }
        public string Reference1 { get; set; }
        public string Reference2 { get; set; }
        public DateTime ReferenceDate { get; set; }
        /// <summary>
        /// DBThing has no columns for CustomSound and Sound. They are set only by the JSON
        /// constructor and DeepCopy, so a Thing rebuilt from a row has CustomSound false and Sound
        /// null.
        /// </summary>
        public bool CustomSound { get; set; }
        public string Sound { get; set; }

        /// <summary>
        /// These are public fields behind the Data and LocalData properties; DeepCopy writes the
        /// fields directly.
        /// </summary>
        public JToken _Data;
        public JObject _LocalData;
        public JToken Data { get { return _Data; } set { _Data = value; } }
        public JObject LocalData { get { return _LocalData; } set { _LocalData = value; } }

        /// <summary>
        /// Gives empty JObjects and a local-time ReferenceDate of now. DeepCopy starts from this
        /// constructor and then overwrites every member.
        /// </summary>
        public Thing()
        {
            _Data = new JObject();
            _LocalData = new JObject();
            ReferenceDate = DateTime.Now;
        }

        /// <summary>
        /// dbThing must not be null. Null or empty columns become empty JObjects. Data goes through
        /// JToken.Parse, so it may come back as an array or plain value, while LocalData must hold
        /// a JSON object or parsing throws.
        /// </summary>
        public Thing(DBThing dbThing)
        {
            EntityId = dbThing.EntityID;
            JMType = dbThing.JMType;
            JMStatus = dbThing.JMStatus;
            Reference1 = dbThing.Reference1;
            Reference2 = dbThing.Reference2;
            ReferenceDate = dbThing.ReferenceDate;
            _Data = ParseData(dbThing.Data);
            _LocalData = ParseLocalData(dbThing.LocalData);
        }

        /// <summary>
        /// EntityId, Reference1, Reference2 and Sound stay null when missing or JSON null, whereas
        /// JMType and JMStatus fall back to "" through the null-coalescing step.
        /// </summary>
        public Thing(JToken message)
        {
            EntityId = (string)message["EntityId"];
            JMType = (string)message["JMType"] ?? "";
            JMStatus = (string)message["JMStatus"] ?? "";
            Reference1 = (string)message["Reference1"];
            Reference2 = (string)message["Reference2"];
            ReferenceDate = ParseReferenceDate((string)message["ReferenceDate"]);
            // True only when the token is present, not JSON null, and its string form lowercases
            // to "true". JSON true casts to "True" and so counts; the string "TRUE" counts as
            // well; false, "1" or "yes" give false.
            CustomSound = message["CustomSound"] != null && message["CustomSound"].Type != JTokenType.Null && ((string)message["CustomSound"]).ToLower() == "true";
            Sound = (string)message["Sound"];
            JToken data = message["Data"];
            // If absent or null, Data is an empty JObject. A JSON string is parsed as JSON text,
            // so "" gives an empty JObject and "[1,2]" gives a JArray. Any other token is
            // deep-cloned, so later edits do not reach the source message.
            _Data = data == null || data.Type == JTokenType.Null ? new JObject() : (data.Type == JTokenType.String ? ParseData((string)data) : data.DeepClone());
            JToken localData = message["LocalData"];
            // A JObject is cloned and a string is parsed with JObject.Parse, which throws if the
            // text is not an object. Anything else, such as absent, null, a number or an array,
            // goes through ParseLocalData(null) and becomes an empty JObject.
            _LocalData = localData is JObject ? (JObject)localData.DeepClone() : ParseLocalData(localData != null && localData.Type == JTokenType.String ? (string)localData : null);
        }

        /// <summary>
        /// Replaces only LocalData with the row's parsed LocalData (empty text gives an empty
        /// JObject) and leaves every other member, including Data, as it was.
        /// </summary>
        public void UseLocalDataFromDBThing(DBThing dbThing)
        {
            _LocalData = ParseLocalData(dbThing.LocalData);
        }

        /// <summary>
        /// Null in gives null out. Otherwise the token trees are cloned, so editing the copy's Data
        /// or LocalData leaves the original intact, and a null _Data or _LocalData stays null
        /// through the ?. operator.
        /// </summary>
        public static Thing DeepCopy(Thing other)
        {
            if (other == null)
            {
                return null;
            }
            return new Thing
            {
                EntityId = other.EntityId,
                JMType = other.JMType,
                JMStatus = other.JMStatus,
                Reference1 = other.Reference1,
                Reference2 = other.Reference2,
                ReferenceDate = other.ReferenceDate,
                CustomSound = other.CustomSound,
                Sound = other.Sound,
                _Data = other._Data?.DeepClone(),
                _LocalData = (JObject)other._LocalData?.DeepClone()
            };
        }

        // the same filter as DAL.GetThingsInDB(jmTypes, notJMTypes, jmStatuses, notJMStatuses): an empty list filters nothing
        public static bool Matches(string jmType, string jmStatus, string[] jmTypes, string[] notJMTypes, string[] jmStatuses, string[] notJMStatuses)
        {
            // Each check is skipped when its array is null or empty. With jmTypes ["JOB"] and
            // notJMStatuses ["DONE"], ("JOB","NEW") gives true, ("JOB","DONE") gives false, and
            // ("MSG", any status) gives false. Comparison uses default string equality, so it is
            // case-sensitive.
            if (jmTypes != null && jmTypes.Length > 0 && !jmTypes.Contains(jmType)) { return false; }
            if (notJMTypes != null && notJMTypes.Length > 0 && notJMTypes.Contains(jmType)) { return false; }
            if (jmStatuses != null && jmStatuses.Length > 0 && !jmStatuses.Contains(jmStatus)) { return false; }
            if (notJMStatuses != null && notJMStatuses.Length > 0 && notJMStatuses.Contains(jmStatus)) { return false; }
            return true;
        }

        private static JToken ParseData(string data)
        {
            // Null or empty text gives an empty JObject. Otherwise JToken.Parse runs, and it
            // throws on malformed JSON.
            return string.IsNullOrEmpty(data) ? new JObject() : JToken.Parse(data);
        }

        private static JObject ParseLocalData(string localData)
        {
            // Null or empty text gives an empty JObject. JObject.Parse throws when the text is
            // malformed or holds a JSON value that is not an object.
            return string.IsNullOrEmpty(localData) ? new JObject() : JObject.Parse(localData);
        }

        private static DateTime ParseReferenceDate(string text)
        {
            DateTime dt;
            // First tries the exact invariant pattern: two-digit day, English month abbreviation,
            // four-digit year, 24-hour time with milliseconds. It then falls back to a general
            // invariant parse. Empty or unparseable text falls through to the current local time,
            // so a bad date cannot be told apart from a fresh one.
            if (!string.IsNullOrEmpty(text) &&
                (DateTime.TryParseExact(text, "dd-MMM-yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ||
                 DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)))
            {
                return dt;
            }
            return DateTime.Now;
        }
    }

    /// <summary>
    /// Stored form of Thing, with Data and LocalData kept as JSON text. EntityID is indexed but not
    /// unique, so the table itself does not stop two rows sharing an entity.
    /// </summary>
    public class DBThing
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Indexed]
        public string EntityID { get; set; }
        public string JMType { get; set; }
        public string JMStatus { get; set; }
        public DateTime ReferenceDate { get; set; }
        public string Reference1 { get; set; }
        public string Reference2 { get; set; }
        public string Data { get; set; }
        public string LocalData { get; set; }
    }

    // one settings document (BM, DS, LISTS, SS, TS, WS) with its version
    public class JMVersion
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The settings document is kept as text; its parsing depends on the caller.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// A named blob of text. Name is neither indexed nor unique at table level, so one row per name
    /// holds only if callers keep it so.
    /// </summary>
    public class Persisted
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// ThingEntityID refers to a Thing's EntityId by value only; there is no foreign key between
    /// the tables.
    /// </summary>
    public class JMAlert
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string EntityID { get; set; }
        public int Version { get; set; }
        public DateTime ExpiryUTC { get; set; }
        public string ThingEntityID { get; set; }
        public string Data { get; set; }
    }

    // the upload queue, oldest first
    public class CommsOut
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string type { get; set; }
        public string Data { get; set; }
        public DateTime Queued { get; set; }
        public string Reference { get; set; }
        /// <summary>
        /// Tries starts at the int default of 0 for each new row unless the inserting code sets it.
        /// </summary>
        public int Tries { get; set; }
    }

    // a location fix waiting for upload
    public class GpsData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Accuracy { get; set; }
        public DateTime UTCTime { get; set; }
        public int Tries { get; set; }
    }

    public class DebugLog
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Data { get; set; }
        public DateTime Queued { get; set; }
    }

    /// <summary>
    /// ItemStatus is a plain int whose values are given meaning by the code that writes it.
    /// </summary>
    public class ScanCache
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Barcode { get; set; }
        public int ItemStatus { get; set; }
        public DateTime ScanTime { get; set; }
    }

    /// <summary>
    /// Only a file path is stored; the file itself lives outside the database.
    /// </summary>
    public class PhotoCache
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Path { get; set; }
    }

    // the device's configuration and session (one row)
    public class JM5Config
    {
        /// <summary>
        /// Most columns are nullable, so null means never set. The four GPS and network thresholds
        /// and MinimumTimeFromLastUpdate are plain ints, so they read as 0 until written.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string APIBaseUri { get; set; }
        public string AuthEndpoint { get; set; }
        public int? TenantID { get; set; }
        public string CompanyName { get; set; }
        public string CompanyLogo1 { get; set; }
        public string CompanyLogo2 { get; set; }
        public string VersionHash { get; set; }
        public string LastAppVersionUsed { get; set; }
        public string CustomerCode { get; set; }
        public string BarcodeScanOKAlert { get; set; }
        public bool? HasHardwareScanner { get; set; }
        public bool? UseGps { get; set; }
        public bool? UpgradeCheckEnabled { get; set; }
        public bool? LoggedIn { get; set; }
        public string ID1 { get; set; }
        public string ID2 { get; set; }
        public string ID3 { get; set; }
        public string IDs { get; set; }
        public string Profile { get; set; }
        public string LoginName { get; set; }
        public int? MinimumDownloadTimeMillis { get; set; }
        public int? MaximumUploadsPerLoop { get; set; }
        public int? MaximumMessageSize { get; set; }
        public int? ExpireUploadAfterErrorCount { get; set; }
        public int? ExpireUploadAfterMinutes { get; set; }
        public int? PhotoWidth { get; set; }
        public int? PhotoHeight { get; set; }
        public int? PhotoQuality { get; set; }
        public int? AlertSnoozeSeconds { get; set; }
        public int MinimumGpsDistance { get; set; }
        public int MinimumGpsTimeMillis { get; set; }
        public int MinimumNetworkDistance { get; set; }
        public int MinimumNetworkTimeMillis { get; set; }
        public int MinimumTimeFromLastUpdate { get; set; }
        /// <summary>
        /// A nullable long in milliseconds, so it can be larger than an int column allows.
        /// </summary>
        public long? TotalMillisecondsTmrForBackground { get; set; }
    }
}
