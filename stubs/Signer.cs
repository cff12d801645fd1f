/*
 * Stand-in for the release signing done by the game's publisher, with its own private key in
 * release-private.xml (the public half is src/releaseKey.xml). Main packs a game exe and its
 * licence into Battle-Mounts-{version}.zip, cuts the zip into 8 MiB releases/{version}/part-N.bin
 * files and writes release.json: a payload of base64 JSON signed with RSA SHA256.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class Signer {
	const int Part = 8388608;

	// Usage: Signer <game exe> <version> <private key xml> <output folder>
	static void Main(string[] args) {
		byte[] game = File.ReadAllBytes(args[0]);
		string version = args[1], folder = args[3];
		byte[] zip;
		using (MemoryStream buffer = new MemoryStream()) {
			using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create)) {
				Add(archive, "Battle Mounts v" + version + ".exe", game);
				Add(archive, "GODOT-LICENSE.txt", Encoding.UTF8.GetBytes("Licence text of the game engine goes here.\n"));
			}
			zip = buffer.ToArray();
		}
		Directory.CreateDirectory(folder);
		File.WriteAllBytes(Path.Combine(folder, "Battle-Mounts-" + version + ".zip"), zip);
		Publish(folder, version, zip, Digest(game), File.ReadAllText(args[2]));
	}

	// A fixed entry time keeps the zip, and so the manifest, the same from build to build.
	static void Add(ZipArchive archive, string name, byte[] data) {
		ZipArchiveEntry entry = archive.CreateEntry(name);
		entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
		using (Stream s = entry.Open()) s.Write(data, 0, data.Length);
	}

	public static string Digest(byte[] data) {
		using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
	}

	// Writes the parts and release.json into folder and returns release.json's text.
	public static string Publish(string folder, string version, byte[] zip, string exe, string key) {
		string parts = Path.Combine(folder, "releases", version);
		Directory.CreateDirectory(parts);
		string[] digests = new string[(zip.Length + Part - 1) / Part];
		for (int i = 0; i < digests.Length; i++) {
			byte[] part = new byte[Math.Min(Part, zip.Length - i * Part)];
			Array.Copy(zip, i * Part, part, 0, part.Length);
			File.WriteAllBytes(Path.Combine(parts, "part-" + i + ".bin"), part);
			digests[i] = Digest(part);
		}
		JavaScriptSerializer json = new JavaScriptSerializer();
		byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new {
			version = version, bytes = zip.Length, sha256 = Digest(zip), exe = exe, parts = digests
		}));
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(key);
			string text = json.Serialize(new {
				payload = Convert.ToBase64String(payload),
				signature = Convert.ToBase64String(rsa.SignData(payload, "SHA256"))
			});
			File.WriteAllText(Path.Combine(folder, "release.json"), text);
			return text;
		}
	}
}
