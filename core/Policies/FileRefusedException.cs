namespace TELTATRO.FilesContext.Core.Policies;

/// <summary>
/// The store's refusal of a request. Its message is a sentence meant for the person who asked, so
/// the views show it as it is, unlike any other exception's.
/// </summary>
public sealed class FileRefusedException(string message) : Exception(message);
