using System.Reflection;

[assembly: AssemblyVersion("5.0.16.1")]
