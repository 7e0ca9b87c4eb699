namespace FennoVo;

/// <summary>
/// Runs one download at a time with its own cancellation linked to the session, so ending the
/// session cancels it too.
/// </summary>
internal sealed class DownloadWorker : IDisposable
{
    private CancellationTokenSource? source;
    public Task Completion { get; private set; } = Task.CompletedTask;
    public void Start(CancellationToken session, Func<CancellationToken, Task> work)
    {
        if (!Completion.IsCompleted) throw new IOException("Já existe um download em andamento.");
        // The previous source is disposed only after its work has completed.
        source?.Dispose();
        source = CancellationTokenSource.CreateLinkedTokenSource(session);
        Completion = work(source.Token);
    }
    public void Cancel() => source?.Cancel();
    public void Dispose() => source?.Dispose();
}
