// log4net reads its settings from the service's .config file.
[assembly: log4net.Config.XmlConfigurator]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LongitudePrograms.Tests")]
