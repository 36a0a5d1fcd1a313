// Stand-in for Xamarin.Essentials (the members the app uses): SecureStorage kept in a file in the app's data
// folder; Launcher, PhoneDialer and Sms hand what would have been opened, dialled or sent to the host
// (Host.OutsideRequest).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException()
        {
        }

        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }

    public static class SecureStorage
    {
        static readonly object gate = new object();

        // beside the app's own files (the app's data folder is MyDocuments, the working folder where that is unset)
        static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "securestorage.json");

        public static Task<string> GetAsync(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
            lock (gate) return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));
            lock (gate)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            lock (gate)
            {
                var values = Read();
                bool removed = values.Remove(key);
                if (removed) Write(values);
                return removed;
            }
        }

        public static void RemoveAll()
        {
            lock (gate) Write(new Dictionary<string, string>());
        }

        /// <summary>
        /// Values are read and written as plain JSON text with no encryption, unlike
        /// Xamarin.Essentials, which protects them with the platform's keystore or keychain.
        /// </summary>
        static Dictionary<string, string> Read() =>
            File.Exists(StorePath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();

        static void Write(Dictionary<string, string> values)
        {
            File.WriteAllText(StorePath, JsonConvert.SerializeObject(values));
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            Host.RequestOutside("open " + uri.OriginalString);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(string uri) => OpenAsync(new Uri(uri));
    }

    public static class PhoneDialer
    {
        /// <summary>
        /// This stub always hands the number on and never throws FeatureNotSupportedException,
        /// which Xamarin.Essentials throws where the device cannot place calls.
        /// </summary>
        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number)) throw new ArgumentNullException(nameof(number));
            Host.RequestOutside("dial " + number);
        }
    }

    public class SmsMessage
    {
        public SmsMessage()
        {
        }

        public SmsMessage(string body, string recipient) : this(body, new[] { recipient })
        {
        }

        public SmsMessage(string body, IEnumerable<string> recipients)
        {
            Body = body;
            Recipients = recipients?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList() ?? new List<string>();
        }

        public string Body { get; set; }
        public List<string> Recipients { get; set; } = new List<string>();
    }

    public static class Sms
    {
        public static Task ComposeAsync() => ComposeAsync(null);

        /// <summary>
        /// This stub never throws FeatureNotSupportedException, unlike Xamarin.Essentials on a
        /// device that cannot send SMS.
        /// </summary>
        public static Task ComposeAsync(SmsMessage message)
        {
            Host.RequestOutside("sms " + string.Join(",", message?.Recipients ?? new List<string>()) + ": " + message?.Body);
            return Task.CompletedTask;
        }
    }
}
