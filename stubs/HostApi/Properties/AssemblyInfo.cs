// Stand-in for the CAD host's API: lets the example host and the tests reach the stand-in's internal plumbing
// (scripted input, message log, new drawings, object registry).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("RalviLia.Tests")]
