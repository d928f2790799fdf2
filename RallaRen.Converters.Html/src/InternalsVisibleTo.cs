// The CSS parser and the HTML properties it feeds are internal; the tests check their rules directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Conversion.Tests")]
