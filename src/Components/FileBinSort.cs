namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>The orders the bin's sort control offers.</summary>
public enum FileBinSort
{
    Name,
    Newest,
    Largest,
}
