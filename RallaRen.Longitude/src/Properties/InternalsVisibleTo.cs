using System.Runtime.CompilerServices;

// The tests load a configuration file through ServerSettings.LoadServerSettings(installDirectory).
[assembly: InternalsVisibleTo("Longitude.Tests")]
