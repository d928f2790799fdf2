[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SharePoint.Tests")]
