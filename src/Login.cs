/*
 * Defines the records for access requests, sessions, monitors and remote file listings, and
 * ResumeAccess, which hands out one-time tokens that let the same requester resume a session. A
 * grant stays in memory until it is consumed or revoked, or until it expires after End sets an
 * expiry. Restart first writes an encrypted copy of the grant to disk and then reboots Windows, so
 * Consume can still find the grant after the restart. Consume checks the disk copy before the
 * in-memory one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FennoVo;

internal sealed record AccessRequest(string Password, string Resume);

internal sealed record MonitorDescription(string Name, int Width, int Height);

internal sealed record SessionDetails(AccessRights Rights, string Resume, MonitorDescription[] Monitors);

internal sealed record ResumeGrant(string Token, string Requester, AccessRights Rights, DateTimeOffset Expires);

internal sealed class ResumeAccess
{
    private ResumeGrant? current;

    private static string FileName => Path.Combine(Security.Folder, "restart-session.dat");

    public ResumeGrant Issue(string requester, AccessRights rights)
    {
        // The token is 32 random bytes in hex, so it is 64 characters long, which is why Consume
        // rejects any other length. With a MaxValue expiry the grant stays valid until End or
        // Revoke.
        current = new ResumeGrant(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), requester, rights,
            DateTimeOffset.MaxValue);
        return current;
    }

    public ResumeGrant? Consume(string token, string requester)
    {
        if (token.Length != 64)
            return null;

        ResumeGrant? stored = null;
        // A missing, unreadable, undecryptable or malformed file counts as no saved grant.
        try
        {
            if (File.Exists(FileName))
                stored = JsonSerializer.Deserialize<ResumeGrant>(
                    ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException
                                          or UnauthorizedAccessException)
        {
        }

        // A matching saved grant wins, and its file is deleted so the same token cannot be used
        // twice.
        if (Matches(stored))
        {
            File.Delete(FileName);
            current = null;
            return stored;
        }

        if (!Matches(current))
            return null;

        var grant = current;
        current = null;
        return grant;

        // Requester and expiry must match, and the tokens are compared in fixed time.
        bool Matches(ResumeGrant? grant) =>
            grant != null && grant.Requester == requester && grant.Expires > DateTimeOffset.UtcNow &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(grant.Token),
                Encoding.UTF8.GetBytes(token));
    }

    public void End()
    {
        // After the session ends, the grant stays usable for two more minutes.
        if (current != null)
            current = current with { Expires = DateTimeOffset.UtcNow.AddMinutes(2) };
    }

    public void Revoke()
    {
        current = null;
    }

    public static void Restart(ResumeGrant grant)
    {
        if (!ServiceAgent.Enabled)
            throw new IOException("Reiniciar e reconectar exige o serviço Windows instalado.");

        Directory.CreateDirectory(Security.Folder);
        // Only the disk copy gets the five-minute expiry.
        var saved = grant with { Expires = DateTimeOffset.UtcNow.AddMinutes(5) };
        File.WriteAllBytes(FileName,
            ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(saved), null, DataProtectionScope.CurrentUser));
        try
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(start);
            // The call throws if shutdown.exe fails to start, runs longer than five seconds or
            // returns a nonzero exit code.
            if (process == null || !process.WaitForExit(5000) || process.ExitCode != 0)
                throw new IOException("O Windows recusou o reinício.");
        }
        catch
        {
            // Removes the saved grant so that no resume token outlives a restart that did not
            // happen.
            File.Delete(FileName);
            throw;
        }
    }
}

internal sealed record RemoteFile(string Name, bool Folder, long Length);

internal sealed record RemoteDirectory(string Path, RemoteFile[] Items);

internal sealed record DownloadRequest(string Folder, string[] Names);
