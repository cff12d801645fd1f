/*
 * One test a job of the launcher and the setup, run through the built programs against the
 * stand-in release server and account service on loopback, then the rules those jobs rest on.
 * Game folders, shortcuts and the desktop go to a temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests reach into the launcher and the setup by reflection, naming private fields and methods as
/// strings, so renaming such a member breaks these tests only when they run. Every test shares one
/// static temporary folder, one pair of servers and one environment, which is why parallel test
/// runs are turned off above.
/// </summary>
public class Tests {
	/// <summary>
	/// Used for every reflected lookup, so private, public, static and instance members are all
	/// found the same way.
	/// </summary>
	const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
	static readonly string Root, Build, Temp, Served, Home, Desktop, Accounts;
	static readonly Assembly Launcher, Setup;

	static Tests() {
		// Source() gives this file's compile-time path, so going two directories up from
		// tests/Tests.cs gives the project root.
		Root = Path.GetDirectoryName(Path.GetDirectoryName(Source()));
		Build = Path.Combine(Root, "build");
		Temp = Path.Combine(Path.GetTempPath(), "bm-tests-" + Guid.NewGuid().ToString("N"));
		Served = Path.Combine(Temp, "served");
		Home = Path.Combine(Temp, "data", "Battle Mounts");
		Desktop = Path.Combine(Temp, "Desktop");
		// Only release.json and part-0.bin are served, so the built release zip must fit in the
		// single 8 MiB part the signer cuts. Serving a copy lets a test damage the part without
		// touching build/.
		Directory.CreateDirectory(Path.Combine(Served, "releases", "0.27.0"));
		File.Copy(Path.Combine(Build, "release.json"), Path.Combine(Served, "release.json"));
		File.Copy(Path.Combine(Build, "releases", "0.27.0", "part-0.bin"), Path.Combine(Served, "releases", "0.27.0", "part-0.bin"));
		string origin = "http://127.0.0.1:" + FreePort() + "/";
		Accounts = "http://127.0.0.1:" + FreePort() + "/v1/";
		new ReleaseServer(Served, origin);
		new AccountService(Accounts);
		Environment.SetEnvironmentVariable("BM_ORIGIN", origin);
		Environment.SetEnvironmentVariable("BM_DOWNLOADS", origin);
		Environment.SetEnvironmentVariable("BM_ACCOUNTS", Accounts);
		// XDG_DATA_HOME is set to Home's parent, so the "Battle Mounts" folder under it is where
		// the tests look for game folders and the uninstaller.
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(Home));
		Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
		// The Programs folder is empty under Mono, so that shortcut lands in the working folder.
		Environment.CurrentDirectory = Temp;
		Launcher = Assembly.LoadFrom(Path.Combine(Build, "Battle Mounts Launcher.exe"));
		Setup = Assembly.LoadFrom(Path.Combine(Build, "Battle Mounts Setup.exe"));
		// One background STA thread runs queued actions one at a time. If a queued Main keeps
		// running while its form is open, the next queued Main waits until that one returns.
		Thread thread = new Thread(() => { foreach (Action main in Forms.GetConsumingEnumerable()) main(); }) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	static string Source([CallerFilePath] string path = "") {
		return path;
	}

	/// <summary>
	/// Binding to port 0 lets the system pick a free port, which is read and then released for a
	/// server to take.
	/// </summary>
	static int FreePort() {
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Checks every 100 ms and fails after 600 failed checks, which is about 60 seconds.
	/// </summary>
	static void Until(Func<bool> condition) {
		for (int i = 0; !condition(); i++) {
			Assert.True(i < 600, "timed out");
			Thread.Sleep(100);
		}
	}

	/// <summary>
	/// Rethrows the inner exception so that Assert.Throws sees what the reflected method itself
	/// threw, such as InvalidDataException. The name must not be overloaded, because GetMethod
	/// without parameter types throws AmbiguousMatchException on overloads.
	/// </summary>
	static object Call(object target, Type type, string name, params object[] args) {
		try {
			return type.GetMethod(name, Any).Invoke(target, args);
		} catch (TargetInvocationException e) {
			throw e.InnerException;
		}
	}

	/// <summary>
	/// args is passed as Main's single string[] parameter, and the cast requires that Main returns
	/// int.
	/// </summary>
	static int Main(Assembly program, string type, params string[] args) {
		return (int)Call(null, program.GetType(type), "Main", new object[] { args });
	}

	static object Get(Form form, string field) {
		return form.GetType().GetField(field, Any).GetValue(form);
	}

	// Runs work on the form's thread and waits for the task it may return.
	static void On(Form form, Func<object> work) {
		// Invoke runs work on the form's thread and hands back its result. When that result is a
		// Task from an async method, the wait happens here on the test thread, which leaves the UI
		// thread free to resume the method's awaits.
		Task task = form.Invoke(work) as Task;
		if (task != null) Assert.True(task.Wait(60000), "timed out");
	}

	static void Do(Form form, string method, params object[] args) {
		On(form, () => Call(form, form.GetType(), method, args));
	}

	static string Text(Form form, string field) {
		// Text is read through Invoke because controls belong to the UI thread.
		return (string)form.Invoke((Func<string>)(() => ((Control)Get(form, field)).Text));
	}

	static void Type(Form form, string field, string text) {
		// The assignment returns a string rather than a Task, so On returns as soon as the text is
		// set.
		On(form, () => ((Control)Get(form, field)).Text = text);
	}

	// Mono posts every form's awaits to the first UI thread, so all forms share one.
	static readonly BlockingCollection<Action> Forms = new BlockingCollection<Action>();

	// Starts the program's Main with no arguments on the UI thread, as the program itself runs.
	static Form Open(Assembly program, string type) {
		// Main is queued here rather than called, so it runs on the shared STA thread. The form is
		// found by its assembly, so a form from the same program still open from an earlier test
		// would be picked instead.
		Forms.Add(() => Main(program, type));
		Form form = null;
		Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Assembly == program)) != null &&
			form.IsHandleCreated && form.Visible);
		return form;
	}

	static void Close(Form form) {
		// A form that is already disposed, as after a sign-in that starts the game, is skipped.
		if (!form.IsDisposed) form.Invoke((Action)form.Close);
	}

	// The launcher after its own update check at start.
	static Form Launch() {
		Form form = Open(Launcher, "Launcher");
		// checking turning false marks the end of the launcher's startup update check.
		Until(() => !(bool)Get(form, "checking"));
		return form;
	}

	static Form Installed() {
		Form form = Launch();
		// The release is installed only when NeedsUpdate asks for it, so a game folder left by an
		// earlier test is reused. In both cases the state must then begin with "Ready to play".
		if ((bool)Call(form, form.GetType(), "NeedsUpdate")) Do(form, "Install");
		Assert.StartsWith("Ready to play", Text(form, "state"));
		return form;
	}

	static string[] Games() {
		// A missing Home counts as no game folders at all.
		return Directory.Exists(Home) ? Directory.GetDirectories(Home, "game-*") : new string[0];
	}

	// Answers the recovery-code dialog once it shows and returns the code it showed.
	static Task<string> Confirm() {
		// Start this before Attempt. Attempt blocks the test thread until Authenticate's task
		// ends, so the dialog has to be answered from this pool thread while that happens.
		return Task.Run(() => {
			Form dialog = null;
			Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Battle Mounts recovery code")) != null && dialog.Visible);
			return (string)dialog.Invoke((Func<string>)(() => {
				// Setting DialogResult closes the modal dialog. The code is read inside the same
				// Invoke from the dialog's only TextBox, and Single throws if there is not exactly
				// one.
				dialog.DialogResult = DialogResult.OK;
				return dialog.Controls.OfType<TextBox>().Single().Text;
			}));
		});
	}

	static string Post(string mode, string name, string password, string recovery) {
		using (HttpClient client = new HttpClient()) {
			string json = "{\"name\":\"" + name + "\",\"password\":\"" + password + "\",\"recovery\":\"" + recovery + "\"}";
			HttpResponseMessage reply = client.PostAsync(Accounts + mode, new StringContent(json)).Result;
			return (int)reply.StatusCode + " " + reply.Content.ReadAsStringAsync().Result;
		}
	}

	// Fills the fields of a mode, submits them and returns the notice.
	static string Attempt(Form form, string mode, string name, string password, string third) {
		// The mode is switched first so that "third" means what that mode needs: the repeated
		// password for register, or the recovery code for recover.
		Do(form, "ShowMode", mode);
		Type(form, "username", name);
		Type(form, "password", password);
		Type(form, "third", third);
		Do(form, "Authenticate");
		return Text(form, "notice");
	}

	static string NewName() {
		return "rider_" + Guid.NewGuid().ToString("N").Substring(0, 10);
	}

	[Fact]
	public void UpdateCheckAtStartOffersTheSignedRelease() {
		// With no game folders the launcher finds nothing installed, so it offers INSTALL GAME.
		foreach (string folder in Games()) Directory.Delete(folder, true);
		Form form = Launch();
		Assert.Equal("Battle Mounts  v0.27.0", Text(form, "state"));
		Assert.Equal("INSTALL GAME", Text(form, "play"));
		Close(form);
	}

	[Fact]
	public void PlayInstallsTheReleaseIntoAGameFolder() {
		Form form = Installed();
		string game = Games().Single(f => Path.GetFileName(f).StartsWith("game-0.27.0-"));
		Assert.True(File.Exists(Path.Combine(game, "Battle Mounts v0.27.0.exe")));
		// The game folder must hold a byte-for-byte copy of the served manifest.
		Assert.Equal(File.ReadAllText(Path.Combine(Served, "release.json")), File.ReadAllText(Path.Combine(game, "release.json")));
		Close(form);
	}

	/// <summary>
	/// These libc calls redirect file descriptor 1 itself, which a child process inherits, unlike
	/// Console.SetOut.
	/// </summary>
	[DllImport("libc")] static extern int dup(int fd);
	[DllImport("libc")] static extern int dup2(int fd, int to);
	[DllImport("libc")] static extern int open(string path, int flags, int mode);
	[DllImport("libc")] static extern int close(int fd);

	[Fact]
	public void SignInStartsTheGameWithTheSessionToken() {
		string name = NewName();
		Post("register", name, "correct horse battery", "");
		Form form = Installed();
		Type(form, "username", name);
		Type(form, "password", "correct horse battery");
		// The game inherits standard output, so it is pointed at a file while the game starts.
		string output = Path.Combine(Temp, "game.txt");
		// Descriptor 1 is saved first and put back in finally, so later output returns to the
		// console even when Authenticate throws.
		int saved = dup(1), file = open(output, 577, 420);
		dup2(file, 1);
		try {
			Do(form, "Authenticate");
		} finally {
			dup2(saved, 1);
			close(file);
		}
		// A successful sign-in closes and disposes the launcher.
		Assert.True(form.IsDisposed);
		Until(() => File.ReadAllText(output).Contains("\n"));
		Assert.Matches(@"\ABM_GAME_SESSION=[A-Za-z0-9_-]{43}\n", File.ReadAllText(output));
	}

	[Fact]
	public void CreateAccountShowsTheRecoveryCodeAndReturnsToSignIn() {
		string name = NewName();
		Form form = Launch();
		Task<string> code = Confirm();
		// After registering, the form must be back in login mode, and the new password must work
		// against the service.
		Assert.Equal("Account ready. Sign in with your new password.", Attempt(form, "register", name, "correct horse battery", "correct horse battery"));
		Assert.Matches(@"\A[A-Za-z0-9_-]{32}\z", code.Result);
		Assert.Equal("login", Get(form, "mode"));
		Assert.StartsWith("200", Post("login", name, "correct horse battery", ""));
		Close(form);
	}

	[Fact]
	public void RecoverAccountSetsANewPasswordAndShowsANewCode() {
		string name = NewName();
		// The first recovery code is taken from the register reply. Recovery sets a new password
		// and the service makes a new code, so the code shown must differ from the first one.
		string first = Regex.Match(Post("register", name, "correct horse battery", ""), "\"recovery\":\"([^\"]+)\"").Groups[1].Value;
		Form form = Launch();
		Task<string> code = Confirm();
		Assert.Equal("Account ready. Sign in with your new password.", Attempt(form, "recover", name, "another long passphrase", first));
		Assert.Matches(@"\A[A-Za-z0-9_-]{32}\z", code.Result);
		Assert.NotEqual(first, code.Result);
		Assert.StartsWith("200", Post("login", name, "another long passphrase", ""));
		Close(form);
	}

	[Fact]
	public void VerifyFlagComparesAFileWithTheSignedRelease() {
		string manifest = Path.Combine(Build, "release.json");
		// The exit codes expected from --verify are 0 for the signed zip, 2 for a file that is not
		// the release, and 1 for a manifest that does not exist.
		Assert.Equal(0, Main(Launcher, "Launcher", "--verify", manifest, Path.Combine(Build, "Battle-Mounts-0.27.0.zip")));
		Assert.Equal(2, Main(Launcher, "Launcher", "--verify", manifest, manifest));
		Assert.Equal(1, Main(Launcher, "Launcher", "--verify", Path.Combine(Build, "missing.json"), manifest));
	}

	static int Run(string exe, string args) {
		// Runs the program as its own process from the project root and allows two minutes.
		using (Process process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Root })) {
			Assert.True(process.WaitForExit(120000), "timed out");
			return process.ExitCode;
		}
	}

	[Fact]
	public void PreviewSavesAnImageWithoutTheNetwork() {
		string image = Path.Combine(Build, "launcher-preview.png");
		// Deleting the image first stops a stale one from passing the test.
		File.Delete(image);
		Assert.Equal(0, Run(Path.Combine(Build, "Battle Mounts Launcher.exe"), "--preview"));
		Assert.True(new FileInfo(image).Length > 0);
	}

	static Form SetupInstall() {
		Form form = Open(Setup, "Setup");
		Do(form, "Install");
		// Setup's Install is awaited through Do and must finish with the action button reading
		// "Open launcher".
		Assert.Equal("Open launcher", Text(form, "action"));
		return form;
	}

	[Fact]
	public void SetupWizardInstallsRegistersAndOffersTheLauncher() {
		Form form = SetupInstall();
		Assert.Equal("Ready to play", Text(form, "heading"));
		Assert.True(File.Exists(Path.Combine(Home, "Uninstall Battle Mounts.exe")));
		Assert.Contains(Games(), f => File.Exists(Path.Combine(f, "Battle Mounts v0.27.0.exe")));
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BattleMounts"))
			Assert.Equal("0.27.0", key.GetValue("DisplayVersion"));
		string launcher = Path.Combine(Home, "Battle Mounts Launcher.exe");
		Assert.Equal(File.ReadAllBytes(Path.Combine(Build, "Battle Mounts Launcher.exe")), File.ReadAllBytes(launcher));
		foreach (string folder in new[] { Temp, Desktop })
			Assert.Equal(launcher, File.ReadAllLines(Path.Combine(folder, "Battle Mounts.lnk"))[0]);
		Close(form);
	}

	[Fact]
	public void UninstallRemovesWhatSetupInstalled() {
		Close(SetupInstall());
		// Both message boxes, the question and the report, are answered as a user would.
		string answer = "w=$(xdotool search --sync --name '^Battle Mounts$'); xdotool key --window $w y; " +
			"while xdotool search --name '^Battle Mounts$' | grep -qx $w; do sleep 0.2; done; " +
			"xdotool key --window $(xdotool search --sync --name '^Battle Mounts$') Return";
		// The xdotool script presses y in the question box, waits for that window to close, then
		// presses Return in the report. It runs alongside the uninstaller, which is waited on
		// first.
		using (Process user = Process.Start(new ProcessStartInfo("sh", "-c \"" + answer + "\"") { UseShellExecute = false })) {
			Assert.Equal(0, Run(Path.Combine(Home, "Uninstall Battle Mounts.exe"), "--uninstall"));
			user.WaitForExit(10000);
		}
		// Home may still exist, but it must be empty.
		Assert.False(Directory.Exists(Home) && Directory.GetFileSystemEntries(Home).Any());
		Assert.False(File.Exists(Path.Combine(Desktop, "Battle Mounts.lnk")));
		Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BattleMounts"));
	}

	[Fact]
	public void SetupVerifyMatchesTheBuiltProgramsFromTheZipAndFromTheServer() {
		Assert.Equal(0, Run(Path.Combine(Build, "Battle Mounts Setup.exe"), "--verify"));
		Assert.Equal(0, Run(Path.Combine(Build, "Battle Mounts Setup.exe"), "--verify-live"));
		// Neither verify run may leave a setup-* working folder in build/.
		Assert.Empty(Directory.GetDirectories(Build, "setup-*"));
	}

	static object Parse(string json) {
		// Calls the launcher's own Release.Parse, which throws on a manifest it refuses.
		return Call(null, Launcher.GetType("Release"), "Parse", json);
	}

	// A release signed with the stand-in signer's key from a zip of the given entries.
	static object Sign(string folder, string version, string exe, params string[] entries) {
		using (MemoryStream buffer = new MemoryStream()) {
			using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create))
				foreach (string entry in entries)
					using (Stream s = archive.CreateEntry(entry).Open()) s.WriteByte(1);
			File.WriteAllBytes(Path.Combine(folder, "release.zip"), buffer.ToArray());
			string key = File.ReadAllText(Path.Combine(Root, "stubs", "release-private.xml"));
			return Parse(Signer.Publish(folder, version, buffer.ToArray(), exe, key));
		}
	}

	[Fact]
	public void ParseRefusesABadSignatureAndAnOldVersion() {
		string json = File.ReadAllText(Path.Combine(Build, "release.json"));
		string payload = Regex.Match(json, "\"payload\":\"([^\"]+)\"").Groups[1].Value;
		// The version inside the payload is changed but the old signature is kept, so Parse must
		// refuse it. The 0.25.0 release is signed properly, so its refusal rests on its version
		// alone.
		string other = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(payload)).Replace("0.27.0", "0.27.1")));
		Assert.Throws<InvalidDataException>(() => Parse(json.Replace(payload, other)));
		string folder = Directory.CreateDirectory(Path.Combine(Temp, "old")).FullName;
		Assert.Throws<InvalidDataException>(() => Sign(folder, "0.25.0", "", "Battle Mounts v0.25.0.exe", "GODOT-LICENSE.txt"));
	}

	[Fact]
	public void ExtractRefusesBadZipEntriesAndAWrongExe() {
		string one = Signer.Digest(new byte[] { 1 });
		// Each row gives the exe digest, then the zip entries: one extra entry, a README in place
		// of the licence, and an exe whose bytes do not match the digest. Every row must throw and
		// leave no release.json in ready.
		string[][] zips = {
			new[] { one, "Battle Mounts v0.27.0.exe", "GODOT-LICENSE.txt", "extra.dll" },
			new[] { one, "Battle Mounts v0.27.0.exe", "README.txt" },
			new[] { Signer.Digest(new byte[] { 2 }), "Battle Mounts v0.27.0.exe", "GODOT-LICENSE.txt" },
		};
		foreach (string[] zip in zips) {
			string folder = Directory.CreateDirectory(Path.Combine(Temp, "zip-" + Guid.NewGuid().ToString("N"))).FullName;
			object release = Sign(folder, "0.27.0", zip[0], zip.Skip(1).ToArray());
			Assert.Throws<InvalidDataException>(() => Call(release, release.GetType(), "Extract", Path.Combine(folder, "release.zip"), Path.Combine(folder, "ready")));
			Assert.False(File.Exists(Path.Combine(folder, "ready", "release.json")));
		}
	}

	[Fact]
	public void InstallStopsOnAPartWithTheWrongDigest() {
		foreach (string folder in Games()) Directory.Delete(folder, true);
		string part = Path.Combine(Served, "releases", "0.27.0", "part-0.bin");
		byte[] good = File.ReadAllBytes(part);
		// Reversing the bytes keeps the length but changes the digest. The good bytes are restored
		// in finally because later installs use the same served part.
		File.WriteAllBytes(part, good.Reverse().ToArray());
		try {
			Form form = Launch();
			Do(form, "Install");
			Assert.Equal("Installation interrupted", Text(form, "state"));
			Assert.Empty(Games());
			Assert.Empty(Directory.GetDirectories(Home, "fetch-*"));
			Close(form);
		} finally {
			File.WriteAllBytes(part, good);
		}
	}

	[Fact]
	public void AuthenticateChecksTheFieldsAndReportsRefusals() {
		// The emoji is one character but two UTF-16 units. 13 letters plus the emoji is refused as
		// a password, while 14 plus it passes that rule and fails on the empty repeat, so the
		// length limit lies between the two however the emoji is counted.
		string name = NewName(), emoji = "\U0001F40E";
		Post("register", name, "correct horse battery", "");
		Form form = Installed();
		Assert.StartsWith("Username must", Attempt(form, "register", "ab", "correct horse battery", "correct horse battery"));
		Assert.StartsWith("Use a password", Attempt(form, "register", name, new string('a', 13) + emoji, ""));
		Assert.StartsWith("The two passwords", Attempt(form, "register", name, new string('a', 14) + emoji, ""));
		// A code of 31 characters is one short of the 32 that are needed. Next, the taken name
		// brings the 409 message, and the wrong password brings the 401 message.
		Assert.StartsWith("Enter the 32-character code", Attempt(form, "recover", name, "correct horse battery", new string('a', 31)));
		Assert.Equal("That username is unavailable.", Attempt(form, "register", name, "correct horse battery", "correct horse battery"));
		Assert.Equal("Check your username and password or recovery code.", Attempt(form, "login", name, "wrong horse battery", ""));
		Close(form);
	}
}
