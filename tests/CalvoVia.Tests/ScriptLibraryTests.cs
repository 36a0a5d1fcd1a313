/*
 * Exercises the script interpreter and its JSON path helpers against a small job with two stops.
 * Each test builds a fresh entity from Job(), a separate local JObject and a string-valued
 * variable dictionary, and passes all three by ref to RunScript, which changes them in place. The
 * tests then assert on the changed JSON and variables. The scripts use * to read the entity, ~ to
 * write the local object, % for variables and # for an instance number, with array indices counted
 * from one. The last two tests call the path helpers directly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SYREVIA.ScriptLibrary;
using Xunit;

namespace CalvoVia.Tests
{
    public class ScriptLibraryTests
    {
        /// <summary>
        /// Returns a new token on every call, so changes made by one test cannot reach another.
        /// Stop 1 is NEW at Kew and stop 2 is DONE at Ryde; the IF and compare cases depend on
        /// these values.
        /// </summary>
        private static JToken Job()
        {
            return JToken.Parse(@"{ ""job"": { ""ref"": ""J1"" },
                ""stops"": [ { ""status"": ""NEW"", ""suburb"": ""Kew"" }, { ""status"": ""DONE"", ""suburb"": ""Ryde"" } ] }");
        }

        [Fact]
        public void Script_sets_fields_under_IF_runs_GOSUB_RETURN_and_LOG_reaches_the_subscriber()
        {
            JToken entity = Job();
            // The single empty stop gives ~stops[1]:note an existing node to write into.
            JObject local = JObject.Parse(@"{ ""stops"": [ {} ] }");
            var variables = new Dictionary<string, string>();
            var script = new List<string>
            {
                "SET %VISITS = 0",
                "IF(*stops[1].status = \"NEW\") SET *stops[1]:status = \"ARRIVED\"",
                "IF(*stops[2].status = \"NEW\") SET *stops[2]:status = \"ARRIVED\"",
                "GOSUB :COUNTVISIT",
                "GOSUB :COUNTVISIT",
                "SET ~stops[1]:note = \"Arrived at \" & *stops[1].suburb",
                "EXIT",
                ":COUNTVISIT",
                "SET %VISITS = %VISITS + 1",
                "RETURN",
            };

            // Trace: only stop 1 passes its IF, so stop 2 stays DONE. The two GOSUBs take VISITS
            // from 0 to 1 to 2. EXIT then stops the run before it falls into :COUNTVISIT a third
            // time.
            JMEntityScripter.RunScript(script, ref variables, ref entity, ref local);

            Assert.Equal("ARRIVED", (string)entity["stops"][0]["status"]);
            Assert.Equal("DONE", (string)entity["stops"][1]["status"]);
            Assert.Equal("2", variables["VISITS"]);
            Assert.Equal("Arrived at Kew", (string)local["stops"][0]["note"]);

            var logged = new List<string>();
            // Built after the run over the same entity, so LOG reads the ARRIVED status. The last
            // delegate receives each logged text.
            var scripter = new JMEntityScripter(ref entity, ref local, ref variables, null, (sender, e) => logged.Add(e.text));
            // ParseScriptLine reports labels, control flow and errors through these ref outputs,
            // so each one must be initialised first.
            string label = "", gotoLabel = "", gosubLabel = "", endTryLabel = "", errorHandlerLabel = "", errorMessage = "";
            bool isReturn = false, isExit = false;
            bool ok = scripter.ParseScriptLine("LOG(\"Stop 1 is \" & *stops[1].status)", ref label, ref gotoLabel, ref gosubLabel,
                ref endTryLabel, ref errorHandlerLabel, ref isReturn, ref isExit, ref errorMessage);

            // If parsing fails, errorMessage becomes the failure text.
            Assert.True(ok, errorMessage);
            Assert.Equal(new[] { "Stop 1 is ARRIVED" }, logged);
        }

        [Fact]
        public void Error_command_stops_the_script_with_its_message_or_goes_to_the_TRY_handler()
        {
            JToken entity = Job();
            JObject local = new JObject();
            var variables = new Dictionary<string, string>();

            // With no TRY, ERROR throws with its own text as the message. RESULT records the
            // one-based line number and the text, and the line after ERROR never runs.
            var stopped = Assert.ThrowsAny<Exception>(() => JMEntityScripter.RunScript(
                new List<string> { "SET %A = 1", "ERROR(\"Weight missing\")", "SET %B = 1" }, ref variables, ref entity, ref local));
            Assert.Equal("Weight missing", stopped.Message);
            Assert.Equal("Script error on line 2; Weight missing", variables["RESULT"]);
            Assert.False(variables.ContainsKey("B"));

            variables = new Dictionary<string, string>();
            // TRY names an end label and a handler. On ERROR, control jumps to :HANDLER with
            // %ERRORMESSAGE set. RETURN then resumes at :ENDTRY, which skips the rest of the TRY
            // block.
            JMEntityScripter.RunScript(new List<string>
            {
                "TRY :ENDTRY :HANDLER",
                "ERROR(\"Weight missing\")",
                "SET %SKIPPED = \"no\"",
                ":ENDTRY",
                "SET %AFTER = \"yes\"",
                "EXIT",
                ":HANDLER",
                "SET %HANDLED = %ERRORMESSAGE",
                "RETURN",
            }, ref variables, ref entity, ref local);

            Assert.Equal("Weight missing", variables["HANDLED"]);
            Assert.Equal("yes", variables["AFTER"]);
            Assert.False(variables.ContainsKey("SKIPPED"));
        }

        [Fact]
        public void EXIT_ends_the_script_from_inside_a_GOSUB_or_the_TRY_handler()
        {
            JToken entity = Job();
            JObject local = new JObject();
            var variables = new Dictionary<string, string>();
            // EXIT inside a subroutine ends the whole script, so the line after the GOSUB never
            // runs.
            JMEntityScripter.RunScript(new List<string> { "GOSUB :CHECK", "SET %AFTER = \"yes\"", ":CHECK", "SET %CHECKED = \"yes\"", "EXIT" },
                ref variables, ref entity, ref local);
            Assert.Equal("yes", variables["CHECKED"]);
            Assert.False(variables.ContainsKey("AFTER"));

            // The variables left by the previous run are kept. EXIT in the handler ends the script
            // without returning to :ENDTRY.
            JMEntityScripter.RunScript(new List<string> { "TRY :ENDTRY :HANDLER", "ERROR(\"Weight missing\")", ":ENDTRY", "EXIT", ":HANDLER", "SET %HANDLED = %ERRORMESSAGE", "EXIT" },
                ref variables, ref entity, ref local);
            Assert.Equal("Weight missing", variables["HANDLED"]);
        }

        [Fact]
        public void Text_compares_ignore_case_both_ways_an_instance_path_gives_its_number_and_HASTHING_tells_the_job_is_there()
        {
            JToken entity = Job();
            JObject local = new JObject();
            var variables = new Dictionary<string, string>();
            // "Kew" matches "KEW" under both = and <>. #stops[2] gives the index 2, and booleans
            // come back as lowercase text.
            JMEntityScripter.RunScript(new List<string>
            {
                "SET %SAME = *stops[1].suburb = \"KEW\"",
                "SET %DIFFERENT = *stops[1].suburb <> \"KEW\"",
                "SET %STOP = #stops[2]",
                "SET %HAS = %HASTHING",
            }, ref variables, ref entity, ref local);

            Assert.Equal(new[] { "true", "false", "2", "true" }, new[] { variables["SAME"], variables["DIFFERENT"], variables["STOP"], variables["HAS"] });
        }

        [Fact]
        public void Item_results_as_XML_escape_the_item_name_and_barcode()
        {
            JToken entity = JToken.Parse(@"{ ""stops"": [ { ""items"": [ { ""typeid"": 1, ""name"": ""Fish & \""Chips\"""", ""barcode"": ""<A1>"",
                ""actual"": { ""qty"": 2, ""weight"": 0 }, ""expected"": { ""qty"": 2, ""weight"": 0 } } ] } ] }");
            JObject local = new JObject();
            var variables = new Dictionary<string, string>();
            // The C# escape yields \stops[1].items, a path anchored at the root.
            JMEntityScripter.RunScript(new List<string> { "SET %XML = BL_ITEMRESULTS(\"XMLA\", \"no\", \"\\stops[1].items\")" },
                ref variables, ref entity, ref local);

            // XElement.Parse would throw on a bare & or <. The attribute values read back
            // unescaped.
            var item = System.Xml.Linq.XElement.Parse(variables["XML"]).Element("b");
            Assert.Equal(("Fish & \"Chips\"", "<A1>"), ((string)item.Attribute("name"), (string)item.Attribute("barcode")));
        }

        [Fact]
        public void Field_paths_find_nested_and_array_nodes_counted_from_one_and_tell_a_missing_node()
        {
            JToken job = Job();
            JToken stop2 = job.FindNode("stops[2]");

            // Paths are dotted, with one-based indices.
            Assert.Equal("Ryde", (string)job.FindNode("stops[2].suburb"));
            // A leading backslash resolves from the root, whatever token the search starts from.
            Assert.Equal("J1", (string)stop2.FindNode(@"\job.ref"));
            // A leading ..\ also reaches the job from a stop, and name matching ignores case.
            Assert.Equal("J1", (string)stop2.FindNode(@"..\JOB.Ref"));
            Assert.Same(job, job.FindNode(""));
            // A missing property or parent gives null. An index past the end throws instead.
            Assert.Null(job.FindNode("stops[1].weight"));
            Assert.Null(job.FindNode("depot.name"));
            Assert.Null(TCoreRoutines.FindNode(null, "stops"));
            Assert.Contains("was out of range", Assert.Throws<ArgumentOutOfRangeException>(() => job.FindNode("stops[3].suburb")).Message);

            // Count gives the array length, or -1 when the path is missing.
            Assert.Equal(2, TCoreRoutines.Count(job, "stops"));
            Assert.Equal(-1, TCoreRoutines.Count(job, "depot.stops"));
            // GetStringValueOrDefault returns the default even where FindNode would throw for an
            // out-of-range index.
            Assert.Equal("", TCoreRoutines.GetStringValueOrDefault(job, "stops[3].suburb", ""));
            Assert.Equal("none", TCoreRoutines.GetStringValueOrDefault(job, "stops[1].weight", "none"));
        }

        [Fact]
        public void Relative_paths_combine_with_a_base_path_and_split_off_the_property_to_set()
        {
            // Each ..\ drops one trailing segment: suburb, then stops[2]. That leaves \job, and
            // stops[1].suburb is appended to it.
            Assert.Equal(@"\job.stops[1].suburb", TCoreRoutines.AbsolutePathFrom(@"\job.stops[2].suburb", @"..\..\stops[1].suburb"));
            // A plain relative path is joined with a dot. An absolute path replaces the base, and
            // an empty one keeps it.
            Assert.Equal("stops[2].details", TCoreRoutines.AbsolutePathFrom("stops[2]", "details"));
            Assert.Equal(@"\job", TCoreRoutines.AbsolutePathFrom("stops[2]", @"\job"));
            Assert.Equal("stops[2]", TCoreRoutines.AbsolutePathFrom("stops[2]", ""));

            JToken job = Job();
            string path = "", propertyName = "";
            // Splits the combined path into the node path and the final property. One ..\ from
            // stops[2] leaves job, without a leading backslash.
            TCoreRoutines.PathAndPropertyFromPaths("stops[2]", @"..\job.ref", ref path, ref propertyName);
            Assert.Equal(("job", "ref"), (path, propertyName));
            TCoreRoutines.SetStringProperty(job, path, propertyName, "J2");
            TCoreRoutines.PathAndPropertyFromPaths("stops[2]", "status", ref path, ref propertyName);
            TCoreRoutines.SetStringProperty(job, path, propertyName, "ARRIVED");

            Assert.Equal("J2", (string)job["job"]["ref"]);
            Assert.Equal("ARRIVED", (string)job["stops"][1]["status"]);
            // Setting a property under a node that does not exist throws a plain Exception.
            Assert.Throws<Exception>(() => TCoreRoutines.SetStringProperty(job, "depot", "name", "x"));
        }
    }
}
