#pragma warning disable

using System;
using System.Reflection;

/// <summary>
/// Gets information about the current assembly.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version assigned to this assembly.
    /// </summary>
    internal const string AssemblyVersion = "2.78.1.907";

    /// <summary>
    /// The file version to assign to the compiled binary.
    /// </summary>
    internal const string AssemblyFileVersion = "2.78.1.907";

    /// <summary>
    /// The informational version to assign to the compiled binary.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.78.1.907+c457e04c90";

    /// <summary>
    /// The name of this assembly.
    /// </summary>
    internal const string AssemblyName = "FPVWebsite";

    /// <summary>
    /// The title of this assembly.
    /// </summary>
    internal const string AssemblyTitle = "FPVWebsite";

    /// <summary>
    /// The configuration this binary is compiled as.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The full Git commit ID of this build.
    /// </summary>
    internal const string GitCommitId = "c457e04c90f1b48e9c3dfb72870ff47cb7a1d4d5";

    /// <summary>
    /// Indicates whether this version is a release build.
    /// </summary>
    internal const bool IsPublicRelease = false;

    /// <summary>
    /// Indicates whether this version is a pre-release build.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// The name of this assembly's root namespace.
    /// </summary>
    internal const string RootNamespace = "FPVWebsite";

    /// <summary>
    /// Date value associated with most recent commit.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639277191880000000L, System.DateTimeKind.Utc);

    /// <summary>
    /// Date value associated with authoring of most recent commit.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639277191880000000L, System.DateTimeKind.Utc);
}
