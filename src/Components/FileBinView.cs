namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>How the bin lays out its files.</summary>
public enum FileBinView
{
    Tiles,
    List,
}
