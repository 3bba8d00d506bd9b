namespace System;

/// <summary>double.IsFinite, which net48 lacks; internal, so it cannot clash with Core's public copy.</summary>
internal static class DoubleCompat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
