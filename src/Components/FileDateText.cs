namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// The one format the file views write for a file's date, in local time.
/// </summary>
public static class FileDateText {
    /// <summary>
    /// The month abbreviation follows the current culture, and hours use the 24-hour clock,
    /// zero-padded.
    /// </summary>
    public static string Of(DateTimeOffset date) =>
        date.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture);
}
