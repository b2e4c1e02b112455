using System.Runtime.InteropServices;
using System.Windows;

#pragma warning disable 1591

namespace ArchiveCore {

/// <summary>
///     Methods for comparing doubles and geometric values with a tolerance.
/// </summary>
[Indexed]
internal static class FloatComparer {
    #region Constant definitions

    /// <summary>
    /// Machine epsilon for double, 2^-52; AreClose scales it by the operands' magnitudes.
    /// </summary>
    private const double DoubleEpsilon = 2.220446049250313e-16;
    /// <summary>
    /// Ten times the machine epsilon, used as an absolute bound by IsOne and IsZero.
    /// </summary>
    private const double Tolerance = 2.220446049250313e-15;
    /// <summary>
    /// Added to the magnitudes so that values near zero still get a band of about 10 * 2^-52,
    /// roughly 2.2e-15, instead of collapsing to zero.
    /// </summary>
    private const double Distance = 10.0;

    /// <summary>
    /// Sign bit plus the eleven exponent bits of an IEEE 754 double.
    /// </summary>
    private const ulong ExponentMask = 0xFFF0000000000000;
    /// <summary>
    /// Exponent all ones with a clear sign bit; with ExponentMask this matches both signs of
    /// infinity and NaN.
    /// </summary>
    private const ulong PositiveExponentBits = 0x7FF0000000000000;
    private const ulong MantissaMask = 0x000FFFFFFFFFFFFF;

    #endregion

    #region Public statics

    /// <summary>
    ///     A static function to compare an two double precision numbers.
    /// </summary>
    /// <param name="a"> The first double to compare.</param>
    /// <param name="b"> The second double to compare</param>
    /// <returns>
    ///     returns if the difference will be less than the standard epsilon with allows for
    ///     about the minimum amount of distance between the two numbers.
    /// </returns>
    public static bool AreClose(double a, double b) {
        // A = B exactly.
        if (a == b) {
            // Exact equality also covers equal infinities, where the subtraction below would give
            // NaN and fail both comparisons.
            return true;
        }

        // epsilon 2^-52
        double t = (System.Math.Abs(a) +
                    System.Math.Abs(b) +
                    Distance) * DoubleEpsilon;

        // Relative band: for a = b = 1000 the band is (1000 + 1000 + 10) * 2^-52, about 4.5e-13. A
        // NaN operand makes both comparisons false.
        double number = a - b;
        return (-t < number) && (t > number);
    }

    /// <summary>
    ///     Determine if the first double is less than the second double.
    /// </summary>
    /// <param name="a"> The first double to compare.</param>
    /// <param name="b"> The second double to compare</param>
    /// <returns>If A is less and not close to B.</returns>
    public static bool IsStrictlyLess(double a, double b) {
        // A < B exactly, and with an acceptable level of inaccuracy.
        return (a < b) && !FloatComparer.AreClose(a, b);
    }

    /// <summary>
    ///     Determine if the first double is greater than the second double.
    /// </summary>
    /// <param name="a"> The first double to compare.</param>
    /// <param name="b"> The second double to compare</param>
    /// <returns>If A is greater and not close to B.</returns>
    public static bool IsStrictlyGreater(double a, double b) {
        // Values within the AreClose band are never treated as greater, so IsStrictlyGreater and
        // IsLessOrClose are always complements.
        return (a > b) && !FloatComparer.AreClose(a, b);
    }

    /// <summary>
    ///     Determine if the first double is less than OR nearly equal to the second double.
    /// </summary>
    /// <param name="a"> The first double to compare.</param>
    /// <param name="b"> The second double to compare</param>
    /// <returns>If A is less than or close to B.</returns>
    public static bool IsLessOrClose(double a, double b) {
        // Inclusive counterpart of IsStrictlyGreater: true exactly when IsStrictlyGreater(a, b) is
        // false, NaN aside.
        return (a < b) || FloatComparer.AreClose(a, b);
    }

    /// <summary>
    ///     Determine if the first double is greater than OR nearly equal to the second double.
    /// </summary>
    /// <param name="a"> The first double to compare.</param>
    /// <param name="b"> The second double to compare</param>
    /// <returns>If A is greater than or close to B.</returns>
    public static bool IsGreaterOrClose(double a, double b) {
        return (a > b) || FloatComparer.AreClose(a, b);
    }

    /// <summary>
    ///     Uses an appropriate comparison with the specified epsilon to determine if a value is 1.0.
    /// </summary>
    /// <param name="a"> Value being compared. </param>
    /// <returns> true if the value would be considered 1.0; false if not. </returns>
    public static bool IsOne(double a) {
        // Absolute test, unlike AreClose; the band is about 2.2e-15 on each side of 1.0.
        return System.Math.Abs(a - 1.0) < Tolerance;
    }

    /// <summary>
    ///     Uses an appropriate comparison with the specified epsilon to determine if a value is 0.0.
    /// </summary>
    /// <param name="a"> Value being compared. </param>
    /// <returns> true if the value would be considered 0.0; false if not. </returns>
    public static bool IsZero(double a) {
        // Absolute test, so tiny nonzero values such as 1e-20 count as zero.
        return System.Math.Abs(a) < Tolerance;
    }

    /// <summary>
    ///     Performs an appropriate comparison of two point values.
    /// </summary>
    /// <param name="a"> Non-flag value. </param>
    /// <param name="b"> Non-flag value. </param>
    /// <returns> true if the values are considered equal; false if not. </returns>
    public static bool ArePointsClose(Point a, Point b) {
        return FloatComparer.AreClose(a.X, b.X)
               && FloatComparer.AreClose(a.Y, b.Y);
    }

    /// <summary>
    ///     Performs an appropriate comparison of two Size values.
    /// </summary>
    /// <param name="a"> Non-flag value. </param>
    /// <param name="b"> Non-flag value. </param>
    /// <returns> true if the values are considered equal; false if not. </returns>
    public static bool AreSizesClose(Size a, Size b) {
        return FloatComparer.AreClose(a.Width, b.Width)
               && FloatComparer.AreClose(a.Height, b.Height);
    }

    /// <summary>
    ///     Performs an appropriate comparison of two Vector values.
    /// </summary>
    /// <param name="a"> Non-flag value. </param>
    /// <param name="b"> Non-flag value. </param>
    /// <returns> true if the values are considered equal; false if not. </returns>
    public static bool AreVectorsClose(Vector a, Vector b) {
        return FloatComparer.AreClose(a.X, b.X)
               && FloatComparer.AreClose(a.Y, b.Y);
    }

    /// <summary>
    ///     Performs an appropriate comparison of two Rect values.
    /// </summary>
    /// <param name="a"> Non-flag value. </param>
    /// <param name="b"> Non-flag value. </param>
    /// <returns> true if the values are considered equal; false if not. </returns>
    public static bool AreRectsClose(Rect a, Rect b) {
        // Empty rects carry no usable coordinates, so two empty rects are equal and an empty rect
        // never equals a non-empty one.
        if (a.IsEmpty) {
            return b.IsEmpty;
        }

        return !b.IsEmpty
               && FloatComparer.AreClose(a.X, b.X)
               && FloatComparer.AreClose(a.Y, b.Y)
               && FloatComparer.AreClose(a.Height, b.Height)
               && FloatComparer.AreClose(a.Width, b.Width);
    }

    /// <summary>
    ///     Uses an appropriate comparison to determine if a value is
    ///     between 0.0 and 1.0 inclusive.
    /// </summary>
    /// <param name="a"> Value being compared. </param>
    public static bool IsInUnitInterval(double a) {
        // Both ends are tolerant, so a value a hair below 0 or above 1 still counts as inside.
        return FloatComparer.IsGreaterOrClose(a, 0) && FloatComparer.IsLessOrClose(a, 1);
    }

    /// <summary>
    ///     Rounds a number to the nearest integer, halves away from zero.
    /// </summary>
    /// <param name="a"> The number to convert. </param>
    /// <returns> The converted value. </returns>
    public static int RoundToInt(double a) {
        // Note: casting from a floating point value to an integral value will always
        // truncate any fractional fraction part of the floating point value.
        if (a > 0) {
            // 2.5 becomes 3 and -2.5 becomes -3. Values outside the int range are not checked.
            return (int) (a + 0.5);
        }

        // Also reached for 0, giving (int)(-0.5), which truncates to 0.
        return (int) (a - 0.5);
    }

    /// <summary>
    ///     Tests whether this Rect has NaN values.
    /// </summary>
    /// <param name="rect"> Rect to test. </param>
    /// <returns> True if either of the Rect's values are NaN. </returns>
    public static bool RectHasNaN(Rect rect) {
        // Tests all four fields, so a single NaN coordinate or extent makes the whole rect count
        // as NaN.
        if (FloatComparer.IsNaN(rect.X)
            || FloatComparer.IsNaN(rect.Y)
            || FloatComparer.IsNaN(rect.Height)
            || FloatComparer.IsNaN(rect.Width)) {
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Determines from the bit pattern whether a double is NaN.
    /// </summary>
    /// <param name="value"> Value to test. </param>
    /// <returns> True if the value is NaN. </returns>
    public static bool IsNaN(double value) {
        // Reads the raw IEEE bits through the overlapping fields of DoubleBits, without going
        // through double.IsNaN.
        DoubleBits t = default(DoubleBits);

        // copy the floating point value in as a double
        t.Value = value;
        ulong exp = t.Bits & ExponentMask;
        ulong sig = t.Bits & MantissaMask;
        // NaN means every exponent bit is set and the mantissa is nonzero; a zero mantissa with
        // the same exponent is an infinity.
        return (exp == PositiveExponentBits || exp == ExponentMask) && sig != 0;
    }

    #endregion

    /// <summary>
    /// Both fields start at offset 0, so writing Value exposes the same eight bytes as Bits.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DoubleBits {
        [FieldOffset(0)]
        internal double Value;

        [FieldOffset(0)]
        internal ulong Bits;
    }
}
}
