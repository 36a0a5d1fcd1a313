// Stands in for Android.Content.PM (Mono.Android): permission results, the [Activity] enums, the ApplicationInfo, and the PackageManager, which knows the app's package and the activities installed for an action.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MatchDefaultOnly = 0x10000
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        FontScale = 0x40000000,
        Orientation = 0x80,
        ScreenSize = 0x400,
        UiMode = 0x200
    }

    // The manifest's application entry; its icon is drawn by the system, so its resource id stays 0 here.
    public sealed class ApplicationInfo : Java.Lang.Object
    {
        internal static readonly ApplicationInfo Device = new ApplicationInfo();

        public int Icon { get; }
    }

    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Device = new PackageManager();

        private PackageManager()
        {
        }

        // Only the app's own package is installed here.
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // An unknown package throws ArgumentException here, where Android throws
            // PackageManager.NameNotFoundException.
            if (packageName != HostBridge.PackageName)
            {
                throw new ArgumentException("Package not found: " + packageName);
            }
            return new PackageInfo(HostBridge.VersionName, HostBridge.VersionCode);
        }

        // The apps the host has installed for the intent's action (HostBridge.InstalledActivities).
        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            // The flags are ignored here, so MatchDefaultOnly narrows nothing.
            return HostBridge.InstalledActivitiesFor(intent.Action).Select(app => new ResolveInfo(app)).ToList();
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string versionName, int versionCode)
        {
            VersionName = versionName;
            VersionCode = versionCode;
        }

        public string VersionName { get; }

        public int VersionCode { get; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        private readonly string app;

        internal ResolveInfo(string app)
        {
            this.app = app;
        }

        public override string ToString() => "ResolveInfo{" + app + "}";
    }
}
