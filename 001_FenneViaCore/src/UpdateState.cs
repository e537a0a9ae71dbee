namespace FenneVia.Core;

/// <summary>
/// Version and Message default to empty and Percent to zero; Percent is not clamped.
/// </summary>
public sealed record UpdateState(
    UpdateStatus Status,
    string Version = "",
    int Percent = 0,
    string Message = "");
