namespace TELTATRO.FilesContext.Core.Files;

/// <summary>The MIME type a browser needs for an image embedded as a data URL.</summary>
public static class FileContentType
{
    public const string Unknown = "application/octet-stream";

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".svg"] = "image/svg+xml", [".bmp"] = "image/bmp",
    };

    public static string Of(string path) => Types.GetValueOrDefault(Path.GetExtension(path), Unknown);
}
