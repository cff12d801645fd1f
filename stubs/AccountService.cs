/*
 * Stand-in for the game's account (sign-in) service, keeping accounts in memory. It answers POSTs
 * to {prefix}login, register and recover with JSON {token, name, recovery}: 401 for a wrong
 * password or recovery code, 409 for a taken name. Tokens are 43 and recovery codes 32 URL-safe
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

public class AccountService {
	class Account { public string name, password, recovery; }

	readonly HttpListener listener = new HttpListener();
	readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
	readonly string path;

	// prefix is the accounts base address, such as http://127.0.0.1:8401/v1/.
	public AccountService(string prefix) {
		path = new Uri(prefix).AbsolutePath;
		listener.Prefixes.Add(prefix);
		listener.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	// Random URL-safe text: 32 bytes give 43 characters and 24 bytes give 32.
	static string Secret(int bytes) {
		byte[] data = new byte[bytes];
		using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(data);
		return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}

	void Serve() {
		JavaScriptSerializer json = new JavaScriptSerializer();
		while (true) {
			HttpListenerContext context = listener.GetContext();
			using (HttpListenerResponse response = context.Response) {
				Dictionary<string, string> request;
				using (StreamReader reader = new StreamReader(context.Request.InputStream))
					request = json.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
				string mode = context.Request.Url.AbsolutePath.Substring(path.Length);
				Account account;
				accounts.TryGetValue(request["name"], out account);
				if (mode == "register") {
					if (account != null) { response.StatusCode = 409; continue; }
					account = accounts[request["name"]] = new Account { name = request["name"] };
				} else if (mode == "login" || mode == "recover") {
					if (account == null || (mode == "login" ? account.password : account.recovery) !=
					    (mode == "login" ? request["password"] : request["recovery"])) { response.StatusCode = 401; continue; }
				} else { response.StatusCode = 404; continue; }
				if (mode != "login") {
					account.password = request["password"];
					account.recovery = Secret(24);
				}
				byte[] body = System.Text.Encoding.UTF8.GetBytes(json.Serialize(new {
					token = Secret(32), name = account.name, recovery = mode == "login" ? "" : account.recovery
				}));
				response.ContentType = "application/json";
				response.OutputStream.Write(body, 0, body.Length);
			}
		}
	}
}
