/*
 * Stand-in for the release host behind the launcher's Origin and the setup's download address: it
 * serves release.json and releases/{version}/part-N.bin as static files from a folder (such as
 * build/, where the signer writes them), ignoring the query string. Main also starts the account
 * service stand-in.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

public class ReleaseServer {
	readonly HttpListener listener = new HttpListener();
	readonly string folder;

	// prefix is the listened address, such as http://127.0.0.1:8400/.
	public ReleaseServer(string folder, string prefix) {
		this.folder = Path.GetFullPath(folder);
		listener.Prefixes.Add(prefix);
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	void Serve() {
		while (true) {
			HttpListenerContext context = listener.GetContext();
			using (HttpListenerResponse response = context.Response) {
				string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
				string file = Path.GetFullPath(Path.Combine(folder, name));
				if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file)) {
					response.StatusCode = 404;
					continue;
				}
				byte[] data = File.ReadAllBytes(file);
				response.ContentLength64 = data.Length;
				response.OutputStream.Write(data, 0, data.Length);
			}
		}
	}

	// Usage: Servers <folder> <release prefix> <accounts prefix>
	static void Main(string[] args) {
		new ReleaseServer(args[0], args[1]);
		new AccountService(args[2]);
		Console.WriteLine("Serving " + args[0] + " at " + args[1] + " and accounts at " + args[2]);
		Thread.Sleep(Timeout.Infinite);
	}
}
