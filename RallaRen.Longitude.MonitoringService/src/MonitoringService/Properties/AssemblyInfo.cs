[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LongitudePrograms.Tests")]
