namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// The kind chips, in the order FileKindFilterMatch.All lists them; All comes first and is the
/// default.
/// </summary>
public enum FileKindFilter
{
    All,
    Images,
    Video,
    Audio,
    Documents,
}
