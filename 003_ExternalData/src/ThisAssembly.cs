/// <summary>
/// Holds the ExternalData assembly's build identity as internal constants (version strings,
/// configuration, names, the commit id, commit timestamps and release flags), so code in the
/// assembly can read them without reflection.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyInformationalVersion = "2.78.1.926+dbbac332b5";
    internal const string AssemblyVersion = "2.78.1.926";
    internal const string AssemblyFileVersion = "2.78.1.926";
    internal const string AssemblyConfiguration = "Release";
    internal const string RootNamespace = "ExternalData";
    internal const string AssemblyTitle = "ExternalData";
    internal const string AssemblyName = "ExternalData";

    internal const string GitCommitId = "dbbac332b5270cc12a3db3cc65bf36985519c23f";

    /// <summary>
    /// These are static readonly rather than const because DateTime cannot be a constant, and both
    /// are built from the same tick count in UTC.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639277895840000000L, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639277895840000000L, global::System.DateTimeKind.Utc);

    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
}
