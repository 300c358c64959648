using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.6.55980";
    internal const string AssemblyInformationalVersion = "1.0.6+daac5e52d4";
    internal const string AssemblyName = "Brarovo.Front.Api.PaymentSenseHospitalityPlugin";
    internal const string AssemblyTitle = "Brarovo.Front.Api.PaymentSenseHospitalityPlugin";
    internal const string AssemblyVersion = "1.0.6.55980";
    internal const string GitCommitId = "daac5e52d42960db65d3cd29d325b3e29bc5a255";
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.PaymentSenseHospitalityPlugin";
    internal static readonly DateTime GitCommitDate = new DateTime(638422132190000000L, DateTimeKind.Utc);
}
