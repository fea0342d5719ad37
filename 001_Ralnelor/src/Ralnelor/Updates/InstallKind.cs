namespace Ralnelor.Updates;

/// <summary>The shape of the build this app is running from — what an update must look like.</summary>
internal enum InstallKind
{
    /// <summary>
    /// Each kind names the form the replacement build must take.
    /// </summary>
    Executable,
    TarredExecutable,
    MacBundle,
}
