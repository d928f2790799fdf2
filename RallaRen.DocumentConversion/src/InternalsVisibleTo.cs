// Lets the tests reach the internal page post-processing classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DocumentConverter.Tests")]
