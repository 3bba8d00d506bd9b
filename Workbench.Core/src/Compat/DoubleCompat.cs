namespace System;

/// <summary>double.IsFinite, which net48 lacks.</summary>
public static class DoubleCompat
{
    extension(double)
    {
        // NaN and both infinities are not finite, and every other value is.
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
