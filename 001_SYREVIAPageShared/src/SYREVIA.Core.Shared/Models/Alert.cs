/*
 * Defines the stored alert model. AlertV1 carries an entity id, an expiry, four display labels, a
 * divider flag, up to three buttons that each hold a TStatusStackAction, and a sound URI. Its
 * Version starts at 0 in AlertBase and is raised to 1 by the AlertV1 constructor, by
 * OnDeserialized through EnsureFields, and by Upgrade. Alerts sort non-expired first, then the
 * GPS-required alert, then by time and id. Each DeepCopy builds a new object by serialising to
 * JSON and reading it back with Newtonsoft.Json.
 */
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using JM5Server.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.Serialization;

namespace SYREVIA.Core.Shared.Models
{
    #region Serializable Alert Model - do not alter properties as they might mean migrations down the line
    public class AlertBase
    {
        public AlertBase()
        {
            // Zero marks a record not yet stamped by a concrete version; EnsureFields treats 0 as
            // the signal to set the current version.
            Version = 0;
        }
        public int Version { get; set; }
    }
    
    public class AlertV1 : AlertBase, IComparable<AlertV1>
    {
        public static readonly int _version = 1;
        /// <summary>
        /// Both backing fields start at DateTime.MinValue, which the TimeUTC setter reads as "no
        /// original time recorded yet".
        /// </summary>
        private DateTime _originalTimeUTC = DateTime.MinValue;
        private DateTime _TimeUTC = DateTime.MinValue;
        public AlertV1() : base()
        {
            Version = _version;
            Divider1 = false;
            BottomMargin = true;
        }

        public string EntityId { get; set; }
        public DateTime ExpiryUTC { get; set; }
        // TimeUTC is the time the message now says it came at, OriginalTimeUTC is the time the message originally came at
        public DateTime OriginalTimeUTC
        {
            get { return _originalTimeUTC; }
            set { _originalTimeUTC = value; }
        }
        public DateTime TimeUTC
        {
            get { return _TimeUTC; }
            // The first assignment also fixes OriginalTimeUTC. Setting 10:00 and then 10:05 leaves
            // TimeUTC at 10:05 and OriginalTimeUTC at 10:00, unless OriginalTimeUTC was set
            // explicitly beforehand.
            set {
                _TimeUTC = value;
                if (_originalTimeUTC == DateTime.MinValue) {
                    _originalTimeUTC = value;
                }
            }
        }
        public int? SnoozeSeconds { get; set; } = null;

        public string Sound { get; set; }   // URI
        public string ThingEntityId { get; set; } = null; // Set to null or empty string if not applicable or unknown
        public AlertLabel Label1 { get; set; }
        public AlertLabel Label2 { get; set; }
        public AlertLabel Label3 { get; set; }
        public AlertLabel Label4 { get; set; }
        public bool Divider1 { get; set; }
        public AlertButtonNoLabel Button1 { get; set; } = null;
        public AlertButtonWithLabel Button2 { get; set; } = null;
        public AlertButtonWithLabel Button3 { get; set; } = null;
        public bool BottomMargin { get; set; }

        /// <summary>
        /// Newtonsoft.Json calls this after populating the object, so data saved with Version 0
        /// comes back as version 1.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            EnsureFields();
        }
        public void EnsureFields()
        {
            if (Version == 0) {
                Version = _version;
            }
        }
        
        /// <summary>
        /// The old version is not inspected; any call simply stamps the current version.
        /// </summary>
        public void Upgrade(int oldVersion)
        {
            // Always the last start version
            Version = _version;
        }
        /// <summary>
        /// Expiry is compared first, and false sorts before true, so an alert not yet expired at
        /// the moment of comparison comes before an expired one. Ties then put the GPS-required
        /// alert (rank 1) ahead of all others (rank 2), then earlier TimeUTC first, then EntityId.
        /// Because expiry is judged against the current clock, the same two alerts can compare
        /// differently as time passes.
        /// </summary>
        int IComparable<AlertV1>.CompareTo(AlertV1 other)
        {
            // Non-expired always at the top
            int Result = (this.ExpiryUTC < DateTime.UtcNow).CompareTo(other.ExpiryUTC < DateTime.UtcNow);
            if (Result == 0) {
                int mysort = (this.EntityId == Constants.GPSRequiredAlertID) ? 1 : 2;
                int othersort = (other.EntityId == Constants.GPSRequiredAlertID) ? 1 : 2;
                Result = mysort.CompareTo(othersort);
            }
            if (Result == 0) {
                Result = this.TimeUTC.CompareTo(other.TimeUTC);
            }
            if (Result == 0) {
                Result = this.EntityId.CompareTo(other.EntityId);
            }
            return Result;
        }
        public static AlertV1 DeepCopy(AlertV1 other)
        {
            // The JSON round trip gives a copy whose labels and buttons are new objects rather
            // than shared references.
            JObject jo1 = JObject.Parse(JsonConvert.SerializeObject(other));
            AlertV1 Result = jo1.ToObject<AlertV1>();
            // The three times are taken from the source object instead of the JSON result.
            // OriginalTimeUTC is assigned before TimeUTC so the TimeUTC setter keeps it, except
            // when the source's original time is still MinValue, in which case it becomes TimeUTC.
            Result.ExpiryUTC = other.ExpiryUTC;
            Result.OriginalTimeUTC = other.OriginalTimeUTC;
            Result.TimeUTC = other.TimeUTC;
            return Result;
        }
    }
    public class AlertLabel
    {
        public AlertLabel()
        {
        }
        public string Text { get; set; }
        public string TypeFace { get; set; }
        public string FGCol { get; set; }
        public string BGCol { get; set; }
        public static AlertLabel DeepCopy(AlertLabel other)
        {
            JObject jo1 = JObject.Parse(JsonConvert.SerializeObject(other));
            AlertLabel Result = jo1.ToObject<AlertLabel>();
            return Result;
        }
    }
    public class AlertButton
    {
        public string Text { get; set; } 
        public bool IsSpecial { get; set; }
        public TStatusStackAction Action { get; set; }
        public AlertButton()
        {
        }
    }
    public class AlertButtonWithLabel : AlertButton
    {
        public AlertLabel Label { get; set; }
        /// <summary>
        /// Serialising the whole derived object keeps the nested Label in the copy.
        /// </summary>
        public static AlertButtonWithLabel DeepCopy(AlertButtonWithLabel other)
        {
            JObject jo1 = JObject.Parse(JsonConvert.SerializeObject(other));
            AlertButtonWithLabel Result = jo1.ToObject<AlertButtonWithLabel>();
            return Result;
        }
    }
    public class AlertButtonNoLabel : AlertButton
    {
        public static AlertButtonNoLabel DeepCopy(AlertButtonNoLabel other)
        {
            JObject jo1 = JObject.Parse(JsonConvert.SerializeObject(other));
            AlertButtonNoLabel Result = jo1.ToObject<AlertButtonNoLabel>();
            return Result;
        }
    }
    #endregion
}
