namespace Ralnelor.Core.Updates;

/// <summary>A published release newer than the running build: its version and where its build for this machine is.</summary>
public sealed record AppUpdate(string Version, Uri Download);
