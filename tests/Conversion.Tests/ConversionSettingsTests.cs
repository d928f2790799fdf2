using System;
using System.IO;
using RallaRen.DocumentConversion;
using Xunit;

namespace Conversion.Tests
{
	public class ConversionSettingsTests
	{
		[Fact]
		public void ShortFontNameIsLookedUpWithoutError()
		{
			// "MT" is a typography suffix itself: stripping it leaves nothing for the next suffix.
			var mapping = new FontMapping { Font = new[] { new Font { Name = "Arial" } } };

			Assert.Null(mapping.Find("MT"));
		}

		[Fact]
		public void NearestNeighbourInterpolationMapsToTheLowQualitySetting()
		{
			Assert.Equal(InterpolationMode.Low, System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor.ToConfigurationType());
		}

		[Fact]
		public void EmbeddedNamesAndBaseUrisKeepTheirPlace()
		{
			// An archive in a folder with a space names its entries in that folder.
			string folder = Path.Combine(Path.GetTempPath(), "in box");
			RequestParameters zip = RequestParameters.FromPath(Path.Combine(folder, "archive.zip"));
			Assert.Equal(Path.Combine(folder, "entry.doc"), RequestParameters.FromBaseUriAndFileName(zip.BaseUri, "entry.doc").FullPath);

			// A page fetched over http resolves its relative links on its own server.
			Assert.Equal("http://host/docs/", RequestParameters.FromUri(new Uri("http://host/docs/page.html")).BaseUri.ToString());
		}
	}
}
