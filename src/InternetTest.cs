/*
 * Runs an end-to-end check against a live relay, using throwaway identities in a fresh temporary
 * folder and one shared 45-second cancellation budget. Each step throws on failure and otherwise
 * appends a PASS line, so relay-test.txt is written only when every step has passed. It covers key
 * persistence, rejection of a duplicate host, pairing, pinned end-to-end TLS through the tunnel,
 * password checks, a large frame, a reverse control message, a second concurrent tunnel and
 * refusal of an unknown ID. An outerFingerprint of "SYSTEM" keeps normal certificate validation;
 * any other value is passed to Relay.Open as the pinned test certificate hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace FennoVo;

internal static class InternetTest
{
	public static async Task Run(string url, string outerFingerprint)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
		var checks = new List<string>();
		var temp = Path.Combine(Path.GetTempPath(), "MasterRemoteRelayTest-" + Guid.NewGuid().ToString("N"));
		using var host = new DeviceIdentity(Path.Combine(temp, "host"));
		using var viewer = new DeviceIdentity(Path.Combine(temp, "viewer"));
		// Reopening the same folder must load the same stored key and therefore report the same ID
		// and public key.
		using (var reopened = new DeviceIdentity(Path.Combine(temp, "host"))) if (reopened.Id != host.Id || reopened.PublicKey != host.PublicKey) throw new Exception("Identidade mudou ao reabrir");
		checks.Add("PASS identidade e chave persistem ao reabrir");
		// RunContinuationsAsynchronously stops the registration callback, which runs inside
		// Relay.Open, from running the awaiting test code inline.
		var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
		using var cert = Security.Certificate(false);
		var advertised="";
		var hostTask = Relay.Open(url, host, true, "", id => ready.TrySetResult(id), timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint, Security.Fingerprint(cert));
		// The host's Open completes only after pairing, so the test waits for either the
		// registration callback or an early end of the task. Awaiting a task that has already
		// completed rethrows its failure.
		await Task.WhenAny(ready.Task, hostTask).WaitAsync(timeout.Token);
		if (hostTask.IsCompleted) await hostTask;
		var hostId = await ready.Task.WaitAsync(timeout.Token);
		// While the first host is still waiting, a second host using the same identity must be
		// refused with an IOException.
		bool duplicateRejected=false; try { using var _=await Relay.Open(url,host,true,"", _=>{}, timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint); } catch (IOException) { duplicateRejected=true; } if(!duplicateRejected) throw new Exception("Dois anfitriões aceitaram o mesmo ID"); checks.Add("PASS anfitrião duplicado rejeitado");
		// The last callback captures the certificate fingerprint that the relay forwards from the
		// host's registration.
		var clientStream = await Relay.Open(url, viewer, false, hostId, _ => {}, timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint, "", p=>advertised=p);
		try
		{
			var hostStream = await hostTask;
			try
			{
				if (host.Id == viewer.Id) throw new Exception("IDs repetidos");
				checks.Add("PASS pareamento entre IDs distintos por WSS");
				if(advertised!=Security.Fingerprint(cert)) throw new Exception("Identidade TLS automática divergente");
				checks.Add("PASS identidade TLS recebida do registro autenticado");

				using var hostTls = new SslStream(hostStream, false);
				// The viewer accepts the host only when the certificate fingerprint matches, and
				// that callback decides acceptance in place of chain validation.
				using var viewerTls = new SslStream(clientStream, false, (_,remote,_,_) => remote is not null && Security.Fingerprint(remote) == Security.Fingerprint(cert));
				// The server handshake is started but not awaited, so both sides negotiate at the
				// same time; each side waits on the other, so awaiting one before starting the
				// other would stall until the timeout.
				var serverAuth = hostTls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions{ServerCertificate=cert,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13}, timeout.Token);
				await viewerTls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost="FennoVo",EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13}, timeout.Token);
				await serverAuth;
				checks.Add("PASS TLS ponta a ponta atravessa o relay");
				using var hostWire = new Wire(hostTls);
				using var viewerWire = new Wire(viewerTls);
				var settings = Security.Create("Senha-internet-123456");
				await viewerWire.Text(1, "incorreta", timeout.Token);
				// A wrong password must fail Security.Verify and the correct one must pass, both
				// sent as type-1 text through the tunnel.
				var wrong=await hostWire.Read(timeout.Token); if(Security.Verify(settings,Encoding.UTF8.GetString(wrong.Payload))) throw new Exception("Senha incorreta aceita");
				await viewerWire.Text(1,"Senha-internet-123456",timeout.Token);
				var correct=await hostWire.Read(timeout.Token); if(!Security.Verify(settings,Encoding.UTF8.GetString(correct.Payload))) throw new Exception("Senha correta rejeitada");
				checks.Add("PASS autenticação por senha dentro do túnel");
				var frame=RandomNumberGenerator.GetBytes(250000);
				// The send is started before the read and awaited afterwards, because 250000 bytes
				// may not fit in transport buffers until the viewer drains them.
				var send=hostWire.Send(3,frame,timeout.Token);
				var received=await viewerWire.Read(timeout.Token);
				await send;
				if(received.Type!=3 || !received.Payload.SequenceEqual(frame)) throw new Exception("Quadro fragmentado corrompido");
				checks.Add("PASS quadro de 250 KB preservado pelo relay");
				await viewerWire.Text(4,"RELEASE",timeout.Token);
				var control=await hostWire.Read(timeout.Token);
				if(control.Type!=4 || Encoding.UTF8.GetString(control.Payload)!="RELEASE") throw new Exception("Comando perdido");
				checks.Add("PASS caminho de controle reverso sem injetar entrada");
				{
					// A second host with its own identity pairs with the same viewer identity and
					// exchanges three raw bytes. When this block ends, both of its streams and its
					// identity are disposed.
					using var otherHost = new DeviceIdentity(Path.Combine(temp,"host-second"));
					var secondReady = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
					var secondHostTask=Relay.Open(url,otherHost,true,"",id=>secondReady.TrySetResult(id),timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint); await Task.WhenAny(secondReady.Task,secondHostTask).WaitAsync(timeout.Token); if(secondHostTask.IsCompleted) await secondHostTask; var secondHostId=await secondReady.Task.WaitAsync(timeout.Token);
					using var secondViewer=await Relay.Open(url,viewer,false,secondHostId,_=>{},timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint);
					using var secondHost=await secondHostTask;
					var marker=new byte[]{5,13,21}; await secondViewer.WriteAsync(marker,timeout.Token); var secondReceived=new byte[marker.Length]; await secondHost.ReadExactlyAsync(secondReceived,timeout.Token); if(!secondReceived.SequenceEqual(marker)) throw new Exception("Segundo destino recebeu tráfego incorreto");
				}
				// After the second tunnel is closed, the first tunnel must still carry a control
				// message.
				await viewerWire.Text(4,"RELEASE",timeout.Token); var firstAfter=await hostWire.Read(timeout.Token); if(firstAfter.Type!=4 || Encoding.UTF8.GetString(firstAfter.Payload)!="RELEASE") throw new Exception("Fechar o segundo túnel afetou o primeiro");
				checks.Add("PASS dois destinos simultâneos com o mesmo operador e encerramento independente");
				// The string of 32 'F' characters has a valid legacy ID shape but is not
				// registered. Either a server error, which ReadJson raises as IOException, or a
				// socket failure counts as a refusal.
				bool offline = false; try { using var missing = await Relay.Open(url, viewer, false, new string('F',32), _ => { }, timeout.Token, null, outerFingerprint == "SYSTEM" ? null : outerFingerprint); }
				catch (Exception ex) when (ex is IOException or WebSocketException) { offline = true; }
				if (!offline) throw new Exception("ID ausente foi aceito");
				checks.Add("PASS ID indisponível recusado");
			}
			finally { hostStream.Dispose(); }
		}
		finally { clientStream.Dispose(); }
		File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "relay-test.txt"), checks);
	}
}
