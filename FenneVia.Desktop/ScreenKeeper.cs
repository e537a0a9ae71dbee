using System.Runtime.InteropServices;

namespace FenneVia.Desktop;

/// <summary>Keeps the display awake while music plays.</summary>
public static class ScreenKeeper
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>On: the display and the system stay on; off: Windows may sleep again.</summary>
    public static void Keep(bool on) =>
        SetThreadExecutionState(on ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
}
