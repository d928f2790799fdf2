using System.Collections.Generic;
using RallaRen;
using Xunit;

namespace BinaryFormats.Tests
{
    public class PptRecordTests
    {
        [Fact]
        public void FollowsThePersistDirectoryToSlidesAndMasters()
        {
            PowerpointDocument presentation = new PowerpointDocument(CompoundFileReaderTests.Open("deck.ppt"));

            List<SlideRecord> slides = presentation.GetSlideRecords();
            Assert.Single(slides);
            Assert.NotNull(presentation.DocumentContainer.GetChild<DocumentAtomRecord>());
            Assert.NotNull(slides[0].BackgroundShape);
            Dictionary<uint, SlideRecord> masters = presentation.GetMasterRecordsById();
            // Masters are keyed by id, so the slide's MasterId must be a key or the indexer
            // throws.
            Assert.IsType<MainMasterRecord>(masters[slides[0].SlideAtomRecord.MasterId]);
            Assert.NotNull(presentation.GetPictureDataStream());
        }
    }
}
