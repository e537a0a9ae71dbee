namespace FenneVia.Core;

/// <summary>
/// Song-text fitting rules.
/// </summary>
public static class TextFit
{
    public const double MinSize = 8;

    /// <summary>Without a stored fit flag, fit is on only when the stored size is one of the three fixed modes.</summary>
    public static bool FromSaved(bool? storedFit, int? storedSize) =>
        storedFit ?? (storedSize is 23 or 50 or 70);

    /// <summary>Largest font size <paramref name="cap"/>..<paramref name="min"/> where <paramref name="fits"/> holds.</summary>
    public static double LargestFitting(double cap, double min, Func<double, bool> fits)
    {
        // At or below min, min is returned and fits is never called.
        if (cap <= min) return min;
        if (fits(cap)) return cap;

        var low = min;
        var high = cap;
        // This needs fits to stay false above any failing size. The loop stops once the limit is
        // known to within 0.1.
        while (high - low > 0.1)
        {
            var middle = (low + high) / 2;
            if (fits(middle)) low = middle;
            else high = middle;
        }

        return low;
    }

    /// <summary>
    /// Smallest screen size over the hymn's stanzas.
    /// </summary>
    public static double HymnSize(IEnumerable<string> texts, double cap, double min, Func<string, double, bool> fitsFor)
    {
        var size = cap;
        // Each stanza is searched below the last result, so the size only shrinks; with no texts
        // the result is cap.
        foreach (var text in texts)
            size = LargestFitting(size, min, p => fitsFor(text, p));
        return size;
    }

    /// <summary>
    /// With fit off, the picked size still cannot exceed the fitted one.
    /// </summary>
    public static double SlideSize(bool fit, double picked, double fitted) =>
        fit ? fitted : Math.Min(picked, fitted);
}
