using System.Reflection;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle(NoTerrainPenalty.Plugin.ModName)]
[assembly: AssemblyDescription("Plugin for the game Valheim")]
[assembly: AssemblyConfiguration("Release")]
[assembly: AssemblyCompany("eldero")]
[assembly: AssemblyProduct(NoTerrainPenalty.Plugin.ModName)]
[assembly: AssemblyCopyright("Copyright ©  2024")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
[assembly: AssemblyVersion(NoTerrainPenalty.Plugin.ModVersion)]
