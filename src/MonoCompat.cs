using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace System.Runtime.CompilerServices
{
    /// <summary>Needed by the compiler for records and init accessors on .NET Framework.</summary>
    internal static class IsExternalInit { }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace FennoVo
{
    /// <summary>
    /// Members of newer .NET that Mono 6.8 lacks, with the behaviour their names promise; each binds
    /// where the code calls the newer API, so the calling lines stay as written.
    /// </summary>
    internal static class MonoCompat
    {
        private static readonly ConditionalWeakTable<ClientWebSocketOptions, StrongBox<TimeSpan>> keepAliveTimeouts = new();
        private static readonly ConditionalWeakTable<TextBox, Label> placeholders = new();

        /// <summary>Makes RSA.Create return a key that imports and exports PKCS#8 and SubjectPublicKeyInfo.</summary>
        [ModuleInitializer]
        internal static void Register() =>
            CryptoConfig.AddAlgorithm(typeof(PortableRsa), "RSA", "System.Security.Cryptography.RSA");

        extension(Convert)
        {
            public static string ToHexString(ReadOnlySpan<byte> span)
            {
                var bytes = span.ToArray();
                var text = new char[bytes.Length * 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    text[2 * i] = "0123456789ABCDEF"[bytes[i] >> 4];
                    text[2 * i + 1] = "0123456789ABCDEF"[bytes[i] & 15];
                }
                return new string(text);
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var random = RandomNumberGenerator.Create();
                random.GetBytes(bytes);
                return bytes;
            }
        }

        extension(char)
        {
            public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        }

        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Replace(sourceFileName, destFileName, null);
                else File.Move(sourceFileName, destFileName);
            }
        }

        extension(Stopwatch)
        {
            public static TimeSpan GetElapsedTime(long startingTimestamp) =>
                TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - startingTimestamp) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
        }

        extension(Uri)
        {
            public static string UriSchemeWss => "wss";
        }

        extension(Stream stream)
        {
            public async Task ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken = default)
            {
                for (int read = 0; read < buffer.Length;)
                {
                    int n = await stream.ReadAsync(buffer, read, buffer.Length - read, cancellationToken);
                    if (n == 0) throw new EndOfStreamException();
                    read += n;
                }
            }
        }

        extension(Task task)
        {
            public async Task WaitAsync(CancellationToken cancellationToken)
            {
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (cancellationToken.Register(() => cancelled.TrySetCanceled(cancellationToken)))
                    await await Task.WhenAny(task, cancelled.Task);
            }
        }

        extension<T>(Task<T> task)
        {
            public async Task<T> WaitAsync(CancellationToken cancellationToken)
            {
                await ((Task)task).WaitAsync(cancellationToken);
                return await task;
            }
        }

        extension(TcpClient client)
        {
            public async Task ConnectAsync(IPAddress address, int port, CancellationToken cancellationToken)
            {
                // Closing the socket is the only way to stop a pending connect on this runtime.
                using (cancellationToken.Register(client.Dispose))
                    try { await client.ConnectAsync(address, port); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
            }
        }

        extension(TcpListener listener)
        {
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
            {
                using (cancellationToken.Register(listener.Stop))
                    try { return await listener.AcceptTcpClientAsync(); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
            }
        }

        extension(ClientWebSocketOptions options)
        {
            /// <summary>How long a relay connection may stay silent after a keep-alive interval before it is dropped; WebSocketStream enforces it.</summary>
            public TimeSpan KeepAliveTimeout
            {
                get => keepAliveTimeouts.TryGetValue(options, out var value) ? value.Value : Timeout.InfiniteTimeSpan;
                set => keepAliveTimeouts.AddOrUpdate(options, new StrongBox<TimeSpan>(value));
            }
        }

        extension(RSA rsa)
        {
            public string ExportSubjectPublicKeyInfoPem() =>
                "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo(), Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n-----END PUBLIC KEY-----";

            public void ImportFromPem(string input)
            {
                const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
                int start = input.IndexOf(begin, StringComparison.Ordinal), stop = input.IndexOf(end, StringComparison.Ordinal);
                if (start < 0 || stop < start) throw new ArgumentException("No supported key was found in the PEM text.", nameof(input));
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(input.Substring(start + begin.Length, stop - start - begin.Length)), out _);
            }
        }

        extension(Clipboard)
        {
            /// <summary>
            /// The files on the clipboard. For files another program copied (a text/uri-list), Mono's
            /// GetFileDropList is null and GetText holds their file:// lines.
            /// </summary>
            public static string[] GetFileDropPaths() =>
                Clipboard.GetFileDropList()?.Cast<string>().ToArray()
                ?? Clipboard.GetText().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => line.StartsWith("file://", StringComparison.Ordinal)).Select(line => new Uri(line).LocalPath).ToArray();
        }

        extension(TextBox box)
        {
            /// <summary>Grey text shown over an empty box that does not have the focus.</summary>
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var label) ? label.Text : "";
                set
                {
                    if (!placeholders.TryGetValue(box, out var label))
                    {
                        label = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new(2, 1), Cursor = Cursors.IBeam };
                        label.Click += (_, _) => box.Focus();
                        void Update() => label.Visible = box.TextLength == 0 && !box.Focused;
                        box.TextChanged += (_, _) => Update(); box.GotFocus += (_, _) => Update(); box.LostFocus += (_, _) => Update();
                        box.FontChanged += (_, _) => label.Font = box.Font;
                        box.Controls.Add(label);
                        placeholders.Add(box, label);
                    }
                    label.Text = value;
                }
            }
        }
    }

    /// <summary>Ticks once every period; a tick missed while nobody waited is delivered at once.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        private readonly CancellationTokenSource disposed = new();
        private long due = Stopwatch.GetTimestamp() + (long)(period.TotalSeconds * Stopwatch.Frequency);

        public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (disposed.IsCancellationRequested) return false;
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, disposed.Token);
            var remaining = TimeSpan.FromSeconds((double)(due - Stopwatch.GetTimestamp()) / Stopwatch.Frequency);
            try { if (remaining > TimeSpan.Zero) await Task.Delay(remaining, wait.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return false; }
            due = Math.Max(due, Stopwatch.GetTimestamp() - 1) + (long)(period.TotalSeconds * Stopwatch.Frequency);
            return true;
        }

        public void Dispose() => disposed.Cancel();
    }

    internal static class X509CertificateLoader
    {
        public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
    }

    internal sealed partial class MainForm
    {
        /// <summary>The display's DPI; X11 keeps it fixed while the program runs, so DpiChanged is never raised.</summary>
        public int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)Math.Round(graphics.DpiX); } }
        public event EventHandler? DpiChanged;
    }
}
