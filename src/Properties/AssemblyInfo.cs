using System.Runtime.CompilerServices;

// The tests reach the internal pin managers (AIOMgr) the way the instrument code does.
[assembly: InternalsVisibleTo("BelteVik.Tests")]
