// Stand-in for the host's API, written from the add-in's calls.
using System.Runtime.CompilerServices;

// Tests and the RevitHost example build stand-in models through internal members.
[assembly: InternalsVisibleTo("Evdefen.Tests")]
[assembly: InternalsVisibleTo("RevitHost")]
[assembly: InternalsVisibleTo("RevitAPIUI")]
