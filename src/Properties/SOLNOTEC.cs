using System.Reflection;

// The library's version; the project also embeds this file, where driverVersion reads it.
[assembly: AssemblyVersion("1.0.0.0")]
