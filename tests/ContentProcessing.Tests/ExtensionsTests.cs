using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.ContentProcessing.V1;
using Xunit;
using V0 = RallaRen.ContentProcessing;

namespace ContentProcessing.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void V0ItemRoundTripsThroughV1()
        {
            var date = new DateTime(2020, 5, 1);
            var v0 = new V0.Item
            {
                RawData = new byte[] { 1, 2, 3 },
                ItemProperties = new List<V0.AbstractProperty>
                {
                    new V0.Property<string> { Name = "Title", Value = "Report" },
                    new V0.Property<int> { Name = "Pages", Value = 7 },
                    new V0.Property<DateTime> { Name = "Modified", Value = date },
                    new V0.Property<List<string>> { Name = "Keywords", Value = new List<string> { "a", "b" } },
                    new V0.Property<string> { Name = "Dropped", Value = null },
                }
            };

            var v1 = v0.TransformToV1();
            // ErrorCode and Logs are set on the ProcessedItem so that they travel back into V0.
            var processed = new ProcessedItem { RawData = v1.RawData, ItemProperties = v1.ItemProperties, ErrorCode = 3 };
            processed.Logs = new[] { new LogEntry { Level = LogLevel.Warning, Message = "w" } };
            var back = processed.TransformToV0();

            Assert.Equal(new byte[] { 1, 2, 3 }, back.RawData);
            Assert.Equal(new[] { "Title", "Pages", "Modified", "Keywords" }, back.ItemProperties.Select(p => p.Name));
            // int and DateTime values keep their types through V1.
            Assert.Equal(new object[] { "Report", 7, date }, back.ItemProperties.Take(3).Select(p => p.ObjectValue));
            Assert.Equal(new[] { "a", "b" }, ((V0.Property<List<string>>)back.ItemProperties[3]).Value);
            Assert.Equal(3, back.ErrorCode);
            Assert.Equal(V0.LogLevel.Warning, back.Logs.Single().Level);
            Assert.Equal("w", back.Logs.Single().Message);
        }
    }
}
