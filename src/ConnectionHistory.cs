/*
 * Keeps the saved destinations and user folders in a JSON file under Security.Folder. Read loads
 * that file directly. Update serializes changes across processes: it takes a named mutex, rereads
 * the file, applies the caller's change, writes a temporary file and moves it over the original.
 * Remember is one such change, which records or refreshes a destination by its key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FennoVo;

/// <summary>A type-safe user-created folder for saved remote destinations.</summary>
internal sealed record ConnectionGroup(Guid Id, string Name);

/// <summary>One WelveRel destination the user connected to; never includes a password.</summary>
internal sealed record SavedConnection(bool Internet, string Relay, string Target, int Port,
    string Name, Guid? Group, DateTimeOffset LastConnected)
{
    /// <summary>
    /// JsonIgnore keeps this computed destination out of the saved JSON; it is rebuilt from the
    /// stored fields, with an empty final argument, on every access.
    /// </summary>
    [JsonIgnore]
    public RemoteDestination Destination => new(Internet, Relay, Target, Port, "");
    /// <summary>
    /// Unnamed entries show only the destination display text; named ones show the name first.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name)
        ? Destination.Display : $"{Name}  ·  {Destination.Display}";
}

internal sealed record ConnectionHistory(List<ConnectionGroup> Groups, List<SavedConnection> Entries)
{
    private static string HistoryPath => Path.Combine(Security.Folder, "connections.json");

    /// <summary>Reads a valid history, or an empty valid one.</summary>
    public static ConnectionHistory Read()
    {
        string path = HistoryPath;
        // A missing file is not an error: it yields empty group and entry lists.
        if (!File.Exists(path)) return new([], []);
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // A file holding the JSON literal null deserializes to null and is reported as an
        // IOException.
        return JsonSerializer.Deserialize<ConnectionHistory>(stream)
            ?? throw new IOException("Histórico de conexões inválido.");
    }

    /// <summary>Moves the shared history through one current-host, durable, atomic transaction.</summary>
    public static void Update(Action<ConnectionHistory> change)
    {
        string path = HistoryPath;
        // The mutex name comes from a SHA-256 hash of the uppercased path, so every process using
        // the same history file contends for the same lock, whatever the path's casing.
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
        using Mutex exclusive = new(false, @"Local\MasterRemote.History." + name);
        // Waits at most 500 ms, then gives up with an IOException.
        try { if (!exclusive.WaitOne(500)) throw new IOException("Histórico ocupado. Tente novamente."); }
        catch (AbandonedMutexException) { /* prior owner exited; we now own the mutex */ }
        try
        {
            // Rereading inside the lock means the change applies to the latest saved state, not to
            // a copy a caller may have read earlier.
            ConnectionHistory history = Read();
            change(history);
            Directory.CreateDirectory(Security.Folder);
            // The temp name is unique per call; the finally below deletes it, which removes a
            // leftover file if writing or moving failed.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream create = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(create, history);
                    // Flush(true) pushes the data to disk before the move, so the renamed file is
                    // complete.
                    create.Flush(true);
                }
                // Replaces the history by renaming the finished temp file over it instead of
                // writing into it in place.
                File.Move(temp, path, overwrite: true);
            }
            finally { File.Delete(temp); }
        }
        finally { exclusive.ReleaseMutex(); }
    }

    /// <summary>Remembers a successfully used destination; a known destination is updated, not duplicated.</summary>
    public static void Remember(RemoteDestination request) => Update(history =>
    {
        // Entries are matched by Destination.Key. A new one starts with no name and no group; an
        // existing one keeps its name and group and only gets the new time.
        int existing = history.Entries.FindIndex(item => item.Destination.Key == request.Key);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (existing < 0) history.Entries.Add(new(request.Internet, request.Relay, request.Target, request.Port, "", null, now));
        else history.Entries[existing] = history.Entries[existing] with { LastConnected = now };
    });
}
