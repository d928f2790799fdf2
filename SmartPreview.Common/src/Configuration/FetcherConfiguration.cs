using System.Xml.Serialization;

// The model of App_Data/FetcherConfiguration.xml, read and written with XmlSerializer. The classes
// stand in the global namespace, where the pages and fetchers use them without a using.

/// <summary>
/// The stored settings of the preview service: configuration database, preview generation
/// service, certificate and fetchers. The connection string and the certificate thumbprint are
/// kept encrypted (SingleServerEncryptor), as are the fetcher settings.
/// </summary>
[XmlRoot("configuration")]
public class configuration
{
    public string ConfigurationStorage { get; set; }

    public string PreviewGenerationServiceUrl { get; set; }

    public previewCertificate previewCertificate { get; set; } = new previewCertificate();

    [XmlArrayItem("fetcher")]
    public configurationFetcher[] Fetchers { get; set; } = new configurationFetcher[0];
}

public class previewCertificate
{
    /// <summary>
    /// The encrypted thumbprint of the certificate.
    /// </summary>
    [XmlAttribute]
    public string encryptedPassword { get; set; }
}

/// <summary>
/// A fetcher: the class that loads the documents whose URL starts with urlPrefix. settings hold
/// its parameters as "key:value;key:value", encrypted.
/// </summary>
public class configurationFetcher
{
    [XmlAttribute]
    public string name { get; set; }

    [XmlAttribute]
    public string urlPrefix { get; set; }

    [XmlAttribute]
    public string assembly { get; set; }

    [XmlAttribute]
    public string className { get; set; }

    [XmlAttribute]
    public string settings { get; set; }
}
