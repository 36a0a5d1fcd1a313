// Stands in for Android.Content.Intent (Mono.Android): an action, data, categories, extras and, for an explicit intent, the component class.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private readonly HashSet<string> categories = new HashSet<string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// The packageContext argument is ignored; Android takes the component's package name from
        /// it.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; private set; }

        public Bundle Extras { get; internal set; }

        internal Android.Net.Uri Data { get; private set; }

        internal Type Component { get; }

        internal ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public bool HasCategory(string category) => categories.Contains(category);

        internal Intent AddCategory(string category)
        {
            categories.Add(category);
            return this;
        }

        /// <summary>
        /// Flags never appear in this text and cmp gives the full class name, while Android adds
        /// flg=0x… and writes cmp as package/class.
        /// </summary>
        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null)
            {
                parts.Add("act=" + Action);
            }
            if (categories.Count > 0)
            {
                parts.Add("cat=[" + string.Join(",", categories) + "]");
            }
            if (Data != null)
            {
                parts.Add("dat=" + Data);
            }
            if (Component != null)
            {
                parts.Add("cmp=" + Component.FullName);
            }
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }
}
