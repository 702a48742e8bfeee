using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable CS1591

[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
internal static class ThisAssembly
	{
	internal const string AssemblyVersion = "2.78.1.907";
	internal const string AssemblyFileVersion = "2.78.1.907";
	internal const string AssemblyInformationalVersion = "2.78.1.907+c457e04c90";
	internal const string AssemblyConfiguration = "Release";
	internal const string RootNamespace = "ThreeDee";
	internal const string AssemblyName = "ThreeDee";
	internal const string AssemblyTitle = "ThreeDee";
	internal const string GitCommitId = "c457e04c90f1b48e9c3dfb72870ff47cb7a1d4d5";
	internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639277191880000000L, global::System.DateTimeKind.Utc);
	internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639277191880000000L, global::System.DateTimeKind.Utc);
	internal const bool IsPrerelease = false;
	internal const bool IsPublicRelease = false;
}
