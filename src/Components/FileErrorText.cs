/*
 * Picks the words a user sees for a failure: a FileRefusedException's own message, otherwise the
 * caller's plain words.
 */
using TELTATRO.FilesContext.Core.Policies;

namespace TELTATRO.FilesContext.Blick.Components;

public static class FileErrorText {
    public const string CheckTheFolder = "Try again, or check the folder is available.";

    public static string For(Exception exception, string plainWords) =>
        exception is FileRefusedException refused ? refused.Message : plainWords;
}
