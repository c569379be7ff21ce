namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// Orders file names the way a person reads them: "File 2" before "File 10". Plain string comparison puts
/// "File 10" before "File 2" and leaves a folder of autonamed ("File 1".."File N") media in a scattered order.
/// Comparison ignores case, digit runs compare as whole numbers, and the shorter name wins a tie of equal parts.
/// </summary>
public sealed class NaturalNameOrder : IComparer<string>
{
    public static NaturalNameOrder Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
            return 0;

        // A null name sorts before any string. Two nulls are caught by the reference check above.
        if (x is null)
            return -1;

        if (y is null)
            return 1;

        var i = 0;
        var j = 0;
        while (i < x.Length && j < y.Length)
        {
            // Only a digit against a digit counts as a number. A digit against a letter falls
            // through to the character comparison below.
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                var iEnd = DigitRunEnd(x, i);
                var jEnd = DigitRunEnd(y, j);
                // Runs stay strings, so numbers of any length compare without overflow. Leading
                // zeros are dropped, which makes "a007" and "a7" compare equal.
                var iDigits = x[i..iEnd].TrimStart('0');
                var jDigits = y[j..jEnd].TrimStart('0');

                // Same length means same magnitude, so ordinal order is numeric order; a longer run is the larger number.
                if (iDigits.Length != jDigits.Length)
                    return iDigits.Length.CompareTo(jDigits.Length);

                var byDigits = string.CompareOrdinal(iDigits, jDigits);
                if (byDigits != 0)
                    return byDigits;

                i = iEnd;
                j = jEnd;
                continue;
            }

            var byChar = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (byChar != 0)
                return byChar;

            i++;
            j++;
        }

        // Whatever remains decides. "File" against "File 2" leaves 0 and 2 characters, so "File"
        // comes first.
        return (x.Length - i).CompareTo(y.Length - j);
    }

    /// <summary>The index just past a run of digits starting at <paramref name="start"/>.</summary>
    private static int DigitRunEnd(string text, int start)
    {
        var end = start;
        while (end < text.Length && char.IsDigit(text[end]))
            end++;

        return end;
    }
}
