/*
 * Builds the alert records the app shows for missing GPS, an upcoming break and a missed break,
 * and recognises each one again by its fixed entity ID. Both break alerts accept caller texts and
 * fall back to a default title constant and a time-based message. The break routines also share
 * persisted and queued state: QueueBreakMessage packs identity, profile and an optional recent
 * location into JSON for the DAL queue. ClearBreakInfo resets the per-ID break variables and
 * removes the break alerts, and GetBreakMinimumMinutesBeforeUnlock reads a per-ID minimum from the
 * same persisted store.
 */
using System;
using SYREVIA.Core.Shared;
using SYREVIA.Core.Shared.Models;
using SYREVIA.ScriptLibrary;
using CalvoVia.IoC;
using Newtonsoft.Json;

namespace CalvoVia.Shared.Helpers
{
    public static class AlertHelper
    {
        public static AlertV1 AlertGPSRequired()
        {
            // Each call stamps the alert with the current time and an expiry one day later. Label3
            // is chosen by platform: non-Android devices get the always/precise location
            // instruction, Android with OSVersionIntPortion below 29 gets the plain GPS
            // instruction, and other Android versions get the GPS/Always/Background one.
            AlertV1 rvAlert = new AlertV1
            {
                EntityId = Constants.GPSRequiredAlertID,
                ExpiryUTC = DateTime.UtcNow.AddDays(1),
                TimeUTC = DateTime.UtcNow,
                Sound = "alert5",
                ThingEntityId = "",
                Label1 = new AlertLabel
                {
                    Text = "GPS is invalid",
                    TypeFace = "BOLD"
                },
                Label2 = new AlertLabel
                {
                    Text = "You MUST have GPS turned ON before you can continue",
                    TypeFace = "NORMAL"
                },
                Label3 = new AlertLabel
                {
                    Text = ContainerConfig.DeviceType != PlatformDeviceType.Android ? "Tap OK to change location to always, and precise location" : (ContainerConfig.OSVersionIntPortion < 29 ? "Tap OK to turn on GPS, then restart the app after" : "Tap OK to turn on GPS/Always/Background, then restart the app after") ,
                    TypeFace = "NORMAL"
                },
                Label4 = null,
                Divider1 = false,
                Button1 = new AlertButtonNoLabel
                {
                    Text = "OK",
                    IsSpecial = true
                },
                Button2 = null,
                Button3 = null,
                BottomMargin = true
            };
            return rvAlert;
        }

        /// <summary>
        /// Matches only by EntityId against the GPS constant, and a null alert gives false instead
        /// of throwing; the ref parameter is only read.
        /// </summary>
        public static bool IsGPSRequiredAlert(ref AlertV1 alert_)
        {
            if (alert_ != null && alert_.EntityId == Constants.GPSRequiredAlertID)
            {
                return true;
            }
            return false;
        }

        public static string AlertBreakMessageText(DateTime dtReferenceUTC)
        {
            // ToLocalTime converts a UTC or unspecified-kind time to device time, and HH:mm gives
            // a 24-hour clock, so 13:30 UTC on a device one hour ahead reads "before 14:30".
            return $"You are due to take a break before {dtReferenceUTC.ToLocalTime().ToString("HH:mm")}";
        }

        public static AlertV1 AlertBreakRequired(DateTime expiryUTC, DateTime timeUTC, DateTime dtReferenceUTC, string text1, string text2)
        {
            // Each text falls back on its own, so a caller can override just the title and still
            // get the generated message; dtReferenceUTC is used only in that fallback.
            if (string.IsNullOrEmpty(text1))
            {
                text1 = Constants.PUSHReplacementTitle_BreakReminder;
            }
            if (string.IsNullOrEmpty(text2))
            {
                text2 = AlertBreakMessageText(dtReferenceUTC);
            }

            // Unlike the GPS alert, expiry and display time come from the caller, and
            // SnoozeSeconds is set to 60 where the GPS alert leaves it unset.
            AlertV1 rvAlert = new AlertV1
            {
                EntityId = Constants.BreakRequiredAlertID,
                ExpiryUTC = expiryUTC,
                TimeUTC = timeUTC,
                SnoozeSeconds = 60,
                Sound = Constants.BreakWarningAlertSoundName,
                ThingEntityId = "",
                Label1 = new AlertLabel
                {
                    Text = text1,
                    TypeFace = "BOLD"
                },
                Label2 = new AlertLabel
                {
                    Text = text2,
                    TypeFace = "NORMAL"
                },
                Label3 = null,
                Label4 = null,
                Divider1 = false,
                Button1 = new AlertButtonNoLabel
                {
                    Text = "OK",
                    IsSpecial = true
                },
                Button2 = null,
                Button3 = null,
                BottomMargin = true
            };
            return rvAlert;
        }

        public static bool IsBreakRequiredAlert(ref AlertV1 alert_)
        {
            if (alert_ != null && alert_.EntityId == Constants.BreakRequiredAlertID)
            {
                return true;
            }
            return false;
        }

        public static string AlertBreakViolationMessageText(DateTime dtReferenceUTC)
        {
            return $"You were due to take a break before {dtReferenceUTC.ToLocalTime().ToString("HH:mm")}";
        }

        /// <summary>
        /// Same shape as AlertBreakRequired but with the violation ID, sound, default title and
        /// past-tense message, so the Is... checks tell the two apart by EntityId alone.
        /// </summary>
        public static AlertV1 AlertBreakViolation(DateTime expiryUTC, DateTime timeUTC, DateTime dtReferenceUTC, string text1, string text2)
        {
            if (string.IsNullOrEmpty(text1))
            {
                text1 = Constants.PUSHReplacementTitle_BreakViolation;
            }
            if (string.IsNullOrEmpty(text2))
            {
                text2 = AlertBreakViolationMessageText(dtReferenceUTC);
            }

            AlertV1 rvAlert = new AlertV1
            {
                EntityId = Constants.BreakViolationAlertID,
                ExpiryUTC = expiryUTC,
                TimeUTC = timeUTC,
                SnoozeSeconds = 60,
                Sound = Constants.BreakViolationAlertSoundName,
                ThingEntityId = "",
                Label1 = new AlertLabel
                {
                    Text = text1,
                    TypeFace = "BOLD"
                },
                Label2 = new AlertLabel
                {
                    Text = text2,
                    TypeFace = "NORMAL"
                },
                Label3 = null,
                Label4 = null,
                Divider1 = false,
                Button1 = new AlertButtonNoLabel
                {
                    Text = "OK",
                    IsSpecial = true
                },
                Button2 = null,
                Button3 = null,
                BottomMargin = true
            };
            return rvAlert;
        }

        public static bool IsBreakViolationAlert(ref AlertV1 alert_)
        {
            if (alert_ != null && alert_.EntityId == Constants.BreakViolationAlertID)
            {
                return true;
            }
            return false;
        }

        public static void QueueBreakMessage(string msgtype_, string action_, string reference_, string reason_, int app_version_, string os_version_, string platform_)
        {
            double? dLat;
            double? dLon;
            DateTime? dtLocTime;
            long? lTimeStamp_GPS = null;
            // The location is used only when Locked_LocationIsRecent succeeds with a limit of 300;
            // otherwise GPSUTCTimeStamp stays null and Lat and Lon keep whatever the out
            // parameters were given.
            if (SingletonSharedData.Instance.Locked_LocationIsRecent(300, out dLat, out dLon, out dtLocTime))
            {
                // Relies on dtLocTime being set whenever the check succeeds, and stores it as
                // DateTime ticks, the same unit as the Ticks field of the payload.
                lTimeStamp_GPS = dtLocTime.Value.Ticks;
            }

            //Ticks         ID1             ID2             ID3             IDs
            //Action        Reference       Reason          Profile         AppVersion
            //OSVersion     Platform        Lat             Lon             GPSUTCTimeStamp
            string json_data = JsonConvert.SerializeObject(new
            {
                Ticks = DateTime.Now.ToUniversalTime().Ticks,
                ID1 = SingletonSharedData.Instance.Locked_Get(SDString.ID1),
                ID2 = SingletonSharedData.Instance.Locked_Get(SDString.ID2),
                ID3 = SingletonSharedData.Instance.Locked_Get(SDString.ID3),
                IDs = SingletonSharedData.Instance.Locked_Get(SDString.IDs),
                Action = action_,
                Reference = reference_,        //format is either HU... or JD...
                Reason = reason_,
                Profile = SingletonSharedData.Instance.Locked_Get(SDString.Profile),
                AppVersion = app_version_,
                OSVersion = os_version_,
                Platform = platform_,
                Lat = dLat,
                Lon = dLon,
                GPSUTCTimeStamp = lTimeStamp_GPS
            });

            // The JSON string built above is queued under the caller's message type.
            DAL.AddToQueue(msgtype_, json_data, "");
        }
        
        /// <summary>
        /// Every key is suffixed with sIDs, so only that ID set's break state is reset: both
        /// acknowledgement flags go back to false and the three break time variables go back to
        /// empty.
        /// </summary>
        public static void ClearBreakInfo(string sIDs)
        {
            //Delete any usual alert stuff due to aware, due to something like forced clocking actions
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKACKNOWLEDGED_{sIDs}", TCoreRoutines.AsString(false), false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKVIOLATIONACKNOWLEDGED_{sIDs}", TCoreRoutines.AsString(false), false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKWARNINGTIME_UTC_{sIDs}", "", false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKVIOLATIONTIME_UTC_{sIDs}", "", false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKCOMPLETIONBEFORETIME_UTC_{sIDs}", "", false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKVIOLATIONACKNOWLEDGED_{sIDs}", "false", false);
            SingletonSharedData.Instance.Locked_SetPersistedVariable($"BREAKACKNOWLEDGED_{sIDs}", "false", false);
            // Both alert IDs are deleted when either one is present, so neither a warning nor a
            // violation survives this reset.
            if (SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakRequiredAlertID) || SingletonSharedData.Instance.Locked_HasAlert(Constants.BreakViolationAlertID))
            {
                SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakRequiredAlertID);
                SingletonSharedData.Instance.Locked_DeleteAlert(Constants.BreakViolationAlertID);
            }         
        }

        public static int GetBreakMinimumMinutesBeforeUnlock(string sIDs)
        {
            // A missing or empty value means no minimum and returns 0. Any other text goes through
            // Convert.ToInt32, which throws on non-numeric text or values outside the int range.
            string sv = SingletonSharedData.Instance.Locked_GetPersistedVariable($"BREAKMINIMUMMINUTES_{sIDs}");
            if (string.IsNullOrEmpty(sv))
            {
                return 0;
            }
            return Convert.ToInt32(sv);
        }
    }
}
