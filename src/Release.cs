/*
 * Verifies and unpacks a game release. Parse checks an RSA signature over the base64 payload of a
 * JSON envelope against the "releaseKey" resource, then deserializes that payload into a Release
 * and validates its fields. Extract relies on those fields to check the zip, pull out two named
 * entries and re-hash the exe, so Parse must run first.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Forms;

// A release from a *Release repo: the signed manifest and the game zip.
internal class Release {
	public string version { get; set; }
	public int bytes { get; set; }
	public string sha256 { get; set; }
	public string exe { get; set; }
	public string[] parts { get; set; }
	// The verbatim signed JSON. Extract writes this string, never a
	// re-serialisation of the parsed fields.
	public string raw;
	public string Game { get { return "Battle Mounts v" + version + ".exe"; } }

	private class Envelope { public string payload { get; set; } public string signature { get; set; } }

	public static string Digest(Stream s) {
		// Produces lowercase hex without dashes (bytes 0xAB,0x01 give "ab01"); comparisons in
		// Matches are case-sensitive, so manifest digests must be lowercase.
		using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
	}
	public static bool Matches(string path, string digest) {
		if (!File.Exists(path)) return false;
		using (FileStream s = File.OpenRead(path)) return Digest(s) == digest;
	}

	// Throws on bad framing, a signature that does not verify against the
	// embedded RSA key, a version not X.Y.Z or older than 0.26.0, a byte count
	// out of range, or a part map that disagrees with the byte count.
	public static Release Parse(string raw) {
		JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32768 };
		Envelope e = json.Deserialize<Envelope>(raw);
		byte[] payload = Convert.FromBase64String(e.payload);
		// Provider type 24 is the RSA/AES provider, which can verify SHA256 signatures; the
		// ephemeral key keeps anything from being stored in the key container.
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
			using (StreamReader key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("releaseKey"))) {
				rsa.PersistKeyInCsp = false;
				rsa.FromXmlString(key.ReadToEnd());
				if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(e.signature))) throw new InvalidDataException("Bad signature");
			}
		}
		Release r = json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
		// Each part covers 8 MiB, rounded up: 8388609 bytes give (8388609+8388607)/8388608 = 2
		// parts. The size cap is checked first, so the int addition cannot overflow.
		if (!Regex.IsMatch(r.version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || new Version(r.version) < new Version("0.26.0") || r.bytes <= 0 || r.bytes > 512L * 1048576 || r.parts.Length != (r.bytes + 8388607) / 8388608)
			throw new InvalidDataException();
		r.raw = raw;
		return r;
	}

	// Bomb-guard, check hash, extract only the exact game exe and its
	// license, then prove that the extracted exe is the signed exe before any
	// caller is allowed to start it.
	public void Extract(string zip, string stage) {
		// The cheap length check runs before reading the whole file to hash it.
		if (new FileInfo(zip).Length != bytes || !Matches(zip, sha256)) throw new InvalidDataException();
		Directory.CreateDirectory(stage);
		using (ZipArchive archive = ZipFile.OpenRead(zip)) {
			if (archive.Entries.Count != 2) throw new InvalidDataException();
			string[] names = { Game, "GODOT-LICENSE.txt" };
			foreach (string name in names) {
				ZipArchiveEntry e = archive.GetEntry(name);
				// Length is the declared uncompressed size, capped at 1 GiB; ExtractToFile throws
				// if the target file already exists.
				if (e == null || e.Length > 1073741824) throw new InvalidDataException();
				e.ExtractToFile(Path.Combine(stage, name));
			}
		}
		if (!Matches(Path.Combine(stage, Game), exe)) throw new InvalidDataException();
		// The envelope is written only after the exe hash matched.
		File.WriteAllText(Path.Combine(stage, "release.json"), raw);
	}
}
