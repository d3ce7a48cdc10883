using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Style", "IDE0060", Scope = "module")]
