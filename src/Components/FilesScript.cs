using Microsoft.JSInterop;

namespace TELTATRO.FilesContext.Blick.Components;

/// <summary>
/// The shared importer for the files context's static browser script (<c>wwwroot/b3files.js</c>). Every
/// script-backed piece of the context goes through here, so the script is imported once per circuit
/// however many pieces need it, resolved relative to this library not the consuming app.
/// </summary>
public sealed class FilesScript(IJSRuntime js) : IAsyncDisposable
{
    /// <summary>The import path of the bundled script.</summary>
    public const string ModulePath = "./_content/TELTATRO.FilesContext.Blick/b3files.js";

    /// <summary>Imported at most once per circuit and then reused.</summary>
    private Task<IJSObjectReference?>? _module;

    /// <summary>Calls a function in the script, returning false when it couldn't be reached.</summary>
    public async Task<bool> Invoke(string identifier, params object[] arguments)
    {
        try
        {
            // A failed import is stored as null and never retried for this instance, so every
            // later call returns false straight away.
            var module = await Module();
            if (module is null)
                return false;

            // Script errors and a lost circuit both come back as false, not as an exception.
            await module.InvokeVoidAsync(identifier, arguments);
            return true;
        }
        catch (JSException)
        {
            return false;
        }
        catch (JSDisconnectedException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Streams <paramref name="content"/> to the script's <c>downloadFromStream</c> so the browser saves it as
    /// <paramref name="fileName"/>. Throws <see cref="InvalidOperationException"/> when the script can't be loaded
    /// on this page. <paramref name="content"/> is disposed in every case.
    /// </summary>
    public async Task Download(string fileName, Stream content)
    {
        // The stream reference leaves the stream open, so this side disposes it whether or not the download went through.
        try
        {
            var module = await Module();
            if (module is null)
                throw new InvalidOperationException("The download script is not loaded on this page.");

            using var streamReference = new DotNetStreamReference(content, leaveOpen: true);
            await module.InvokeVoidAsync("downloadFromStream", fileName, streamReference);
        }
        finally
        {
            // This also runs when the script is missing, so the stream is closed before that
            // exception reaches the caller.
            await content.DisposeAsync();
        }
    }

    /// <summary>The shared, lazily-started import.</summary>
    private Task<IJSObjectReference?> Module() => _module ??= Import();

    /// <summary>
    /// Only these two exceptions become null. Any other leaves the stored task faulted, so each
    /// later await rethrows it: Invoke turns that into false and Download lets it through.
    /// </summary>
    private async Task<IJSObjectReference?> Import()
    {
        try
        {
            return await js.InvokeAsync<IJSObjectReference>("import", ModulePath);
        }
        catch (JSException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            // JS interop is unavailable here, e.g. while prerendering.
            return null;
        }
    }

    /// <summary>
    /// Releases the script reference this instance imported, if it imported one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Null means no import was ever started, so there is nothing to release.
        if (_module is null)
            return;

        try
        {
            // This awaits the same shared task callers used, and a failed import yields null here.
            var script = await _module;
            if (script is not null)
                await script.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The circuit went away on its own: nothing to release on the other end.
        }
        catch (JSException)
        {
            // The browser side failed to release the reference; nothing more to do.
        }
        catch (ObjectDisposedException)
        {
            // The JS runtime is already gone.
        }
        catch (TaskCanceledException)
        {
            // Cancelled with the circuit.
        }
    }
}
