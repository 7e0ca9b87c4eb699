/*
 * Opens an authenticated tunnel through the relay over a WebSocket. After connecting, the client
 * reads a challenge and signs a string binding the nonce, its role, the target ID and the session
 * certificate. It then receives its assigned ID and waits for a "paired" status before returning
 * the socket wrapped as a Stream. Messages are JSON text read by ReadJson, which turns a server
 * "error" property into an IOException. The connect, challenge and registration steps share a
 * 20-second limit, and any failure disposes the socket before rethrowing.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace FennoVo;

internal static class Relay
{
	private static async Task<JsonDocument> ReadJson(ClientWebSocket ws, CancellationToken ct)
	{
		using var bytes = new MemoryStream();
		var buffer = new byte[4096];
		WebSocketReceiveResult result;
		do
		{
			result = await ws.ReceiveAsync(buffer, ct);
			// A message must be text and total no more than 16384 bytes across its fragments;
			// binary or larger input is rejected.
			if (result.MessageType != WebSocketMessageType.Text || bytes.Length + result.Count > 16384) throw new IOException("Resposta inválida do servidor.");
			bytes.Write(buffer, 0, result.Count);
		} while (!result.EndOfMessage);
		var document = JsonDocument.Parse(bytes.ToArray());
		if (document.RootElement.TryGetProperty("error", out var error))
		{
			var message = error.GetString();
			document.Dispose();
			throw new IOException(message);
		}
		return document;
	}

	public static async Task<Stream> Open(string address, DeviceIdentity device, bool host, string target, Action<string> registered, CancellationToken ct, Action<string>? peerId = null, string? testCertificateHash = null, string sessionCertificate = "", Action<string>? peerCertificate = null)
	{
		if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeWss) throw new IOException("Use um endereço wss:// com certificado válido.");
		var ws = new ClientWebSocket();
		if (testCertificateHash is not null)
		{
			// A pinned test hash bypasses any proxy, is allowed only for loopback addresses, and
			// accepts the server certificate only when its fingerprint matches the hash.
			ws.Options.Proxy = null;
			if (!uri.IsLoopback) throw new IOException("Certificado de teste permitido apenas no loopback.");
			ws.Options.RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null && Security.Fingerprint(cert) == testCertificateHash;
		}
		ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
		ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(30);
		try {
			using var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct);
			handshake.CancelAfter(TimeSpan.FromSeconds(20));
			await ws.ConnectAsync(uri, handshake.Token);
			using var challenge = await ReadJson(ws, handshake.Token);
			var nonce = Convert.FromBase64String(challenge.RootElement.GetProperty("challenge").GetString()!);
			var role = host ? "host" : "viewer";
			// Hosts send an empty target, while viewer targets lose dashes and spaces and are
			// uppercased, so "1 796-771 925" becomes "1796771925".
			var targetId = host ? "" : target.Replace("-", "").Replace(" ", "").ToUpperInvariant();
			// The nonce is re-encoded to base64 and joined with '|', for example
			// "<nonce>|viewer|1796771925|" when no session certificate is given; the server
			// presumably verifies the signature over this same string.
			var bound = Encoding.UTF8.GetBytes(Convert.ToBase64String(nonce) + "|" + role + "|" + targetId + "|" + sessionCertificate);
			var response = JsonSerializer.SerializeToUtf8Bytes(new{publicKey=device.PublicKey,signature=device.Sign(bound),role,target=targetId,certificate=sessionCertificate});
			await ws.SendAsync(response, WebSocketMessageType.Text, true, handshake.Token);
			using var welcome = await ReadJson(ws, handshake.Token);
			// Registered throws on a malformed ID, which also tears the socket down through the
			// catch below.
			device.Registered(welcome.RootElement.GetProperty("id").GetString()!);
			registered(device.Id);
			// Waiting for a peer uses only the caller's token, so a host may wait indefinitely
			// past the 20-second handshake limit.
			using var status = await ReadJson(ws, ct);
			if (status.RootElement.GetProperty("state").GetString() != "paired") throw new IOException("Servidor não confirmou a conexão.");
			peerId?.Invoke(status.RootElement.GetProperty("peer").GetString()!);
			// A missing or null certificate property is reported as an empty string.
			peerCertificate?.Invoke(status.RootElement.TryGetProperty("certificate", out var certificate) ? certificate.GetString() ?? "" : "");
			// The socket is handed over to the returned stream, so the catch disposes it only on
			// failure.
			return new WebSocketStream(ws);
		} catch {
			ws.Dispose();
			throw;
		}
	}
}
