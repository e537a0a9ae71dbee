namespace FenneVia.Core;

/// <summary>
/// Donor background logic. Owns the per-song shuffled picture and color
/// picks per verse; the first verse after the title card reuses the card's pick.
/// </summary>
public sealed class BackdropModel
{
    /// <summary>
    /// Injectable so a seeded Random gives repeatable color orders.
    /// </summary>
    private readonly Random _random;

    /// <summary>
    /// With a count of 0, OnVerse always returns picture 0.
    /// </summary>
    private int _pictureCount;
    private int _picturesUsed;
    private int _colorsUsed;
    /// <summary>
    /// Picks are keyed by verse text, so returning to a verse shows the same picture and wash.
    /// </summary>
    private readonly Dictionary<string, int> _pictureOfVerse = new();
    private readonly Dictionary<string, int> _colorOfVerse = new();
    private List<int> _colors = new();
    private string _title = "";
    private bool _firstVerseDone;

    public BackdropModel(Random? random = null)
    {
        _random = random ?? Random.Shared;
        // Start(0) shuffles the colors, so washes work before the first real Start.
        Start(0);
    }

    public static readonly int[] VeilColors =
    [
        0x1B3A6B, 0x0F4C4A, 0x4A235A, 0x6B3E12, 0x1F4D2B, 0x5E1F2E,
    ];
    public const int VeilMax = 80;
    /// <summary>The veil moves in 5-point steps (0, 5 … 80).</summary>
    public const int VeilStep = 5;
    /// <summary>Scale-and-slide period of one Ken-Burns drift pass.</summary>
    public const double DriftSeconds = 22;
    /// <summary>Crossfade length when the picture changes between verses.</summary>
    public const double CrossfadeSeconds = 1.4;
    /// <summary>Fade length of the wash layers (color mode and title card).</summary>
    public const double ColorFadeSeconds = 0.9;

    /// <summary>Rounds a raw veil value to the nearest 5-step, clamped to 0–80.</summary>
    public static int ClampVeil(int value) =>
        Math.Clamp((int)Math.Round(value / (double)VeilStep) * VeilStep, 0, VeilMax);

    /// <summary>
    /// Start clears per-song picks and reshuffles colors but keeps _title and _firstVerseDone.
    /// SetTitle resets those.
    /// </summary>
    public void Start(int pictureCount)
    {
        _pictureCount = pictureCount;
        _pictureOfVerse.Clear();
        _colorOfVerse.Clear();
        _picturesUsed = 0;
        _colorsUsed = 0;
        _colors = Shuffled(VeilColors);
    }

    public void SetTitle(string title)
    {
        if (_title != title)
        {
            _title = title;
            _firstVerseDone = false; // new song: its card owns position 0 again
        }
    }

    /// <summary>
    /// Only the first non-title verse after a title is set counts. Without a title, no verse reuses
    /// a card pick.
    /// </summary>
    private bool IsFirstVerse(string verse) => !_firstVerseDone && _title.Length > 0 && verse != _title;

    private int WantedRgb(string verse, bool colorsOn)
    {
        // Nothing is recorded while colors are off, so turning them on mid-song starts the cycle
        // from the next verse.
        if (!colorsOn || _colors.Count == 0) return 0;
        if (!_colorOfVerse.TryGetValue(verse, out var rgb))
        {
            // With six colors, the seventh new verse gets the first color again.
            rgb = IsFirstVerse(verse) && _colorOfVerse.TryGetValue(_title, out var cardPick)
                ? cardPick : _colors[_colorsUsed++ % _colors.Count];
            _colorOfVerse[verse] = rgb;
        }
        return rgb;
    }

    /// <summary>
    /// One callback per backdrop change. Returns the index of the picture behind
    /// this verse (meaningful when <paramref name="perVerse"/> is on) and the wash
    /// color (0 = no wash). The first verse after the title card shares the
    /// card's pick.
    /// </summary>
    public (int PictureIndex, int WashRgb) OnVerse(string verse, bool perVerse = true, bool colors = false)
    {
        // Captured before WantedRgb runs and before the flag is set, so the color and picture
        // steps both see the same answer.
        var first = IsFirstVerse(verse);
        var wanted = WantedRgb(verse, colors);
        if (first) _firstVerseDone = true;

        var index = 0;
        if (perVerse && _pictureCount > 0)
        {
            if (!_pictureOfVerse.TryGetValue(verse, out index))
            {
                // With 4 pictures: the title gets 0 and the first verse reuses 0 without
                // advancing. The next verses get 1, 2, 3 and then 0 again.
                index = first && _pictureOfVerse.TryGetValue(_title, out var cardPick)
                    ? cardPick : _picturesUsed++ % _pictureCount;
                _pictureOfVerse[verse] = index;
            }
        }
        return (index, wanted);
    }

    /// <summary>
    /// In-place Fisher–Yates on a copy. The source is not modified.
    /// </summary>
    private List<int> Shuffled(IEnumerable<int> source)
    {
        var a = source.ToList();
        for (var i = a.Count - 1; i > 0; i--)
        {
            var j = _random.Next(i + 1);
            (a[i], a[j]) = (a[j], a[i]);
        }
        return a;
    }

    public static List<T> Shuffle<T>(IEnumerable<T> source, Random? random = null)
    {
        var r = random ?? Random.Shared;
        var a = source.ToList();
        for (var i = a.Count - 1; i > 0; i--)
        {
            var j = r.Next(i + 1);
            (a[i], a[j]) = (a[j], a[i]);
        }
        return a;
    }
}

/// <summary>
/// Donor registration state as one immutable value, resolved from settings
/// (see <see cref="AppSettings.IsDonor"/>).
/// </summary>
public sealed record DonorState(string DesktopId, string Pin, long UntilMs, long LastCheckMs);
