using System.Reflection;

// The version the "General" page shows (LicenseInfoPage.Designer.cs).
[assembly: AssemblyInformationalVersion("Version 4.3.5, Build 4314 (fec6009d194a)")]
