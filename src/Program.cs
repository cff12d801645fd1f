/*
 * Runs one Windows Forms window that finds the newest verified local game build, compares it with
 * the release description fetched from Origin, and downloads, checks and unpacks a newer release
 * into a fresh folder. Once the installed and available releases agree, the same window posts
 * sign-in, registration or recovery requests to the account service and, on a valid sign-in reply,
 * starts the game with the session token. The shared flags checking, installing and authBusy block
 * each other's actions, and RefreshButtons recomputes the buttons, fields and status text from
 * them after every change. Main can also verify a file from the command line or save a preview
 * image instead of running the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Launcher : Form {
  /// <summary>
  /// Base for release.json and the numbered release parts. The BM_ORIGIN setting replaces it.
  /// </summary>
  internal static readonly string Origin = Environment.GetEnvironmentVariable("BM_ORIGIN") ??
    "https://battle-mounts.releases.example/";
  /// <summary>
  /// The current mode name ("login", "register" or "recover") is appended to this to form the POST
  /// endpoint. The BM_ACCOUNTS setting replaces it.
  /// </summary>
  internal static readonly string Accounts = Environment.GetEnvironmentVariable("BM_ACCOUNTS") ??
    "https://play.battle-mounts.example/v1/";
  /// <summary>
  /// Per-user root holding installed game-* folders and temporary fetch-* work folders.
  /// </summary>
  static readonly string Home = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Battle Mounts");
  /// <summary>
  /// Redirects are not followed, so a 3xx reply makes GetStringAsync or GetByteArrayAsync throw
  /// instead of fetching elsewhere. A body over the buffer limit also fails, so each release part
  /// must fit under it.
  /// </summary>
  static readonly HttpClient net = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
    Timeout = TimeSpan.FromSeconds(50),
    MaxResponseContentBufferSize = 8388608
  };
  /// <summary>
  /// Remote release accepted by Check; null while checking, after any failure, or when the remote
  /// is older than the local install.
  /// </summary>
  Release available;
  /// <summary>
  /// Newest locally verified release, with installedPath pointing at its executable.
  /// </summary>
  Release installed;
  string installedPath;
  Button play, submit, register, recover;
  Label state, detail, heading, notice, thirdLabel, passLabel;
  TextBox username, password, third;
  ProgressBar bar;
  Image art, logo;
  /// <summary>
  /// Also used as the account endpoint suffix.
  /// </summary>
  string mode = "login";
  /// <summary>
  /// checking starts true so Play stays disabled until the first Check completes.
  /// </summary>
  bool checking = true, authBusy, installing;
  static readonly Color navy = Color.FromArgb(9, 23, 41);
  static readonly Color mint = Color.FromArgb(74, 242, 201);
  static readonly Color gold = Color.FromArgb(255, 204, 71);
  /// <summary>
  /// Separate client for the account service, with a shorter timeout, no cookie storage and a reply
  /// limit equal to the serializer's MaxJsonLength.
  /// </summary>
  static readonly HttpClient auth = new HttpClient(new HttpClientHandler {
    AllowAutoRedirect = false,
    UseCookies = false
  }) {
    Timeout = TimeSpan.FromSeconds(12),
    MaxResponseContentBufferSize = 4096
  };

  /// <summary>
  /// Lowercase property names match the JSON keys that JavaScriptSerializer maps. recovery is only
  /// checked after register or recover.
  /// </summary>
  class AccountReply {
    public string token { get; set; }
    public string recovery { get; set; }
    public string name { get; set; }
  }

  /// <summary>
  /// Pixel units make the size the exact glyph height in pixels, matching the pixel layout used
  /// below.
  /// </summary>
  static Font Face(int size, FontStyle style) {
    return new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
  }

  /// <summary>
  /// Height is font size plus 10 px. UseMnemonic is off so an ampersand in the text shows literally
  /// instead of becoming an access key.
  /// </summary>
  Label Caption(string value, int x, int y, int width, int size, Color color, bool bold) {
    Label label = new Label {
      Text = value,
      Location = new Point(x, y),
      Size = new Size(width, size + 10),
      Font = Face(size, bold ? FontStyle.Bold : FontStyle.Regular),
      ForeColor = color,
      AutoEllipsis = true,
      UseMnemonic = false
    };
    Controls.Add(label);
    return label;
  }

  Button ActionButton(string value, int x, int y, int width, int height, Color color) {
    Button control = new Button {
      Text = value,
      Bounds = new Rectangle(x, y, width, height),
      Cursor = Cursors.Hand,
      BackColor = color,
      ForeColor = navy,
      FlatStyle = FlatStyle.Flat,
      Font = Face(16, FontStyle.Bold)
    };
    control.FlatAppearance.BorderSize = 0;
    Controls.Add(control);
    return control;
  }

  /// <summary>
  /// Every link shares row y=365 and the navy background, so it reads as text beside the heading.
  /// </summary>
  Button Link(string value, int x, int width) {
    Button control = ActionButton(value, x, 365, width, 32, navy);
    control.ForeColor = mint;
    control.Font = Face(14, FontStyle.Bold);
    control.FlatAppearance.MouseOverBackColor = Color.FromArgb(24, 52, 77);
    return control;
  }

  /// <summary>
  /// Every field sits on row y=442. The non-secret limit of 16 matches the longest username the
  /// Authenticate regex accepts.
  /// </summary>
  TextBox Field(string name, int x, int width, bool secret) {
    TextBox control = new TextBox {
      AccessibleName = name,
      Font = Face(18, FontStyle.Regular),
      BorderStyle = BorderStyle.FixedSingle,
      Bounds = new Rectangle(x, 442, width, 32),
      MaxLength = secret ? 256 : 16,
      UseSystemPasswordChar = secret,
      BackColor = Color.FromArgb(233, 245, 255),
      ForeColor = navy
    };
    Controls.Add(control);
    return control;
  }

  /// <summary>
  /// Scales the art by the larger of the two ratios so it covers w×h, centres it and clips the
  /// overflow. For example, a 1640×600 image in 820×342 gets scale 0.57, so it is 934.8 px wide and
  /// starts at x=-57.4. The logo is 37.4% of w wide with its aspect ratio kept. State is restored
  /// before the 3 px bottom rule so the clip does not apply to it.
  /// </summary>
  internal static void PaintHeader(Graphics g, Image image, Image mark, int w, int h) {
    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
    float scale = Math.Max(w / (float)image.Width, h / (float)image.Height);
    GraphicsState state = g.Save();
    g.SetClip(new Rectangle(0, 0, w, h));
    g.DrawImage(image,
      (w - image.Width * scale) / 2, (h - image.Height * scale) / 2,
      image.Width * scale, image.Height * scale);
    g.DrawImage(mark,
      w * 0.035f, h * 0.185f,
      w * 0.374f, w * 0.374f * mark.Height / mark.Width);
    g.Restore(state);
    using (SolidBrush brush = new SolidBrush(mint)) g.FillRectangle(brush, 0, h - 3, w, 3);
  }

  /// <summary>
  /// With preview set, no Shown handler is attached, so no update check or network traffic happens.
  /// </summary>
  public Launcher(bool preview = false) {
    Text = "Battle Mounts Launcher";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    ClientSize = new Size(820, 612);
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    BackColor = navy;
    StartPosition = FormStartPosition.CenterScreen;
    DoubleBuffered = true;
    art = Image.FromStream(Assembly.GetExecutingAssembly()
      .GetManifestResourceStream("scene"));
    logo = Image.FromStream(Assembly.GetExecutingAssembly()
      .GetManifestResourceStream("logo"));

    heading = Caption("Player sign in", 25, 361, 395, 25, Color.White, true);
    register = Link("Create account", 474, 145);
    recover = Link("Forgot password?", 629, 165);
    Caption("USERNAME", 28, 414, 205, 13, mint, true);
    passLabel = Caption("PASSWORD", 270, 414, 220, 13, mint, true);
    thirdLabel = Caption("", 520, 414, 270, 13, mint, true);
    username = Field("Username", 28, 224, false);
    password = Field("Password", 270, 232, true);
    third = Field("Recovery code", 520, 272, true);
    submit = ActionButton("SIGN IN & PLAY", 520, 433, 272, 46, gold);
    submit.UseMnemonic = false;
    notice = Caption("", 27, 483, 770, 14, Color.LightSteelBlue, false);
    state = Caption("Checking for updates…", 26, 533, 493, 18, Color.White, true);
    detail = Caption("Online only  ·  Account and internet required", 27, 562, 494, 14,
      Color.LightSteelBlue, false);
    bar = new ProgressBar { Bounds = new Rectangle(28, 593, 477, 6), Visible = false };
    Controls.Add(bar);
    play = ActionButton("CHECKING", 520, 535, 272, 46, mint);
    // Clicking the link for the current mode returns to login.
    register.Click += delegate {
      ShowMode(mode == "register" ? "login" : "register");
    };
    recover.Click += delegate {
      ShowMode(mode == "recover" ? "login" : "recover");
    };
    // Play installs when the remote release differs from the local one, and otherwise re-runs the
    // check.
    play.Click += async delegate {
      if (NeedsUpdate()) await Install();
      else await Check();
    };
    submit.Click += async delegate { await Authenticate(); };
    ShowMode("login");
    if (!preview) Shown += async delegate { username.Focus(); await Check(); };
  }

  /// <summary>
  /// The header fills the top 342 px above the heading at y=361. The divider at y=519 separates the
  /// form area from the status area.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    if (art == null || logo == null) return;
    PaintHeader(e.Graphics, art, logo, 820, 342);
    using (Pen pen = new Pen(Color.FromArgb(41, 63, 86)))
      e.Graphics.DrawLine(pen, 28, 519, 792, 519);
  }

  /// <summary>
  /// Password and the third field are cleared on every switch so typed secrets never carry between
  /// modes. Outside login, submit moves to y=535, the slot Play occupies, because RefreshButtons
  /// hides Play there.
  /// </summary>
  void ShowMode(string next) {
    mode = next;
    bool login = mode == "login";
    bool register = mode == "register";
    heading.Text = login ? "Player sign in" : register ? "Create a player account" :
      "Recover your account";
    this.register.Text = register ? "Back to sign in" : "Create account";
    recover.Text = mode == "recover" ? "Back to sign in" : "Forgot password?";
    third.Visible = thirdLabel.Visible = !login;
    thirdLabel.Text = third.AccessibleName = register ? "CONFIRM PASSWORD" : "RECOVERY CODE";
    passLabel.Text = mode == "recover" ? "NEW PASSWORD" : "PASSWORD";
    password.Clear();
    third.Clear();
    submit.Location = new Point(520, login ? 433 : 535);
    submit.Text = login ? "SIGN IN & PLAY" : register ? "CREATE ACCOUNT" : "RESET PASSWORD";
    notice.ForeColor = Color.LightSteelBlue;
    notice.Text = login ?
      "Use your Battle Mounts account. Your password is never saved here." :
      register ? "3–16 letters, numbers or underscores. Start with a letter. Use a password of 15+ characters." :
      "Enter your saved recovery code and a new password of 15+ characters.";
    AcceptButton = submit;
    RefreshButtons();
    username.Focus();
  }

  void Problem(string message) {
    notice.ForeColor = Color.FromArgb(255, 172, 141);
    notice.Text = message;
  }

  /// <summary>
  /// Checks run in order and stop at the first failure. Sign-in is refused until Ready, but
  /// register and recover are not. The username regex needs a letter plus 2–15 more characters, so
  /// "ab" fails and "a_1" passes. Password length is counted after NFC normalisation, with each
  /// surrogate pair replaced by one character. For example, 14 letters plus one emoji has UTF-16
  /// length 16 but counts as 15 and passes.
  /// </summary>
  async Task Authenticate() {
    if (authBusy || installing) return;
    if (mode == "login" && !Ready()) {
      Problem("Install the latest online version before signing in.");
      return;
    }
    string account = username.Text.Trim();
    if (!Regex.IsMatch(account, @"\A[A-Za-z][A-Za-z0-9_]{2,15}\z")) {
      Problem("Username must start with a letter and contain 3–16 letters, numbers or underscores.");
      return;
    }
    if (string.IsNullOrWhiteSpace(password.Text) ||
        Regex.Replace(password.Text.Normalize(), @"[\uD800-\uDBFF][\uDC00-\uDFFF]", "x").Length < 15) {
      Problem("Use a password with at least 15 characters.");
      return;
    }
    if (mode == "register" && password.Text != third.Text) {
      Problem("The two passwords do not match.");
      return;
    }
    if (mode == "recover" && third.Text.Trim().Length != 32) {
      Problem("Enter the 32-character code you saved when you created your account.");
      return;
    }
    // The recovery field is sent empty except in recover mode.
    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4096 };
    string json = serializer.Serialize(new {
      name = account,
      password = password.Text,
      recovery = mode == "recover" ? third.Text.Trim() : ""
    });
    // Secrets are wiped from the fields before the request, so any failed attempt requires
    // retyping them.
    password.Clear();
    third.Clear();
    authBusy = true;
    RefreshButtons();
    notice.Text = "Contacting the account server…";
    notice.ForeColor = mint;
    try {
      using (StringContent body = new StringContent(json, Encoding.UTF8, "application/json")) {
        using (HttpResponseMessage reply = await auth.PostAsync(Accounts + mode, body)) {
          if (!reply.IsSuccessStatusCode) {
            int code = (int)reply.StatusCode;
            // Known status codes get specific messages, and every other non-success code gets the
            // generic one.
            Problem(code == 429 ? "Too many attempts. Wait before trying again." :
              code == 409 ? "That username is unavailable." :
              code == 401 ? "Check your username and password or recovery code." :
              "Account service unavailable. Please try again later.");
            return;
          }
          string text = await reply.Content.ReadAsStringAsync();
          AccountReply result = serializer.Deserialize<AccountReply>(text);
          // The token must be exactly 43 URL-safe characters and the returned name must equal the
          // typed one, ignoring case. Otherwise the throw lands in the catch below and shows the
          // connection message.
          if (result == null || !Regex.IsMatch(result.token ?? "", @"\A[A-Za-z0-9_-]{43}\z") ||
              !string.Equals(result.name, account, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException();
          }
          // Only sign-in launches the game. Register and recover must return a 32-character code,
          // which is shown once before returning to login.
          if (mode == "login") {
            RunGame(result.token);
            return;
          }
          if (!Regex.IsMatch(result.recovery ?? "", @"\A[A-Za-z0-9_-]{32}\z")) {
            throw new InvalidDataException();
          }
          ShowCode(result.recovery);
          ShowMode("login");
          notice.Text = "Account ready. Sign in with your new password.";
          password.Focus();
        }
      }
    } catch {
      Problem("Cannot reach the account service. Check your connection and try again.");
    } finally {
      // IsDisposed is checked because a successful RunGame closes this form.
      authBusy = false;
      if (!IsDisposed) RefreshButtons();
    }
  }

  void ShowCode(string code) {
    using (Form dialog = new Form {
      Text = "Battle Mounts recovery code",
      ClientSize = new Size(530, 226),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterParent,
      BackColor = navy,
      MaximizeBox = false,
      MinimizeBox = false
    }) {
      dialog.Controls.Add(new Label {
        Bounds = new Rectangle(22, 20, 484, 68),
        ForeColor = Color.White,
        Font = Face(16, FontStyle.Regular),
        Text = "Save this code privately in your password manager. It is shown only once. You will need it if you forget your password."
      });
      TextBox codeBox = new TextBox {
        Text = code,
        Bounds = new Rectangle(24, 97, 480, 38),
        Font = new Font("Consolas", 17),
        ReadOnly = true
      };
      Button ok = new Button {
        Text = "I saved my code",
        Bounds = new Rectangle(305, 159, 198, 43),
        BackColor = mint,
        ForeColor = navy,
        FlatStyle = FlatStyle.Flat,
        Font = Face(16, FontStyle.Bold),
        DialogResult = DialogResult.OK
      };
      dialog.Controls.Add(codeBox);
      dialog.Controls.Add(ok);
      dialog.FormClosing += delegate(object s, FormClosingEventArgs e) {
        if (dialog.DialogResult != DialogResult.OK &&
            e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
      };
      dialog.ShowDialog(this);
    }
  }

  /// <summary>
  /// True only when idle and the installed exe value and version exactly equal the available ones.
  /// </summary>
  bool Ready() {
    return !checking && !installing && available != null && installed != null &&
      installed.exe == available.exe && installed.version == available.version;
  }

  /// <summary>
  /// False when available is null, so offline with nothing installed shows no install action.
  /// </summary>
  bool NeedsUpdate() {
    return available != null && (installed == null || installed.exe != available.exe ||
      installed.version != available.version);
  }

  /// <summary>
  /// Picks the highest-versioned game-* folder at or above the 0.27.0 floor whose executable passes
  /// Release.Matches against its recorded exe value. For folders 0.27.1 and 0.28.0 it keeps 0.28.0,
  /// and on equal versions the first found stays. Any exception, such as a missing release.json or
  /// a bad version string, skips that folder. It runs on a worker thread through Task.Run.
  /// </summary>
  void FindLocal() {
    Directory.CreateDirectory(Home);
    installed = null;
    foreach (string folder in Directory.GetDirectories(Home, "game-*")) {
      try {
        Release release = Release.Parse(File.ReadAllText(Path.Combine(folder, "release.json")));
        if (new Version(release.version) < new Version("0.27.0")) continue;
        if (installed != null && new Version(installed.version) >= new Version(release.version)) continue;
        string exe = Path.Combine(folder, release.Game);
        if (!Release.Matches(exe, release.exe)) continue;
        installed = release;
        installedPath = exe;
      } catch (Exception) {
        // Incomplete folders are ignored.
      }
    }
  }

  /// <summary>
  /// The tick-count query gives each request a distinct URL. The remote release is accepted only if
  /// it is at or above the floor and not older than the local install; otherwise available stays
  /// null and the status reads "Online release unavailable".
  /// </summary>
  async Task Check() {
    checking = true;
    available = null;
    RefreshButtons();
    try {
      await Task.Run(FindLocal);
      string json = await net.GetStringAsync(Origin + "release.json?check=" + DateTime.UtcNow.Ticks);
      Release remote = Release.Parse(json);
      if (new Version(remote.version) >= new Version("0.27.0") &&
          (installed == null || new Version(remote.version) >= new Version(installed.version)))
        available = remote;
    } catch (Exception) {
      available = null;
    } finally {
      checking = false;
      RefreshButtons();
    }
  }

  /// <summary>
  /// While installing it returns after the enable flags so Install's progress text is not
  /// overwritten. Sizes use decimal megabytes, so 123456789 bytes shows as "123.5 MB".
  /// </summary>
  void RefreshButtons() {
    bool login = mode == "login";
    play.Visible = login;
    play.Enabled = !checking && !authBusy && !installing;
    submit.Enabled = !authBusy && !installing && (!login || Ready());
    username.Enabled = password.Enabled = third.Enabled = register.Enabled =
      recover.Enabled = !authBusy && !installing;
    bar.Visible = installing;
    if (installing) return;
    play.Text = checking ? "CHECKING…" : NeedsUpdate() ? (installed == null ? "INSTALL GAME" :
      "UPDATE GAME") : "CHECK FOR UPDATES";
    if (checking) {
      state.Text = "Checking for updates…";
    } else if (available == null) {
      state.Text = "Online release unavailable";
      detail.Text = "Connect to the internet and check again.";
    } else if (NeedsUpdate()) {
      state.Text = "Battle Mounts  v" + available.version;
      detail.Text = string.Format("{0:0.0} MB  ·  Install the update before signing in",
        available.bytes / 1000000.0);
    } else {
      state.Text = "Ready to play  ·  v" + installed.version;
      detail.Text = "Online only  ·  Account and internet required";
    }
  }

  /// <summary>
  /// Parts are fetched in order into release.zip inside a uniquely named fetch folder. Each part's
  /// Digest must equal parts[i] before it is appended. Extraction runs off the UI thread into the
  /// ready folder, which is then moved to a new uniquely named game folder. On success installed
  /// becomes the snapshot of available, so Ready turns true.
  /// </summary>
  async Task Install() {
    string zip = null;
    string stage = null;
    string work = null;
    try {
      installing = true;
      bar.Value = 0;
      RefreshButtons();
      // Snapshot so the rest of the install uses one release even if available changes.
      Release release = available;
      work = Path.Combine(Home, "fetch-" + Guid.NewGuid().ToString("N"));
      stage = Path.Combine(work, "ready");
      zip = Path.Combine(work, "release.zip");
      Directory.CreateDirectory(work);
      using (FileStream output = File.Create(zip)) {
        for (int i = 0; i < release.parts.Length; i++) {
          state.Text = "Downloading v" + release.version;
          byte[] reply = await net.GetByteArrayAsync(Origin + "releases/" + release.version + "/part-" + i + ".bin");
          using (MemoryStream buffer = new MemoryStream(reply)) {
            if (Release.Digest(buffer) != release.parts[i]) throw new InvalidDataException();
          }
          await output.WriteAsync(reply, 0, reply.Length);
          // Percent of release.bytes written so far; 30,000,000 of 120,000,000 bytes gives 25.
          bar.Value = (int)(output.Position * 100 / release.bytes);
          detail.Text = string.Format("{0:0.0} of {1:0.0} MB  ·  {2}%",
            output.Position / 1000000.0, release.bytes / 1000000.0, bar.Value);
        }
      }
      state.Text = "Verifying game files…";
      await Task.Run(delegate { release.Extract(zip, stage); });
      string destination = Path.Combine(Home, "game-" + release.version + "-" +
        Guid.NewGuid().ToString("N"));
      // The moved folder leaves work, so the cleanup below does not delete the new install.
      Directory.Move(stage, destination);
      installed = release;
      installedPath = Path.Combine(destination, release.Game);
      installing = false;
      RefreshButtons();
    } catch (Exception) {
      installing = false;
      RefreshButtons();
      state.Text = "Installation interrupted";
      detail.Text = "Check your connection and free space, then retry.";
    } finally {
      try {
        // Always remove partial downloads and staged files.
        if (Directory.Exists(work)) Directory.Delete(work, true);
      } catch (IOException) {
      }
    }
  }

  /// <summary>
  /// Re-checks the executable against the recorded exe value just before starting it. The token
  /// goes in the BM_GAME_SESSION environment variable, which needs UseShellExecute off. On any
  /// failure installed is cleared, so NeedsUpdate turns true and Play offers a fresh install.
  /// </summary>
  void RunGame(string token) {
    try {
      if (!Release.Matches(installedPath, installed.exe)) throw new InvalidDataException();
      ProcessStartInfo info = new ProcessStartInfo(installedPath) {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(installedPath)
      };
      info.EnvironmentVariables["BM_GAME_SESSION"] = token;
      Process.Start(info);
      Close();
    } catch (Exception) {
      installed = null;
      RefreshButtons();
      state.Text = "Could not start the game";
      detail.Text = "Check the files or reinstall the game.";
    }
  }

  /// <summary>
  /// Sets TLS 1.2 for every HTTPS request made by both clients.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    // Verify mode exits with 0 on a match, 2 on a mismatch and 1 if the file cannot be read or
    // parsed.
    if (args.Length == 3 && args[0] == "--verify") {
      try {
        Release release = Release.Parse(File.ReadAllText(args[1]));
        return Release.Matches(args[2], release.sha256) ? 0 : 2;
      } catch (Exception) {
        return 1;
      }
    }
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Preview shows the form invisibly, saves it to build/launcher-preview.png and exits without a
    // message loop or update check.
    bool preview = args.Length == 1 && args[0] == "--preview";
    using (Launcher form = new Launcher(preview)) {
      if (preview) {
        form.Opacity = 0;
        form.ShowInTaskbar = false;
        form.Show();
        using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) {
          form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
          bitmap.Save("build/launcher-preview.png", System.Drawing.Imaging.ImageFormat.Png);
        }
      } else {
        Application.Run(form);
      }
    }
    return 0;
  }
}
