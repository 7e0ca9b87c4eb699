/*
 * Keeps a per-machine RSA key pair and the device ID used to register with the relay. The
 * constructor loads the key from a file encrypted with DPAPI at machine scope, or creates and
 * saves one. It then derives LegacyId from the public key and prefers an ID stored in device.id
 * when that file exists. Sign proves ownership of the key. Registered checks a server-issued ID
 * and saves it so that later constructions pick it up.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace FennoVo;

internal sealed class DeviceIdentity : IDisposable
{
	private readonly RSA key;
	private readonly string folder;
	public string Id { get; private set; }
	public string LegacyId { get; }

	public static string Display(string id)
	{
		// Only exactly ten ASCII digits are grouped 1-3-3-3, for example "1796771925" becomes "1
		// 796 771 925". Any other ID, including a 32-character hex legacy ID, shows placeholder
		// text instead.
		return id.Length != 10 || !id.All(char.IsAsciiDigit) ? "Registrando ID…" : $"{id[..1]} {id.Substring(1, 3)} {id.Substring(4, 3)} {id[7..]}";
	}

	public string PublicKey => key.ExportSubjectPublicKeyInfoPem();

	public DeviceIdentity(string? testFolder = null)
	{
		folder = testFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoVo");
		Directory.CreateDirectory(folder);
		var path = Path.Combine(folder, "device.key");
		// A fresh 3072-bit key is always generated here, but it is kept only when no key file
		// exists; otherwise the import below replaces it.
		key = RSA.Create(3072);
		// With FileShare.None, another opener of identity.lock fails while this constructor holds
		// it, so two constructions on one folder cannot interleave key creation; the lock is
		// released when the constructor returns.
		using var identityLock = new FileStream(Path.Combine(folder, "identity.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		if (File.Exists(path))
		{
			key.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine), out _);
		}
		else
		{
			var encrypted = ProtectedData.Protect(key.ExportPkcs8PrivateKey(), null, DataProtectionScope.LocalMachine);
			try
			{
				// CreateNew refuses to overwrite, so if device.key appeared meanwhile the catch
				// loads that stored key instead and both instances end up with the same identity.
				// Flush(true) pushes the bytes to disk before the lock is released.
				using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
				file.Write(encrypted);
				file.Flush(true);
			}
			catch (IOException) when (File.Exists(path))
			{
				key.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine), out _);
			}
		}
		// Takes the first 16 bytes of SHA-256 over SubjectPublicKeyInfo, which gives 32 uppercase
		// hex characters tied to the key.
		LegacyId = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()).AsSpan(0, 16));
		Id = File.Exists(Path.Combine(folder, "device.id")) ? File.ReadAllText(Path.Combine(folder, "device.id")).Trim() : LegacyId;
	}

	public string Sign(byte[] challenge) => Convert.ToBase64String(key.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

	public void Registered(string id)
	{
		// Accepts either ten digits or 32 hex digits; anything else is rejected before any state
		// changes.
		bool numeric = id.Length == 10 && id.All(char.IsAsciiDigit);
		bool legacy = id.Length == 32 && id.All(Uri.IsHexDigit);
		if (!numeric && !legacy) throw new IOException("ID inválido do servidor.");
		Id = id.ToUpperInvariant();
		var path = Path.Combine(folder, "device.id");
		// Rewrites only when the stored value differs, writing a temporary file and then moving it
		// over device.id so the file is always replaced whole.
		if (!File.Exists(path) || File.ReadAllText(path).Trim() != Id)
		{
			var temporary = path + ".tmp";
			File.WriteAllText(temporary, Id);
			File.Move(temporary, path, true);
		}
	}

	public void Dispose() => key.Dispose();
}
