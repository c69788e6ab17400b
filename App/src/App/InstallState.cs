namespace App;

/// <summary>State of one installed artifact or of a whole install target.</summary>
public enum InstallState
{
    UpToDate,
    Outdated,
    NotInstalled,
    Broken
}
