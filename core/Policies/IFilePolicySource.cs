namespace TELTATRO.FilesContext.Core.Policies;

/// <summary>
/// Where the rules for a store's files come from. The Blick registers one so a host can put its own
/// in its place; none of the views asks it anything yet.
/// </summary>
public interface IFilePolicySource;

/// <summary>The default source, which keeps one policy per kind of owner.</summary>
public sealed class FilePolicyByOwnerKind : IFilePolicySource;
