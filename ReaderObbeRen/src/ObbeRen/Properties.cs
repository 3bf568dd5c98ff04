using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ObbeRen.Tests")]
