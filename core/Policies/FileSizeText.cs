using System.Globalization;

namespace TELTATRO.FilesContext.Core.Policies;

/// <summary>The one way a file's size is written: 1024-based, with at most one decimal.</summary>
public static class FileSizeText
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>512 gives "512 B", 1536 gives "1.5 KB", 262144 gives "256 KB".</summary>
    public static string Of(long bytes)
    {
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return size.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
