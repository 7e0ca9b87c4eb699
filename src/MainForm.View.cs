namespace FennoVo;

internal sealed partial class MainForm
{
    #region Outbound session

    /// <summary>
    /// Runs one outbound session. A first connection that fails ends with its error; once a session
    /// was established, a drop suspends the viewer window and the session is resumed with its token
    /// for as long as the host keeps the grant (two minutes, five after a restart notice).
    /// </summary>
    private async Task View(OutboundSession outbound, CancellationToken ct)
    {
        var attempt = new ViewerAttempt { ct = ct, owner = this, outbound = outbound, request = outbound.Request, resume = "" };
        try
        {
            while (true)
            {
                try
                {
                    await attempt.Connect();
                    return;
                }
                catch (Exception) when (ct.IsCancellationRequested || attempt.closedByOperator)
                {
                    throw new OperationCanceledException(ct);
                }
                catch (Exception e) when (attempt.viewer is { IsDisposed: false } viewer && attempt.resume.Length > 0)
                {
                    attempt.retryUntil ??= DateTimeOffset.UtcNow.AddMinutes(attempt.restarting ? 5 : 2);
                    if (DateTimeOffset.UtcNow >= attempt.retryUntil) throw;
                    viewer.Suspend("Conexão interrompida. Reconectando… · " + e.GetBaseException().Message);
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
            }
        }
        finally
        {
            if (attempt.viewer is { IsDisposed: false } open) open.Close();
        }
    }

    #endregion
}
