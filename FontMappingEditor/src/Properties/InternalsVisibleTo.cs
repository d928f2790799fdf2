// The mapping logic is internal; the tests edit and save mappings through it directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Preprocessing.Tests")]
