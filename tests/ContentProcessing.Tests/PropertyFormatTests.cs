/*
 * Round-trips typed properties through the XML serializers of both the V1 types and the older ones
 * aliased as V0, and reads them from JSON with ItemConverter. The XML tests serialize a list and
 * rebuild the item from the resulting string. The JSON test parses under a culture whose decimal
 * separator is a comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using RallaRen.ContentProcessing.V1;
using Xunit;
using V0 = RallaRen.ContentProcessing;

namespace ContentProcessing.Tests
{
    public class PropertyFormatTests
    {
        [Fact]
        public void ListEntriesAfterAnEmptyOneAreReadBackFromXml()
        {
            var v1 = new List<AbstractProperty> { new Property<List<string>> { Name = "Keywords", Value = new List<string> { "a", "", "b" } } };
            var v1Back = new Item(ItemUtilities.SerializeProperties(v1));

            var v0 = new List<V0.AbstractProperty> { new V0.Property<List<string>> { Name = "Keywords", Value = new List<string> { "a", "", "b" } } };
            var v0Back = V0.AutoClassifier.RecordedContentManager.ReadItemFromString(V0.AutoClassifier.RecordedContentManager.SerializeProperties(v0));

            // Both formats drop the empty entry yet still read the entry after it: a, "", b comes
            // back as a, b.
            Assert.Equal(new[] { "a", "b" }, (List<string>)v1Back.ItemProperties.Single().ObjectValue);
            Assert.Equal(new[] { "a", "b" }, (List<string>)v0Back.ItemProperties.Single().ObjectValue);
        }

        [Fact]
        public void DatesKeepTheirFractionsAndKindThroughXml()
        {
            var when = new DateTime(2026, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
            var v1 = new List<AbstractProperty>
            {
                new Property<DateTime> { Name = "Modified", Value = when },
                new Property<List<DateTime>> { Name = "Edits", Value = new List<DateTime> { when } }
            };
            var back = new Item(ItemUtilities.SerializeProperties(v1));

            var modified = (DateTime)back.ItemProperties[0].ObjectValue;
            var edit = ((List<DateTime>)back.ItemProperties[1].ObjectValue).Single();
            // DateTime equality compares ticks only, so this checks the 678 milliseconds and the
            // Kind assertions check Utc separately.
            Assert.Equal(when, modified);
            Assert.Equal(DateTimeKind.Utc, modified.Kind);
            Assert.Equal(when, edit);
            Assert.Equal(DateTimeKind.Utc, edit.Kind);
        }

        [Fact]
        public void JsonNumbersReadTheSameUnderACommaDecimalCulture()
        {
            const string json = "{\"ItemProperties\":[{\"Name\":\"Ratio\",\"ValueType\":\"Double\",\"Value\":1.5}," +
                "{\"Name\":\"Price\",\"ValueType\":\"Decimal\",\"Value\":2.25},{\"Name\":\"Scores\",\"ValueType\":\"List<Double>\",\"Value\":[0.5,3]}]}";
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 1.5 as 1,5; getting 1.5, 2.25 and 0.5 back shows the JSON numbers are
            // not parsed with the thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var item = JsonConvert.DeserializeObject<Item>(json, new ItemConverter());

                Assert.Equal(1.5, item.ItemProperties[0].ObjectValue);
                Assert.Equal(2.25m, item.ItemProperties[1].ObjectValue);
                // The integer 3 in a List<Double> value comes back as the double 3.
                Assert.Equal(new[] { 0.5, 3 }, (List<double>)item.ItemProperties[2].ObjectValue);
            }
            finally
            {
                // The culture is restored even when an assertion throws, so later tests on this
                // thread parse as before.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
