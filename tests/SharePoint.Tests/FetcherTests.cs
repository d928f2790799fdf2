using System;
using System.IO;
using RallaRen.LongitudePreviewServices.DocumentPreview;
using RallaRen.LongitudePreviewServices.Logger.ServiceLocation;
using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
using RallaRen.LongitudePreviewServices.LongitudeFileSystemFetcher;
using RallaRen.LongitudePreviewServices.LongitudeSharePointFetcher;
using Xunit;

// The tests share the one in-memory farm of the SharePoint stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePoint.Tests
{
    public class FetcherTests
    {
        [Fact]
        public void LongestMatchingTemplatePicksTheFileSystemFetcherThatReadsTheFile()
        {
            // A fresh folder under temp, so the folder template matches only this run's file.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "report.txt");
            File.WriteAllText(path, "preview me");
            var config = SharePointServiceLocator.GetCurrent().GetInstance<ILongitudeServiceLocatorConfig>();
            config.RegisterTypeMapping<Fetcher, SharePointFetcher>("file://*");
            config.RegisterTypeMapping<Fetcher, FileSystemFetcher>("file://" + folder + "/*");

            var uri = "file://" + path;
            var fetcher = new SPFetcherManager().GetFetcherForUri(uri);
            var response = fetcher.GetSearchItemData(new FetcherRequestItemData { DocumentUri = uri, SearchUri = uri });

            Assert.IsType<FileSystemFetcher>(fetcher);
            Assert.Equal("report.txt", response.MetaData.FileName);
            // The reader also disposes the returned stream.
            using (var reader = new StreamReader(response.FileByteStream))
                Assert.Equal("preview me", reader.ReadToEnd());
        }
    }
}
