using System;

namespace CalvoVia.Shared
{
    // where DAL's logging goes: the upload queue (to the server), the local debug log, or both
    public enum LogTo
    {
        Queue = 1,
        Debug = 2,
        Both = 3,
        Server = Queue,
        Normal = Queue,
        Local = Debug,
        Everywhere = Both
    }

    // the page or step that a JM5 form belongs to (JM5FormStartArgs.ThisProcess, JM5FormResultEventArgs.FromProcess)
    public enum JMProcess
    {
        None = 0,
        Login,
        Menu,
        List,
        Details,
        Dynamic,
        HCListScreen,
        Break,
        Notes,
        Photomaybe,
        Configure,
        JustFlowType
    }

    // keys of SingletonSharedData.Locked_Get / Locked_Set
    public enum SDString
    {
        ID1,
        ID2,
        ID3,
        IDs,
        Profile,
        APIBaseUri,
        AuthEndpoint,
        LoginName,
        CompanyName,
        CompanyLogo1,
        CompanyLogo2,
        VersionHash,
        LastAlertIDShown,
        BarcodeScanOKAlert,
        CustomerCode
    }

    public enum SDBool
    {
        LoggedIn,
        HasHardwareScanner,
        UseGps,
        UpgradeCheckEnabled
    }

    public enum SDIntQ
    {
        TenantID,
        SiteID,
        MinimumDownloadTimeMillis,
        MaximumUploadsPerLoop,
        MaximumMessageSize,
        ExpireUploadAfterErrorCount,
        ExpireUploadAfterMinutes,
        PhotoWidth,
        PhotoHeight,
        PhotoQuality,
        AlertSnoozeSeconds
    }

    public enum SDLongQ
    {
        TotalMillisecondsTmrForBackground
    }

    public enum SDDateTimeQ
    {
        LastAlertDateTimeShown
    }
}
