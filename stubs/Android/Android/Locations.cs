// Stands in for Android.Locations (Mono.Android): LocationManager, Location and ILocationListener. The device's position is what the host gives (HostBridge.GiveLocation); a listener hears a fix of its provider as Android's rules allow (the minimum time and distance since the last fix it heard).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Android.Locations
{
    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
    }

    public class Location : Java.Lang.Object
    {
        internal Location(string provider)
        {
            Provider = provider;
        }

        internal string Provider { get; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public float Accuracy { get; set; }

        // Milliseconds since 1970-01-01 UTC.
        public long Time { get; set; }

        // The distance in metres to another fix, on a sphere of the earth's mean radius.
        internal float DistanceTo(Location dest)
        {
            const double EarthRadius = 6371009;
            var lat1 = Latitude * Math.PI / 180;
            var lat2 = dest.Latitude * Math.PI / 180;
            var dLat = lat2 - lat1;
            var dLon = (dest.Longitude - Longitude) * Math.PI / 180;
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return (float)(EarthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
        }
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        private sealed class Request
        {
            public string Provider;
            public long MinTime;
            public float MinDistance;
            public ILocationListener Listener;
            public Location LastHeard;
        }

        private readonly object sync = new object();
        private readonly List<Request> requests = new List<Request>();

        // Both providers are on while the host has location on (HostBridge.LocationEnabled).
        public bool IsProviderEnabled(string provider)
        {
            return HostBridge.LocationEnabled && (provider == GpsProvider || provider == NetworkProvider);
        }

        // A listener has one request per provider: asking again replaces it.
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            lock (sync)
            {
                requests.RemoveAll(r => r.Listener == listener && r.Provider == provider);
                requests.Add(new Request { Provider = provider, MinTime = minTime, MinDistance = minDistance, Listener = listener });
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (sync)
            {
                requests.RemoveAll(r => r.Listener == listener);
            }
        }

        // A fix of the provider: the listeners whose minimum time and distance it passes hear it. The number that heard it.
        internal int Deliver(Location location)
        {
            List<Request> hearing;
            lock (sync)
            {
                if (!HostBridge.LocationEnabled)
                {
                    return 0;
                }
                hearing = requests.Where(r => r.Provider == location.Provider && (r.LastHeard == null
                    || (location.Time - r.LastHeard.Time >= r.MinTime && location.DistanceTo(r.LastHeard) >= r.MinDistance))).ToList();
                foreach (var request in hearing)
                {
                    request.LastHeard = location;
                }
            }
            foreach (var request in hearing)
            {
                AndroidEnvironment.CallIntoApp(() => request.Listener.OnLocationChanged(location));
            }
            return hearing.Count;
        }
    }
}
