using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FennoVo;

/// <summary>
/// Maps slash-separated paths onto the machine's shared documents folder and sends batches of files
/// over the wire.
/// </summary>
internal static class RemoteFiles
{
    /// <summary>
    /// Each segment is checked before it is joined, and each joined step must already exist. An
    /// empty relative string yields the documents folder itself.
    /// </summary>
    public static string Resolve(string relative)
    {
        string? documents = PublicDocuments;
        if (string.IsNullOrEmpty(documents) || relative.Length > 1000)
            throw new IOException("Documentos Públicos indisponível.");
        string path = documents;
        if (relative.Length == 0) return path;
        foreach (string part in relative.Split('/'))
        {
            // Rejects empty, dot and dot-dot segments, trailing dots or spaces, and invalid
            // characters, so a segment cannot climb out of the documents folder or name something
            // Windows would rename.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("Caminho remoto inválido.");
            path = Path.Combine(path, part);
            // Checked after every step so no link or junction inside the folder is followed. A
            // missing segment makes GetAttributes throw here.
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Atalhos e redirecionamentos não estão disponíveis.");
        }
        return path;
    }
    /// <summary>
    /// Windows' Public Documents; where the system has none (Mono on Linux), the user's Public
    /// folder stands for it.
    /// </summary>
    public static string PublicDocuments => Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) is { Length: > 0 } documents
        ? documents : Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Public")).FullName;
    public static RemoteDirectory Browse(string relative) => IncomingFiles.AsDesktopUser(() =>
    {
        // Take runs before the sort, so with more than 150 entries the listing keeps the first 150
        // in enumeration order. Folders then come first, with names sorted case-insensitively.
        var items = new DirectoryInfo(Resolve(relative)).EnumerateFileSystemInfos()
            .Where(item => !item.Attributes.HasFlag(FileAttributes.ReparsePoint)).Take(150)
            .Select(item => new RemoteFile(item.Name, item is DirectoryInfo, item is FileInfo file ? file.Length : 0))
            .OrderByDescending(item => item.Folder).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        return new RemoteDirectory(relative, items);
    });
    /// <summary>
    /// ct stops only this transfer, while session ends the whole connection. The order on the wire
    /// is FileStart, then FileBegin, chunks and FileEnd for each file, then FileDone, or FileAbort
    /// on failure.
    /// </summary>
    public static async Task Send(Wire wire, IReadOnlyList<string> paths, string destination, Func<string, FileStream> open,
        Action<string>? progress, CancellationToken ct, CancellationToken session, bool paste = false)
    {
        bool started = false;
        try
        {
            // The message text matches MaxFiles of 100.
            if (paths.Count == 0 || paths.Count > IncomingFiles.MaxFiles)
                throw new IOException("Selecione de 1 a 100 arquivos.");
            ct.ThrowIfCancellationRequested();
            await wire.Text(WireType.FileStart, destination, session);
            started = true;
            byte[] chunk = new byte[IncomingFiles.ChunkSize];
            long total = 0;
            foreach (string path in paths)
            {
                using FileStream source = open(path);
                var length = source.Length;
                // Compared by subtraction so total plus length cannot overflow. With the 512 MB
                // limit, files of 300 MB and 250 MB fail on the second one.
                if (length > IncomingFiles.MaxBytes - total)
                    throw new IOException("O limite por transferência é de " + IncomingFiles.MaxBytes / 1024 / 1024 + " MB.");
                total += length;
                var header = new TransferHeader(Path.GetFileName(path), length);
                await wire.Send(WireType.FileBegin, JsonSerializer.SerializeToUtf8Bytes(header), session);
                long sent = 0;
                while (await source.ReadAsync(chunk, ct) is int n and > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only a short final read is copied into a trimmed array; full reads send the
                    // shared buffer.
                    await wire.Send(WireType.FileChunk, n == chunk.Length ? chunk : chunk[..n], session);
                    sent += n;
                    progress?.Invoke($"Enviando {Path.GetFileName(path)} · {sent:N0}/{length:N0} bytes");
                }
                await wire.Send(WireType.FileEnd, [], session);
            }
            ct.ThrowIfCancellationRequested();
            await wire.Text(WireType.FileDone, paste ? "PASTE" : "", session);
        }
        catch
        {
            // Abort is sent only if the receiver was told a batch began and the connection is
            // still up. A failed abort is swallowed so the original exception is rethrown.
            if (started && !session.IsCancellationRequested)
                try { await wire.Send(WireType.FileAbort, [], session); } catch { }
            throw;
        }
    }
}

internal sealed record TransferHeader(string Name, long Length);
/// <summary>
/// Receiving side: Begin, then Start, Write and End for each file, then Complete. Dispose removes a
/// half-written file and an empty folder it created.
/// </summary>
internal sealed class IncomingFiles : IDisposable
{
    public const int ChunkSize = 65536, MaxFiles = 100;
    /// <summary>
    /// That is 536,870,912 bytes across the whole batch, not per file.
    /// </summary>
    public const long MaxBytes = 512 * 1024 * 1024;
    private readonly System.Collections.Specialized.StringCollection paths = [];
    private readonly string? destination;
    private string? folder, partial, final;
    private FileStream? output;
    private long remaining, total;
    private bool ownsFolder;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token);

    public IncomingFiles(string? destination = null) => this.destination = destination;
    /// <summary>
    /// When the service agent is enabled, runs action as the user of this process's session, so
    /// files are created and read with that user's rights; otherwise it runs directly.
    /// </summary>
    public static T AsDesktopUser<T>(Func<T> action)
    {
        if (!ServiceAgent.Enabled) return action();
        if (!WTSQueryUserToken((uint)Process.GetCurrentProcess().SessionId, out var token))
            throw new IOException("A transferência precisa de um usuário conectado no destino.", new System.ComponentModel.Win32Exception());
        using (token)
            return WindowsIdentity.RunImpersonated(token, action);
    }
    public void Begin(string? remoteFolder = null, bool exact = false)
    {
        if (folder != null) throw new IOException("Já existe uma transferência em andamento.");
        // Only an auto-created folder is owned, and only owned folders are removed on Dispose.
        ownsFolder = !exact && remoteFolder == null;
        folder = AsDesktopUser(() =>
        {
            string? documents = destination ?? RemoteFiles.PublicDocuments;
            if (string.IsNullOrEmpty(documents)) throw new IOException("Documentos Públicos indisponível.");
            if (remoteFolder != null) return RemoteFiles.Resolve(remoteFolder);
            if (exact) return documents;
            // Twelve hex characters of a new GUID keep separate batches in separate folders.
            string name = "MasterRemote-" + Guid.NewGuid().ToString("N")[..12];
            return Directory.CreateDirectory(Path.Combine(documents, name)).FullName;
        });
    }
    public void Start(byte[] data)
    {
        // One header at a time; the 1024-byte cap bounds the JSON before it is parsed.
        if (folder == null || output != null || paths.Count >= MaxFiles || data.Length > 1024)
            throw new IOException("Início de arquivo inválido.");
        var header = JsonSerializer.Deserialize<TransferHeader>(data) ?? throw new IOException("Arquivo inválido.");
        string name = header.Name;
        // The GetFileName comparison rejects names that hold directory separators.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 180 || name.EndsWith('.') || name.EndsWith(' ') ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Path.GetFileName(name) != name ||
            header.Length < 0 || header.Length > MaxBytes - total)
            throw new IOException("Nome ou tamanho de arquivo inválido.");
        // Device names are reserved with any extension, so only the part before the first dot
        // counts. For example, "com1.txt" gives "COM1" and is refused.
        string root = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        if (root is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            root.Length == 4 && (root.StartsWith("COM") || root.StartsWith("LPT")) && "0123456789¹²³".Contains(root[3]))
            throw new IOException("Nome reservado pelo Windows.");
        final = Path.Combine(folder, name);
        // Data goes to a randomly named .part file and takes its real name only in End, so an
        // interrupted file never appears under the final name.
        partial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        output = AsDesktopUser(() => new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None));
        remaining = header.Length;
        // total counts declared lengths, so the batch limit holds before any bytes arrive.
        total += header.Length;
    }
    public void Write(byte[] data)
    {
        // Chunks beyond the declared length are refused rather than truncated.
        if (output == null || data.Length == 0 || data.Length > ChunkSize || data.Length > remaining)
            throw new IOException("Bloco de arquivo inválido.");
        output.Write(data);
        remaining -= data.Length;
    }
    public void End()
    {
        if (output == null || remaining != 0)
            throw new IOException("Arquivo incompleto.");
        output.Dispose();
        output = null;
        // File.Move does not overwrite, so an existing file with the same name fails here; Dispose
        // then deletes the .part file.
        AsDesktopUser(() => { File.Move(partial!, final!); return true; });
        paths.Add(final!);
        partial = final = null;
    }
    public (string Folder, System.Collections.Specialized.StringCollection Files) Complete()
    {
        if (folder == null || output != null || paths.Count == 0)
            throw new IOException("Transferência incompleta.");
        // Copied before Reset clears the list.
        var result = (Folder: folder, Files: new System.Collections.Specialized.StringCollection());
        foreach (string path in paths) result.Files.Add(path);
        Reset();
        return result;
    }
    private void Reset()
    {
        folder = partial = final = null;
        paths.Clear();
        total = remaining = 0;
    }
    public void Dispose()
    {
        output?.Dispose(); output = null;
        if (folder != null)
        {
            try
            {
                AsDesktopUser(() =>
                {
                    if (partial != null) File.Delete(partial);
                    // Directory.Delete without recursion fails on a non-empty folder; that and
                    // other IO errors are ignored during cleanup.
                    if (ownsFolder && paths.Count == 0) Directory.Delete(folder);
                    return true;
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Reset();
    }
}
