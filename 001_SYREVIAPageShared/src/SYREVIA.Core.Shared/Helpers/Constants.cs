/*
 * Holds shared constant values for the shared core: base response codes, query names, comms
 * backlog prefixes, push notification titles and texts, device action names, alert IDs, token
 * defaults, sound names, comms state codes and device fact keys. The fields are public static and
 * not readonly, so each field holds one value for the whole process.
 */
using System;

namespace SYREVIA.Core.Shared
{
    public static class Constants
    {
        // CONSTANTS
        public static int BaseResponse_OK = 1;
        public static int BaseResponse_Failed = 2;
        // BaseQuery
        public static string BaseQuery_ValidateVehicle = "ValidateVehicle";
        public static string BaseQuery_ValidateOfdVehicle = "ValidateOfdVehicle";
        // Comms backlog
        public static string BLSpecificCommsTypePrefix = "BL:";
        /// <summary>
        /// BLDespatchMasterCommsTypePrefix begins with BLSpecificCommsTypePrefix, so a comms type
        /// starting "BL:DM:" also starts "BL:". To tell the two apart by prefix, the longer one has
        /// to be tested first.
        /// </summary>
        public static string BLDespatchMasterCommsTypePrefix = "BL:DM:";
        // PUSH
        // PUSH - Version change check
        public static string PUSHTitle_VersionsCheck = "Versions updated";
        public static string PUSHAlert_VersionsCheck = "PelriNo configuration and settings have been updated";
        /// <summary>
        /// This is the trailing part of PUSHAlert_VersionsCheck, so the text of that alert contains
        /// it.
        /// </summary>
        public static string PUSHAlertSubstring_VersionsCheck = "settings have been updated";
        // PUSH - Break reminders
        public static string PUSHAlert_BreakReminder = "SYREVIA:BREAK:REMINDER";
        public static string PUSHAlert_BreakViolation = "SYREVIA:BREAK:VIOLATION";
        public static string PUSHAlert_BreakEnded = "SYREVIA:BREAK:ENDED";
        /// <summary>
        /// The replacement titles pair one to one with the three break alert strings above:
        /// reminder, violation and ended.
        /// </summary>
        public static string PUSHReplacementTitle_BreakReminder = "Break Due";
        public static string PUSHReplacementTitle_BreakViolation = "Break Violation";
        public static string PUSHReplacementTitle_BreakEnded = "Break over";
        public static string PUSHText_BreakOver = "Your breaktime is over";
        // ---CONSTANTS - End
        // Common deviceside strings
        public static string CAMERASCANNERACTION_NAME = "SYREVIA:SCANBUTTON";                // From Camera/Scanner
        /// <summary>
        /// Each action pairs an internal NAME, prefixed SYREVIA:, with a shorter DISPLAYNAME.
        /// </summary>
        public static string CAMERASCANNERACTION_DISPLAYNAME = "Scan";
        public static string ADDITEMACTION_NAME = "SYREVIA:ADDITEMBUTTON";
        public static string ADDITEMACTION_DISPLAYNAME = "Add";
        public static string LOGOUTQUESTIONNAIREACTION_NAME = "SYREVIA:LOGOUTQUESTIONNAIRE";   // From Logout (Questionnaire)
        // "-DEFINED" alert values, accessed by the Alert ID
        // GPS REQUIRED
        public static string GPSRequiredAlertID = "JM5PROFILEGPSREQUIRED";
        public static string BreakRequiredAlertID = "JM5PROFILEBREAKREQUIRED";
        public static string BreakViolationAlertID = "JM5PROFILEBREAKVIOLATION";
        public static string JM5ALERTACTION_NAME = "SYREVIA:ALERTACTION";                    // From plugin button
        // END OF "-DEFINED"
        // Deviceside strings on both sides (multiple usages)
        public static string ANDROID_NOTIFICATION_CHANNEL_ID = "com.pelvitia.nz.transport.calvovia";
        // END
        // Final strings
        public static string User_Agent = "PelvitiaPelriNo/5";
        // Defaults
        public static string DEFTOKENKEY = "<DEFAULT_TOKEN_KEY>";
        public static string DEFTOKENENTITY = "DEFAULTAPILEVEL";
        public static string DEFTOKENENTITYTYPE = "PROTO";
        public static string DEFTOKENUSERKEY = "<DEFAULT_TOKEN_USER_KEY>";
        public static string DEFTOKENP = "<DEFAULT_TOKEN_PASSWORD>";
        // Sounds as per Android
        public static string BreakViolationAlertSoundName = "alert2";
        public static string BreakWarningAlertSoundName = "alert3";
        public static string BreakEndAlertSoundName = "alert4";

        // Comms state
        public static int CommsState_InitialOffline = -2;
        public static int CommsState_Offline = -1;
        public static int CommsState_Online = 1;
        public static int CommsState_InitialOnline = 2;
        // Facts
        public static string Fact_Platform                    = "PLATFORM";
        public static string Fact_OS_Version                  = "OS_VERSION";
        public static string Fact_SYREVIA_Version                 = "SYREVIA_VERSION";
        public static string Fact_AndroidBoard                = "ANDROID_BOARD";
        public static string Fact_AndroidBrand                = "ANDROID_BRAND";
        public static string Fact_AndroidModel                = "ANDROID_MODEL";
        public static string Fact_AndroidManufacturer         = "ANDROID_MANUFACTURER";
        public static string Fact_iOSModel                    = "IOS_MODEL";
        public static string Fact_LocationSetting              = "LOCATION_SETTING";
        public static string Fact_LocationAccuracy              = "LOCATION_ACCURACY";
        public static string Fact_TrackingPermission          = "TRACKING_PERMISSION";
        public static string Fact_IgnoreBatteryOptimization   = "IGNORE_BATTERY_OPTIMIZATION";
    }
}
