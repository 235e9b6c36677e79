#pragma warning disable CS0436 // The type 'ThisAssembly' in 'ThisAssembly.cs' conflicts with the imported type 'ThisAssembly' in 'Brarovo.MetadataLoader.Sandbox, Version=1.10.26733.10897, Culture=neutral, PublicKeyToken=null'. Using the type defined in 'ThisAssembly.cs'.
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.112.47971")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The build configuration the assembly was built in.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The Git commit ID of the source code the assembly was built from, if available.
    /// </summary>
    internal const string GitCommitId = "338b4a9f325ae05e237bfbc0b81a2152a77e1f73";

    /// <summary>
    /// The Git commit time (UTC) of the source code the assembly was built from, if available.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639098754540000000, DateTimeKind.Utc);

    /// <summary>
    /// The Git commit author date (UTC) of the source code the assembly was built from, if available.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639098754540000000, DateTimeKind.Utc);

    /// <summary>
    /// The value of the AssemblyName MSBuild property.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.ConfigManagement";

    /// <summary>
    /// The value of the AssemblyTitle MSBuild property.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.ConfigManagement";

    /// <summary>
    /// The value of the AssemblyFileVersion MSBuild property.
    /// </summary>
    internal const string AssemblyFileVersion = "2.1.33.13195";

    /// <summary>
    /// The value of the AssemblyInformationalVersion MSBuild property.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.1.33+338b4a9f32";

    /// <summary>
    /// The value of the AssemblyVersion MSBuild property.
    /// </summary>
    internal const string AssemblyVersion = "2.1.0.0";

    /// <summary>
    /// Indicates whether the value of <see cref="AssemblyInformationalVersion"/> indicates a pre-release.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether the value of <see cref="AssemblyInformationalVersion"/> indicates a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The value of the RootNamespace MSBuild property.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.ConfigManagement";
}
