namespace SYREVIA.ScriptLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Routines shared by the scripters and the screens: true/false text, the script date format, XML text,
    /// and the field paths over a thing's JSON.
    /// 
    /// Field paths: segments separated by '.', e.g. "stops[2].pickup.items"
    ///   - a leading '\' starts at the root of the document: "\job.stops[1]"
    ///   - each leading "..\" steps up one segment: "..\..\stops[1].suburb"
    ///   - [n] is the n-th item of an array, counting from 1: "codes[1]" is the first code
    ///   - property names match regardless of case
    ///   - a property to set follows ':' (or the old '|'): "stops[2]:status"
    /// </summary>
    public static class TCoreRoutines
    {
        private const string ScriptDateTimeFormat = "dd-MMM-yyyy HH:mm:ss.fff";

        private static readonly string[] BoolWords = { "TRUE", "FALSE", "YES", "NO", "Y", "N", "T", "F", "1", "0" };

        /// <summary>
        /// true if the text starts with Y, T or 1 (any case), otherwise false
        /// </summary>
        public static bool AsBool(string value_)
        {
            if (string.IsNullOrEmpty(value_))
            {
                return false;
            }
            string s = value_.Trim();
            if (s.Length == 0)
            {
                return false;
            }
            char c = char.ToUpperInvariant(s[0]);
            // Only the first character counts, so "Tomorrow" and "10" are true, and "no" and ""
            // are false. IsBool checks the whole word instead.
            return c == 'Y' || c == 'T' || c == '1';
        }

        /// <summary>
        /// true if the text is a whole true/false word: true, false, yes, no, y, n, t, f, 1 or 0 (any case)
        /// </summary>
        public static bool IsBool(string value_)
        {
            if (value_ == null)
            {
                return false;
            }
            // BoolWords are upper case because the trimmed text is compared after
            // ToUpperInvariant, so " yes " matches and "yeah" does not.
            return Array.IndexOf(BoolWords, value_.Trim().ToUpperInvariant()) >= 0;
        }

        public static string AsString(this bool value_)
        {
            return value_ ? "true" : "false";
        }

        /// <summary>
        /// Reads a date in the scripts' format "dd-MMM-yyyy HH:mm:ss.fff"; DateTime.MinValue when blank or unreadable
        /// </summary>
        public static DateTime DateTimeFromScriptFormat(string value_)
        {
            DateTime result;
            // The month must be the invariant English abbreviation, hours run 0-23, and seconds
            // need exactly three digits after the point. The result has an unspecified Kind.
            if (!string.IsNullOrEmpty(value_) && DateTime.TryParseExact(value_.Trim(), ScriptDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Escapes text for XML: &amp; &lt; &gt; and &quot; always; in an attribute also the apostrophe and line breaks and tabs
        /// </summary>
        public static string AsXMLText(this string text_, bool isAttribute_)
        {
            if (string.IsNullOrEmpty(text_))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(text_.Length);
            foreach (char c in text_)
            {
                if (c == '&')
                {
                    sb.Append("&amp;");
                }
                else if (c == '<')
                {
                    sb.Append("&lt;");
                }
                else if (c == '>')
                {
                    sb.Append("&gt;");
                }
                else if (c == '"')
                {
                    sb.Append("&quot;");
                }
                else if (isAttribute_ && c == '\'')
                {
                    sb.Append("&apos;");
                }
                else if (isAttribute_ && c == '\r')
                {
                    // An XML parser normalises literal line breaks and tabs in an attribute value
                    // to spaces, so they are written as character references.
                    sb.Append("&#13;");
                }
                else if (isAttribute_ && c == '\n')
                {
                    sb.Append("&#10;");
                }
                else if (isAttribute_ && c == '\t')
                {
                    sb.Append("&#9;");
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Combines a base path with a path relative to it: "..\" steps up one segment of the base, a path starting with '\' stands alone.
        /// e.g. ("\job.stops[2].suburb", "..\..\stops[1].suburb") gives "\job.stops[1].suburb"
        /// </summary>
        public static string AbsolutePathFrom(string basePath_, string relativePath_)
        {
            if (string.IsNullOrEmpty(relativePath_) || relativePath_.Trim().Length == 0)
            {
                // An empty relative path returns the base as given, not normalised.
                return basePath_ ?? "";
            }
            bool relativeFromRoot;
            int relativeLevelsUp;
            List<string> relativeSegments;
            SplitPath(relativePath_, out relativeFromRoot, out relativeLevelsUp, out relativeSegments);
            if (relativeFromRoot)
            {
                // A rooted relative path ignores the base, and any "..\" after its '\' is dropped,
                // so "\..\a" gives "\a".
                return JoinPath(true, 0, relativeSegments);
            }

            bool baseFromRoot;
            int baseLevelsUp;
            List<string> baseSegments;
            SplitPath(basePath_, out baseFromRoot, out baseLevelsUp, out baseSegments);
            // Base "\job.stops[2].suburb" with "..\..\stops[1].suburb" goes up two levels and
            // keeps 1 of 3 base segments ("job"), and then "stops[1]" and "suburb" follow.
            int keep = Math.Max(0, baseSegments.Count - relativeLevelsUp);
            if (!baseFromRoot)
            {
                // Steps up beyond the base segments carry over only on a relative base. "a.b" with
                // "..\..\..\c" gives "..\c", while "\a" with "..\..\c" gives "\c", since the root
                // stays the root.
                baseLevelsUp += Math.Max(0, relativeLevelsUp - baseSegments.Count);
            }
            List<string> segments = baseSegments.GetRange(0, keep);
            segments.AddRange(relativeSegments);
            return JoinPath(baseFromRoot, baseLevelsUp, segments);
        }

        /// <summary>
        /// Splits "path.to.property" (or "path.to:property") into the path of the owning node and the property name
        /// </summary>
        public static void PathAndPropertyFromPath(string fullPath_, ref string path_, ref string propertyName_)
        {
            string s = (fullPath_ ?? "").Trim();
            // The last ':' wins, and '|' is looked for only when there is no ':'. The text on
            // either side is taken as it stands, unsplit and untrimmed.
            int n = s.LastIndexOf(':');
            if (n == -1)
            {
                n = s.LastIndexOf('|');
            }
            if (n >= 0)
            {
                path_ = s.Substring(0, n);
                propertyName_ = s.Remove(0, n + 1);
                return;
            }
            bool fromRoot;
            int levelsUp;
            List<string> segments;
            SplitPath(s, out fromRoot, out levelsUp, out segments);
            propertyName_ = "";
            // Without a separator the last segment is the property, so "\job.stops[2].status"
            // gives "\job.stops[2]" and "status". The path "stops[2]" gives the property
            // "stops[2]" and an empty path.
            if (segments.Count > 0)
            {
                propertyName_ = segments[segments.Count - 1];
                segments.RemoveAt(segments.Count - 1);
            }
            path_ = JoinPath(fromRoot, levelsUp, segments);
        }

        /// <summary>
        /// As PathAndPropertyFromPath, with the path made absolute from basePath_ (see AbsolutePathFrom)
        /// </summary>
        public static void PathAndPropertyFromPaths(string basePath_, string relativeFullPath_, ref string path_, ref string propertyName_)
        {
            string relativePath = "";
            PathAndPropertyFromPath(relativeFullPath_, ref relativePath, ref propertyName_);
            // E.g. base "\job.stops[2]" with "..\stops[1]:status" gives the path "\job.stops[1]"
            // and the property "status".
            path_ = AbsolutePathFrom(basePath_, relativePath);
        }

        /// <summary>
        /// The node at the path, or null when a property on the way is missing (or token_ is null).
        /// An array index beyond the array throws an ArgumentOutOfRangeException ("... was out of range").
        /// </summary>
        public static JToken FindNode(this JToken token_, string path_)
        {
            if (token_ == null)
            {
                return null;
            }
            bool fromRoot;
            int levelsUp;
            List<string> segments;
            SplitPath(path_, out fromRoot, out levelsUp, out segments);

            JToken current = fromRoot ? token_.Root : token_;
            // Steps up are taken before any named segment, and only from the start of the path.
            for (int i = 0; i < levelsUp; i++)
            {
                current = LevelUp(current);
            }
            foreach (string segment in segments)
            {
                current = Step(current, segment);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        /// <summary>
        /// The text of the value at the path; default_ when it is missing, null, not a single value, or beyond an array
        /// </summary>
        public static string GetStringValueOrDefault(this JToken token_, string path_, string default_ = "")
        {
            JToken node;
            try
            {
                node = FindNode(token_, path_);
            }
            catch (ArgumentOutOfRangeException)
            {
                return default_;
            }
            JValue value = node as JValue;
            if (value == null || value.Type == JTokenType.Null)
            {
                return default_;
            }
            // Numbers and booleans come back as text, and a present empty string is returned as
            // "", not as default_.
            return (string)value;
        }

        /// <summary>
        /// Number of items of the array at the path; -1 when there is no array there
        /// </summary>
        public static int Count(this JToken token_, string path_)
        {
            JArray array = FindNode(token_, path_) as JArray;
            if (array == null)
            {
                // -1 tells a missing array apart from an empty one (0). An index beyond an array
                // still throws here.
                return -1;
            }
            return array.Count;
        }

        /// <summary>
        /// Sets (or adds) a string property on the object at the path; throws when there is no object there
        /// </summary>
        public static void SetStringProperty(this JToken token_, string path_, string propertyName_, string value_)
        {
            JObject target = FindNode(token_, path_) as JObject;
            if (target == null)
            {
                throw new Exception(string.Format("Can not set \"{0}\": no object found at path \"{1}\"", propertyName_, path_));
            }
            SetProperty(target, propertyName_, new JValue(value_));
        }

        /// <summary>
        /// Sets (or adds) a string property at the top of a JSON text and returns the new JSON text
        /// </summary>
        public static string SetOrCreateStringProperty(string json_, string propertyName_, string value_)
        {
            // Blank text starts a new object, so ("", "status", "done") gives {"status":"done"}.
            // JObject.Parse throws when the text is not a JSON object.
            JObject target = string.IsNullOrWhiteSpace(json_) ? new JObject() : JObject.Parse(json_);
            SetProperty(target, propertyName_, new JValue(value_));
            return target.ToString(Formatting.None);
        }

        /// <summary>
        /// Adds an empty array named arrayName_ to the object at the path. true if the array is there afterwards
        /// (an array already there is kept), false when there is no object at the path or the name holds something else
        /// </summary>
        public static bool CreateArray(this JToken token_, string path_, string arrayName_)
        {
            JObject target = FindNode(token_, path_) as JObject;
            if (target == null || string.IsNullOrEmpty(arrayName_))
            {
                return false;
            }
            // Looked up regardless of case, so "Items" is not added beside an existing "items".
            JProperty existing = target.Property(arrayName_, StringComparison.OrdinalIgnoreCase);
            if (existing != null)
            {
                return existing.Value is JArray;
            }
            target.Add(arrayName_, new JArray());
            return true;
        }

        /// <summary>
        /// Appends an empty object to the array at the path; returns its 0-based index, -1 when there is no array there
        /// </summary>
        public static int AddArrayItem(this JToken token_, string arrayPath_)
        {
            JArray array = FindNode(token_, arrayPath_) as JArray;
            if (array == null)
            {
                return -1;
            }
            array.Add(new JObject());
            // This index counts from 0, while path indexes count from 1, so the new item is
            // reached as "[" + (index + 1) + "]".
            return array.Count - 1;
        }

        /// <summary>
        /// Adds an empty object named name_ to the object at the path (an object already there is kept);
        /// returns the 0-based position of that property, -1 when there is no object at the path or the name holds something else
        /// </summary>
        public static int AddObject(this JToken token_, string path_, string name_)
        {
            JObject target = FindNode(token_, path_) as JObject;
            if (target == null || string.IsNullOrEmpty(name_))
            {
                return -1;
            }
            JProperty existing = target.Property(name_, StringComparison.OrdinalIgnoreCase);
            if (existing == null)
            {
                target.Add(name_, new JObject());
                existing = target.Property(name_);
            }
            else if (!(existing.Value is JObject))
            {
                return -1;
            }
            // The position among the object's properties, counted from 0; a newly added object
            // comes last.
            return target.Properties().ToList().IndexOf(existing);
        }

        /// <summary>
        /// Copies the children of source_ into the existing node at the path (properties into an object, items onto an array);
        /// returns how many were copied, -1 when the destination is missing or of another kind
        /// </summary>
        public static int Graft(this JToken token_, string destinationPath_, JToken source_)
        {
            JToken destination = FindNode(token_, destinationPath_);
            if (destination is JObject && source_ is JObject)
            {
                // Listed first so source_ may be the destination itself: an array then doubles,
                // and an object's properties are set to copies of themselves. Copies are deep, so
                // the source keeps its children.
                List<JProperty> properties = ((JObject)source_).Properties().ToList();
                foreach (JProperty property in properties)
                {
                    SetProperty((JObject)destination, property.Name, property.Value.DeepClone());
                }
                return properties.Count;
            }
            if (destination is JArray && source_ is JArray)
            {
                List<JToken> items = ((JArray)source_).ToList();
                foreach (JToken item in items)
                {
                    ((JArray)destination).Add(item.DeepClone());
                }
                return items.Count;
            }
            return -1;
        }

        private static void SetProperty(JObject target_, string propertyName_, JToken value_)
        {
            // The first property matching regardless of case keeps its own name spelling, and only
            // its value changes.
            JProperty existing = target_.Property(propertyName_, StringComparison.OrdinalIgnoreCase);
            if (existing != null)
            {
                existing.Value = value_;
            }
            else
            {
                target_.Add(propertyName_, value_);
            }
        }

        private static void SplitPath(string path_, out bool fromRoot_, out int levelsUp_, out List<string> segments_)
        {
            fromRoot_ = false;
            levelsUp_ = 0;
            segments_ = new List<string>();
            string s = (path_ ?? "").Trim();
            // '\' must come before any "..\" to count, and "..\" counts only at the start;
            // elsewhere it stays part of a segment.
            if (s.StartsWith("\\"))
            {
                fromRoot_ = true;
                s = s.Remove(0, 1);
            }
            while (s.StartsWith("..\\"))
            {
                levelsUp_++;
                s = s.Remove(0, 3);
            }
            // Blank segments are dropped, so "a..b" and "a.b." both give a and b. A property name
            // containing '.' cannot be addressed.
            foreach (string segment in s.Split('.'))
            {
                if (segment.Trim().Length > 0)
                {
                    segments_.Add(segment.Trim());
                }
            }
        }

        private static string JoinPath(bool fromRoot_, int levelsUp_, List<string> segments_)
        {
            StringBuilder sb = new StringBuilder();
            if (fromRoot_)
            {
                sb.Append('\\');
            }
            for (int i = 0; i < levelsUp_; i++)
            {
                sb.Append("..\\");
            }
            sb.Append(string.Join(".", segments_));
            return sb.ToString();
        }

        // one segment up: to the object that holds this node (through its property and any arrays); the root stays the root
        private static JToken LevelUp(JToken token_)
        {
            JToken parent = token_.Parent;
            // JProperty and JArray tokens lie between objects, so one step up undoes a whole
            // "name[n]" segment: from the item stops[2] it reaches the object holding "stops". A
            // token with no object above it goes to the root.
            while (parent != null && !(parent is JObject))
            {
                parent = parent.Parent;
            }
            return parent ?? token_.Root;
        }

        // one segment: "name", "name[2]", "name[2][1]" or "[2]"
        private static JToken Step(JToken current_, string segment_)
        {
            int bracket = segment_.IndexOf('[');
            // Without a bracket the name is already trimmed by SplitPath. An empty name, as in
            // "[2]", indexes the current token itself.
            string name = bracket >= 0 ? segment_.Substring(0, bracket).Trim() : segment_;
            JToken next = current_;
            if (name.Length > 0)
            {
                JObject owner = current_ as JObject;
                if (owner == null)
                {
                    return null;
                }
                next = owner.GetValue(name, StringComparison.OrdinalIgnoreCase);
                if (next == null)
                {
                    return null;
                }
            }
            while (bracket >= 0)
            {
                int close = segment_.IndexOf(']', bracket);
                if (close == -1)
                {
                    throw new Exception(string.Format("Path segment \"{0}\" lacks a closing ]", segment_));
                }
                string indexText = segment_.Substring(bracket + 1, close - bracket - 1).Trim();
                int index;
                if (!int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                {
                    throw new Exception(string.Format("Array index \"{0}\" in path segment \"{1}\" is not a number", indexText, segment_));
                }
                JArray array = next as JArray;
                if (array == null)
                {
                    // A non-array under an index counts as missing (null), whereas an index
                    // outside 1..Count throws, so "[0]" and "[-1]" throw.
                    return null;
                }
                if (index < 1 || index > array.Count)
                {
                    throw new ArgumentOutOfRangeException(segment_, string.Format("Index {0} of \"{1}\" was out of range (the array has {2} items, counted from 1)", index, segment_, array.Count));
                }
                next = array[index - 1];
                // Brackets chain, so "name[2][1]" takes the first item of the second item.
                bracket = segment_.IndexOf('[', close);
            }
            return next;
        }
    }

    /// <summary>
    /// AsBool as an extension method: "yes".AsBool(). It stands apart from TCoreRoutines because screens also call
    /// AsBool(...) by its bare name through "using static SYREVIA.ScriptLibrary.TCoreRoutines", and C# does not bring
    /// extension methods in by bare name.
    /// </summary>
    public static class TCoreRoutinesExtensions
    {
        public static bool AsBool(this string value_)
        {
            return TCoreRoutines.AsBool(value_);
        }
    }
}
