using System.Collections.Generic;
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Library.DAL.Interface;
using RallaRen.Library.Entities;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
	/// <summary>
	/// Interface definition for class that retrieve document shadow properties
	/// </summary>
	public interface IPropertyMetadataProvider
	{
		/// <summary>
		/// Retrieve document metadata from search service (SP or AS)
		/// </summary>
		/// <param name="documentUri">DocumentAssembly URI</param>
		/// <param name="searchUri">SpSearchService Endpoint URI or AzureSearchService Endpoint Name</param>
		/// <param name="requestedProperties">Array of properties to retrieve. If null/empty then all properties are retrieved, excluding system properties.</param>
		/// <param name="applicationProxyName">Fetcher Name to be used to get the Document</param>
		/// <returns>An List of DocumentProperties</returns>
		List<PropertyData> GetDocumentPropertyData(string documentUri, string searchUri, string[] requestedProperties, string applicationProxyName);

		/// <summary>
		/// Retrieve multiple documents metadata from search service (SP or AS)
		/// </summary>
		/// <param name="documentUris">DocumentAssembly URI</param>
		/// <param name="requestedProperties">Array of properties to retrieve. If null/empty then all properties are retrieved, excluding system properties.</param>
		/// <param name="applicationProxyName">Fetcher Name to be used to get the Document</param>
		/// <returns>An List of DocumentProperties</returns>
		List<DocumentInformation> GetDocumentsPropertyData(IEnumerable<string> documentUris, IEnumerable<string> requestedProperties, string applicationProxyName);

	}
}
