/*
 * Declares control of background work for the platform to implement: starting and stopping
 * services, location tracking and settings, upload, download and version-check requests, push
 * registration, COMMS reset and app shutdown.
 */
using System;

namespace CalvoVia
{
    // the platform's background services (the COMMS/location service), as the pages get them from DependencyService
    public interface IDS_ServicesControl
    {
        bool LocationServiceIsBound();
        void TrackingAuthed(bool authed_);
        void StartServices();
        void StopServices();
        void ShowLocationSettings();
        void ConfigChanged(bool value);
        void DownloadNowRequested();
        void UploadNowRequested();
        /// <summary>
        /// force defaults to false, so a plain call passes false.
        /// </summary>
        void VersionsCheckRequired(bool force = false);
        string VersionsString();
        void RegistrationService();
        bool CheckPlayServicesAvailable();
        void StartLocationService();
        void StopLocationService();
        /// <summary>
        /// Results come back through the ref arguments, so callers must initialise all three
        /// variables before the call.
        /// </summary>
        void GetLastLocation(ref double latitude_, ref double longitude_, ref DateTime utc_);
        /// <summary>
        /// The nullable bool lets the implementation return null in place of true or false.
        /// </summary>
        bool? IsGPSEnabled();
        void ResetCOMMS();
        void Shutdown();
    }
}
