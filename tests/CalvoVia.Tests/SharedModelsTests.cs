/*
 * Loads two shared models from JSON and checks how they are looked up: barcode masks by type, and
 * the status stack by type, status and action.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYREVIA.Core.Shared.Models;
using SYREVIA.Core.Shared.Models.BarcodeMasks;
using Xunit;

namespace CalvoVia.Tests
{
    public class SharedModelsTests
    {
        [Fact]
        public void Barcode_masks_match_only_enabled_masks_of_the_asked_types_and_give_the_result_group()
        {
            // The disabled "old" mask never matches. The connote mask has groups on, so its result
            // group gives the value. The pallet mask has groups off and gives the whole barcode.
            var masks = JsonConvert.DeserializeObject<BarcodeMasks>(@"{ ""version"": ""3"", ""types"": [
                { ""name"": ""CONNOTE"", ""masks"": [
                    { ""name"": ""old"", ""enabled"": false, ""groups"": false, ""code"": ""^X"" },
                    { ""name"": ""connote"", ""enabled"": true, ""groups"": true, ""code"": ""^CN(?<result>\\d{6})$"" } ] },
                { ""name"": ""PALLET"", ""masks"": [ { ""name"": ""pallet"", ""enabled"": true, ""groups"": false, ""code"": ""^P\\d+$"" } ] } ] }");

            TBarcodeMatch match = masks.FindMatch(new[] { "CONNOTE" }, "CN123456");

            Assert.Equal("123456", match.Value);
            Assert.Equal("CONNOTE", match.Type);
            // A pallet barcode matches only when PALLET is among the asked types.
            Assert.Null(masks.FindMatch(new[] { "CONNOTE" }, "P55"));
            Assert.Null(masks.FindMatch(new[] { "CONNOTE" }, "X1"));
            Assert.Equal("P55", masks.FindMatch(new[] { "CONNOTE", "PALLET" }, "P55").Value);
        }

        [Fact]
        public void Status_stack_in_its_V0_form_loads_and_is_upgraded()
        {
            // The stack is in its V0 form. Load upgrades it to structure "2", keeps the version
            // "7" and maps each numeric ScreenSourceType to its enum value.
            TStatusStack stack = TStatusStack.Load(JToken.Parse(@"{ ""version"": ""7"", ""types"": [
                { ""name"": ""PUDEL"", ""DisplayName"": ""Pickup/Delivery"", ""statuses"": [
                    { ""name"": ""NEW"", ""DisplayName"": ""New"",
                      ""StandardActions"": [ { ""name"": ""ACCEPT"", ""DisplayName"": ""Accept"", ""ScreenSourceType"": -1 } ],
                      ""HiddenActions"": [ { ""name"": ""REJECT"", ""ScreenSourceType"": 3 } ] } ] } ] }"));

            Assert.Equal("2", stack.structure);
            Assert.Equal("7", stack.version);
            Assert.Equal("New", stack.Status_For("PUDEL", "NEW").DisplayName);
            Assert.Equal(DataSourceType.Static, stack.FindAction("PUDEL", "NEW", "ACCEPT").ScreenSourceType);
            // FindAction also finds hidden actions. It gives null for a status the type lacks.
            Assert.Equal(DataSourceType.LocalData, stack.FindAction("PUDEL", "NEW", "REJECT").ScreenSourceType);
            Assert.Null(stack.FindAction("PUDEL", "DONE", "ACCEPT"));
        }
    }
}
