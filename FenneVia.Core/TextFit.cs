using System;
using System.Collections.Generic;

namespace FenneVia.Core
{
    /// <summary>
    /// Fit-to-page text sizing. These functions hold the parts of the search
    /// for the largest text size that fits that have no platform dependency.
    /// The measuring of real text at a size is left to the caller.
    /// </summary>
    public static class TextFit
    {
        /// <summary>The smallest size the fit may scale a text down to.</summary>
        public const double MinSize = 8.0;

        /// <summary>
        /// Reads the saved fit-to-page flag. A saved flag stands as it is.
        /// Without one, the fit counts as on when no size was saved either,
        /// and otherwise only when the saved size is 23, 50 or 70.
        /// </summary>
        public static bool FromSaved(bool? storedFit, int? storedSize)
        {
            if (storedFit != null) return storedFit.Value;
            if (storedSize != null)
            {
                return storedSize == Globals.EasyTextSize || storedSize == Globals.DefaultTextSize || storedSize == Globals.ImmersiveTextSize;
            }
            return true;
        }

        /// <summary>
        /// The largest size, between min and cap, at which fits is true. A
        /// cap at or under min gives min, and a cap that already fits is the
        /// answer. Otherwise the search bisects between a known fit and a
        /// known overflow until they are within a tenth of a point.
        /// </summary>
        public static double LargestFitting(double cap, double min, Func<double, bool> fits)
        {
            // A cap at or under min returns min without ever calling fits, so min comes back even
            // when the text overflows at min.
            if (cap <= min)
            {
                return min;
            }
            // Testing the cap first means a text that already fits costs one measurement instead
            // of a full bisection.
            if (fits(cap))
            {
                return cap;
            }
            var low = min;
            var high = cap;
            // The loop keeps low as the side taken to fit and high as a measured overflow. For cap
            // 40 and min 8, the gap of 32 halves to 0.0625 after nine measurements.
            while (high - low > 0.1)
            {
                var mid = (low + high) / 2.0;
                if (fits(mid))
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            // Low, not mid, is returned, so the answer is never a size that was measured to
            // overflow.
            return low;
        }

        /// <summary>
        /// One size for a whole set of texts, which is how the stanzas stay
        /// the same height as one another instead of shrinking on the busy
        /// one. Each text is searched with the size found so far as its cap,
        /// so the longest text sets the size the rest share. fitsFor measures
        /// a text at the given size.
        /// </summary>
        public static double HymnSize(IEnumerable<string> texts, double cap, double min, Func<string, double, bool> fitsFor)
        {
            var size = cap;
            foreach (var entry in texts)
            {
                // Each text's search is capped by the size so far, so the size only ever shrinks.
                // An empty set returns cap.
                size = LargestFitting(size, min, (p) => fitsFor(entry, p));
            }
            return size;
        }

        /// <summary>
        /// The size one slide is shown at. With the fit on it is the fitted
        /// size itself. With the fit off the picked size stands, but it never
        /// shows bigger than the fitted size.
        /// </summary>
        public static double SlideSize(bool fit, double picked, double fitted)
        {
            return fit ? fitted : Math.Min(picked, fitted);
        }
    }
}
