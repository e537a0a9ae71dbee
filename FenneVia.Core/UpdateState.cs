namespace FenneVia.Core;

/// <summary>Where the updater stands: Idle before the first check, Disabled when the app is not
/// installed.</summary>
public enum UpdateStatus { Idle, Checking, UpToDate, Downloading, Ready, Error, Disabled }

/// <summary>
/// Version and Message default to empty and Percent to zero; Percent is not clamped.
/// </summary>
public sealed record UpdateState(
    UpdateStatus Status,
    string Version = "",
    int Percent = 0,
    string Message = "");
