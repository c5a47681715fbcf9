/*
 * Keeps one running app per user and app home directory by pairing a local mutex with a named
 * pipe, both keyed by a name built from the user's SID and AppPaths.Home. The process that gets
 * the mutex runs a background loop that accepts one pipe client at a time, reads a short encoded
 * import id and hands it to the UI thread to raise the main window. A later process that cannot
 * get the mutex writes its id to that pipe and receives null. Release stops the loop and gives up
 * the mutex.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>
/// En mutex + namngiven pipe per användare: bara en app-instans körs åt gången.
/// En andra start vidarebefordrar sitt import-id till den redan körande instansen,
/// som tar fram fönstret och hanterar länken.
/// </summary>
internal sealed class SingleInstance
{
    private readonly Mutex _mutex;
    private readonly string _name;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// True only while this object holds the mutex, so Release releases it at most once.
    /// </summary>
    private bool _owned;

    private SingleInstance(Mutex mutex, string name)
    {
        _mutex = mutex;
        _name = name;
    }

    private static string CurrentName()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // A user with no SID contributes an empty string to the name.
        return SingleInstanceProtocol.Name(identity.User?.Value ?? "", AppPaths.Home);
    }

    /// <summary>
    /// Skapar pipeservern med en DACL som bara ger den aktuella användaren åtkomst.
    /// </summary>
    private NamedPipeServerStream CreateServer()
    {
        // The only access rule added is for the current user's SID.
        PipeSecurity security = new PipeSecurity();
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            security.AddAccessRule(new PipeAccessRule(
                identity.User!,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
        // With one server instance allowed, the listener serves one client and the loop then
        // creates a fresh one.
        return NamedPipeServerStreamAcl.Create(
            _name, PipeDirection.In, maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Byte, options: PipeOptions.Asynchronous,
            inBufferSize: 0, outBufferSize: 0, pipeSecurity: security);
    }

    /// <summary>
    /// Förvärvar enkelinstansen. Returnerar null om en annan instans redan kör; då har
    /// import-id:t vidarebefordrats till den.
    /// </summary>
    public static SingleInstance? TryAcquire(string importId)
    {
        var name = CurrentName();
        bool admin;
        using (WindowsIdentity cur = WindowsIdentity.GetCurrent())
            admin = new WindowsPrincipal(cur).IsInRole(WindowsBuiltInRole.Administrator);

        Mutex mutex;
        try
        {
            // If the mutex cannot be opened, another instance is assumed to own it and the id is
            // forwarded.
            mutex = new Mutex(initiallyOwned: false, "Local\\" + name);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            Forward(name, importId);
            return null;
        }

        bool acquired;
        try
        {
            // Administrators wait up to 10 seconds for the mutex; other users do not wait.
            acquired = mutex.WaitOne(admin ? 10_000 : 0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this thread, so it counts as success.
            acquired = true;
        }

        if (!acquired)
        {
            mutex.Dispose();
            Forward(name, importId);
            return null;
        }

        var inst = new SingleInstance(mutex, name) { _owned = true };
        inst.StartServer();
        return inst;
    }

    /// <summary>
    /// Stoppar pipeservern och släpper mutexet.
    /// </summary>
    public void Release()
    {
        // Cancels the server loop even when the mutex is not owned.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { } // redan disposad
        if (!_owned)
            return;

        _owned = false;
        try
        {
            // ReleaseMutex must run on the thread that called WaitOne; otherwise it throws
            // ApplicationException, which is swallowed, and the handle is still disposed.
            _mutex.ReleaseMutex();
        }
        catch (Exception ex) when (ex is ApplicationException or ObjectDisposedException)
        { }
        _mutex.Dispose();
    }

    /// <summary>
    /// Best effort: if no server accepts within 2 seconds, or any step throws, the id is silently
    /// dropped.
    /// </summary>
    private static void Forward(string name, string importId)
    {
        try
        {
            using NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
            pipe.Connect(2000);
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(SingleInstanceProtocol.Encode(importId));
            pipe.Write(payload, 0, payload.Length);
            pipe.Flush();
        }
        catch (Exception)
        {
        }
    }

    private void StartServer()
    {
        // Fire-and-forget; the loop catches its own exceptions.
        _ = Task.Run(TrainerPipeServer);
    }

    private async Task TrainerPipeServer()
    {
        var cancel = _cts.Token;
        while (!cancel.IsCancellationRequested)
        {
            bool failed = false;
            try
            {
                await using NamedPipeServerStream server = CreateServer();
                await server.WaitForConnectionAsync(cancel).ConfigureAwait(false);

                // One byte beyond the 64-byte limit, so an oversized message is detected: 65 bytes
                // read gives total 65 and the message is discarded.
                byte[] payload = new byte[65];
                int total = 0;
                using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // The client gets 2 seconds to send everything; Release cancels this window as
                // well.
                window.CancelAfter(2000);
                int n;
                // Reads until the buffer is full or the client closes its end, which makes
                // ReadAsync return 0.
                while (total < payload.Length && (n = await server.ReadAsync(payload.AsMemory(total), window.Token).ConfigureAwait(false)) > 0)
                    total += n;
                if (total <= 64 && SingleInstanceProtocol.TryDecode(System.Text.Encoding.UTF8.GetString(payload, 0, total), out string? id))
                    Dispatch(id);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Only cancellation from Release exits here; a 2-second read timeout fails the
                // filter, reaches the general catch and waits 500 ms before retrying.
                break;
            }
            catch (Exception)
            {
                failed = true;
            }

            // After a served client the next listener is created immediately.
            if (!failed)
                continue;

            // Efter ett fel: vänta en stund innan servern skapas igen.
            try
            {
                await Task.Delay(500, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static void Dispatch(string importId)
    {
        // Marshals to the UI thread; without a running Application the id is dropped.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // Before the main window has loaded, the id is discarded.
                if (Application.Current?.MainWindow is not MainWindow window || !window.IsLoaded)
                    return;

                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();

                // Ids that fail IsCatalogId only bring the window forward.
                if (importId != null && CatalogKeys.IsCatalogId(importId))
                    window.HandleImportLink(importId);
            }
            catch (Exception)
            { }
        });
    }
}
