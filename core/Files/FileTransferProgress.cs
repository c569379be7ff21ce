namespace TELTATRO.FilesContext.Core.Files;

/// <summary>How far one upload, download or zip has got. TotalBytes is null while it is not yet known.</summary>
public sealed record FileTransferProgress(string Name, long BytesDone, long? TotalBytes)
{
    /// <summary>
    /// Done over total, never past 1 even when more arrived than was announced; null while the total
    /// is unknown. An empty transfer is done at once.
    /// </summary>
    public double? Fraction => TotalBytes switch
    {
        null => null,
        <= 0 => 1,
        var total => Math.Min(1, (double)BytesDone / total.Value),
    };
}
