/*
 * Installs, verifies and removes a per-user game under the local app data folder. Stage takes the
 * version from an embedded manifest. It either reuses a matching local ZIP or fetches the newest
 * manifest and downloads hash-checked parts into one ZIP, then extracts it and writes the embedded
 * launcher and remover, all inside a temporary "setup-" folder. Commit moves that output into a
 * versioned "game-" folder and puts the launcher and remover in place. Register then records the
 * uninstall entry and shortcuts. The form's Install method and Verify both run Stage then Commit,
 * and Cleanup deletes the staging folder whether or not they succeed; Uninstall reverses the
 * installed state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;

sealed class Setup:Form{
	const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BattleMounts",
	  Title="Battle Mounts",App="Battle Mounts Launcher.exe",Removal="Uninstall Battle Mounts.exe",Link="Battle Mounts.lnk";
	static readonly string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Battle Mounts");
	static readonly string Programs=Environment.GetFolderPath(Environment.SpecialFolder.Programs),
	  Desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
	  Installed=Path.Combine(Home,App);
	// Base for the release download; the BM_DOWNLOADS setting replaces it.
	static readonly string Downloads=Environment.GetEnvironmentVariable("BM_DOWNLOADS")??"https://game-downloads.example/";
	static readonly Color navy=Color.FromArgb(8,24,50),gold=Color.FromArgb(255,204,50),mint=Color.FromArgb(72,242,207);
	readonly CancellationTokenSource cancellation=new CancellationTokenSource();
	bool busy,finished;
	Label heading,description,location;
	Button action,back;
	CheckBox shortcut;
	ProgressBar progress;
	static Stream Asset(string name){
		return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
	}
	static string Manifest(){
		using(var reader=new StreamReader(Asset("manifest"))){
			return reader.ReadToEnd();
		}
	}
	/// <summary>
	/// A folder that is a junction or symbolic link is rejected, so later moves and recursive
	/// deletes stay inside the real folder.
	/// </summary>
	static void ValidateFolder(string path){
		if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
		throw new IOException("Unexpected folder link");
	}
	/// <summary>
	/// CreateNew makes the copy fail with IOException if the target already exists instead of
	/// overwriting it.
	/// </summary>
	static void SaveResource(string name,string file){
		using(var input=Asset(name))
		using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None))
		input.CopyTo(output);
	}
	/// <summary>
	/// File.Replace needs an existing destination and File.Move fails on one, so the branch picks
	/// whichever call fits.
	/// </summary>
	static void Place(string from,string to){
		if(File.Exists(to))
		File.Replace(from,to,null);
		else File.Move(from,to);
	}
	/// <summary>
	/// A link whose current target is not the installed launcher is left as it is, both when
	/// creating and when removing, so shortcuts pointing elsewhere are never touched.
	/// </summary>
	static void Shortcut(string folder,bool remove){
		var path=Path.Combine(folder,Link);
		if(remove&&!File.Exists(path))return;
		dynamic shell=Interaction.CreateObject("WScript.Shell");
		dynamic link=shell.CreateShortcut(path);
		if(File.Exists(path)&&!string.Equals(link.TargetPath,Installed,StringComparison.OrdinalIgnoreCase))return;
		if(remove){
			File.Delete(path);
			return;
		}
		link.TargetPath=Installed;
		link.WorkingDirectory=Home;
		link.Description="Play Battle Mounts";
		link.IconLocation=Installed+",0";
		link.Save();
	}
	/// <summary>
	/// The uninstall entry's UninstallString runs the remover copied into Home with "--uninstall",
	/// which is the only argument that makes Main remove the install.
	/// </summary>
	static void Register(Release r,bool desktop){
		using(var key=Registry.CurrentUser.CreateSubKey(Key)){
			key.SetValue("DisplayName",Title);
			key.SetValue("DisplayVersion",r.version);
			key.SetValue("Publisher",Title);
			key.SetValue("InstallLocation",Home);
			key.SetValue("DisplayIcon",Installed+",0");
			key.SetValue("UninstallString","\""+Path.Combine(Home,Removal)+"\" --uninstall");
			key.SetValue("NoModify",1,RegistryValueKind.DWord);
			key.SetValue("NoRepair",1,RegistryValueKind.DWord);
		}
		Shortcut(Programs,false);
		if(desktop)
		Shortcut(Desktop,false);
	}
	sealed class Source{
		public string zip,companion,stage;
		public Release r;
		public bool CompanionMatches(){
			return Release.Matches(companion,r.sha256);
		}
		public void ExtractZip(){
			r.Extract(zip,Path.Combine(stage,"ready"));
		}
	}
	/// <summary>
	/// With live false, a ZIP next to the setup executable named after the embedded manifest's
	/// version is used if its hash matches. With live true, or when it doesn't match, the release
	/// is downloaded. The ZIP always ends up extracted into stage\ready.
	/// </summary>
	static async Task<Release> Stage(string stage,Action<string,int> report,
	  CancellationToken token,bool live){
		var source=new Source{stage=stage};
		source.zip=Path.Combine(source.stage,"alpha.zip");
		source.r=Release.Parse(Manifest());
		source.companion=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
		  "Battle-Mounts-"+source.r.version+".zip");
		if(!live&&await Task.Run(source.CompanionMatches)){
			report("Using the verified local game ZIP",75);
			source.zip=source.companion;
		}else{
			// Redirects are refused and each response is capped at 8388608 bytes (8 MiB), so a
			// single part larger than that fails.
			var handler=new HttpClientHandler{AllowAutoRedirect=false};
			using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(50),
			  MaxResponseContentBufferSize=8388608}){
				report("Checking the signed release…",2);
				// The tick count makes every request URL distinct, so an earlier cached copy of
				// the manifest is not reused.
				using(var response=await client.GetAsync(
				  Downloads+"release.json?setup="+DateTime.UtcNow.Ticks,token)){
					response.EnsureSuccessStatusCode();
					var latest=Release.Parse(await response.Content.ReadAsStringAsync());
					// A remote version older than the embedded one throws InvalidDataException,
					// which Install reports as a verification failure.
					if(new Version(latest.version)<new Version(source.r.version))
					throw new InvalidDataException();
					source.r=latest;
				}
				using(var file=File.Create(source.zip)){
					for(int i=0;i<source.r.parts.Length;i++){
						using(var response=await client.GetAsync(Downloads+"releases/"+
						  source.r.version+"/part-"+i+".bin",token)){
							response.EnsureSuccessStatusCode();
							var data=await response.Content.ReadAsByteArrayAsync();
							using(var chunk=new MemoryStream(data)){
								// Each part is hashed before any of its bytes reach the ZIP, and a
								// mismatch aborts with InvalidDataException.
								if(Release.Digest(chunk)!=source.r.parts[i])
								throw new InvalidDataException();
							}
							await file.WriteAsync(data,0,data.Length,token);
							// Progress scales bytes written to 0–89. For example, 150,000,000 of
							// 300,000,000 bytes gives 150000000*89/300000000 = 44 and shows "150.0
							// of 300.0 MB".
							report(string.Format("Downloading the game   ·   {0:0.0} of {1:0.0} MB",
							  file.Position/1e6,source.r.bytes/1e6),(int)(file.Position*89L/source.r.bytes));
						}
					}
				}
			}
		}
		token.ThrowIfCancellationRequested();
		report("Verifying and extracting game files…",91);
		await Task.Run(source.ExtractZip);
		SaveResource("launcher",Path.Combine(source.stage,App));
		SaveResource("remover",Path.Combine(source.stage,Removal));
		token.ThrowIfCancellationRequested();
		return source.r;
	}
	static void Commit(Release r,string stage,string home){
		ValidateFolder(home);
		// The folder name joins the version and the first 16 characters of the game hash;
		// Substring throws if that hash string is shorter than 16 characters.
		var installed=Path.Combine(home,"game-"+r.version+"-"+r.exe.Substring(0,16));
		if(Directory.Exists(installed)){
			ValidateFolder(installed);
			// An existing folder is reused only if its game binary, license and release.json all
			// match the staged copy. Otherwise a GUID suffix gives a fresh folder rather than
			// writing into one that differs.
			if(!Release.Matches(Path.Combine(installed,r.Game),r.exe)||
			  !File.Exists(Path.Combine(installed,"GODOT-LICENSE.txt"))||
			  !Release.Matches(Path.Combine(installed,"release.json"),
			  HashFile(Path.Combine(stage,"ready","release.json"))))
			installed=installed+"-"+Guid.NewGuid().ToString("N");
		}
		// When an existing folder is reused, stage\ready stays where it is and is removed later
		// with the rest of the stage by Cleanup.
		if(!Directory.Exists(installed))
		Directory.Move(Path.Combine(stage,"ready"),installed);
		foreach(var item in new[]{Removal,App})
		Place(Path.Combine(stage,item),Path.Combine(home,item));
	}
	static string HashFile(string file){
		using(var stream=File.OpenRead(file))
		return Release.Digest(stream);
	}
	static string NewStage(string home){
		Directory.CreateDirectory(home);
		ValidateFolder(home);
		var stage=Path.Combine(home,"setup-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(stage);
		return stage;
	}
	/// <summary>
	/// Only a folder directly under parent whose name starts with "setup-" is deleted. IO and
	/// access errors are swallowed, so a failed cleanup in a finally block does not replace the
	/// outcome of the install.
	/// </summary>
	static void Cleanup(string path,string parent){
		try{
			if(!string.IsNullOrEmpty(path)&&Directory.Exists(path)&&
			  Path.GetDirectoryName(path)==parent&&
			  Path.GetFileName(path).StartsWith("setup-")){
				ValidateFolder(path);
				Directory.Delete(path,true);
			}
		}catch(IOException){
		}catch(UnauthorizedAccessException){
		}
	}
	static void Uninstall(){
		// Removal only proceeds when run as the remover copy inside Home, not from any other
		// location.
		if(!string.Equals(Application.ExecutablePath,Path.Combine(Home,Removal),
		  StringComparison.OrdinalIgnoreCase))return;
		if(MessageBox.Show("Remove the Battle Mounts launcher, installed versions "+
		  "and shortcuts?\n\nYour driver and saves will stay on this PC.",
		  Title,MessageBoxButtons.YesNo,MessageBoxIcon.Question,
		  MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
		try{
			ValidateFolder(Home);
			// A game folder is touched only if its release.json parses and its name starts with
			// that manifest's version. Only the three known files are deleted, and the folder
			// itself only once nothing else is left in it.
			foreach(var folder in Directory.GetDirectories(Home,"game-*")){
				ValidateFolder(folder);
				var manifest=Path.Combine(folder,"release.json");
				if(!File.Exists(manifest))continue;
				Release r;
				try{r=Release.Parse(File.ReadAllText(manifest));
				}catch(Exception){continue;}
				if(!Path.GetFileName(folder).StartsWith("game-"+r.version+"-"))continue;
				foreach(var name in new[]{r.Game,"GODOT-LICENSE.txt","release.json"})
				File.Delete(Path.Combine(folder,name));
				if(Directory.GetFileSystemEntries(folder).Length==0)
				Directory.Delete(folder);
			}
			Shortcut(Programs,true);Shortcut(Desktop,true);
			File.Delete(Installed);
			// The running remover is moved into the temp folder under a unique name instead of
			// being deleted.
			File.Move(Application.ExecutablePath,Path.Combine(Path.GetTempPath(),
			  "BattleMounts-removed-"+Guid.NewGuid().ToString("N")+".tmp"));
			Registry.CurrentUser.DeleteSubKey(Key,false);
			if(Directory.GetFileSystemEntries(Home).Length==0)
			Directory.Delete(Home);
			MessageBox.Show("Battle Mounts was removed. Your saves are unchanged.",Title);
		}catch(Exception){
			MessageBox.Show("Close the game and launcher, then retry removal from Installed apps.",
			  Title);
		}
	}
	static Font Face(int size,bool bold){
		return new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel);
	}
	Label TextAt(string text,int y,int size,Color color,bool bold,int height){
		var label=new Label{Text=text,Font=Face(size,bold),ForeColor=color,
		  Bounds=new Rectangle(28,y,646,height),AutoEllipsis=true};
		Controls.Add(label);return label;
	}
	Button ButtonAt(string text,int x,int w,Color fill,Color ink){
		var button=new Button{Text=text,Bounds=new Rectangle(x,519,w,46),BackColor=fill,
		  ForeColor=ink,FlatStyle=FlatStyle.Flat,Font=Face(16,true),Cursor=Cursors.Hand};
		button.FlatAppearance.BorderSize=0;Controls.Add(button);return button;
	}
	public Setup(){
		Text="Battle Mounts Setup";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		ClientSize=new Size(700,590);FormBorderStyle=FormBorderStyle.FixedSingle;
		MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=navy;
		var hero=new Panel{Bounds=new Rectangle(0,0,700,282)};
		var image=Image.FromStream(Asset("scene"));
		var logo=Image.FromStream(Asset("logo"));
		hero.Paint+=delegate(object sender,PaintEventArgs e){
			Launcher.PaintHeader(e.Graphics,image,logo,700,282);
		};
		Controls.Add(hero);
		TextAt("WINDOWS  /  ONLINE ALPHA",304,14,mint,true,24);
		heading=TextAt("Install Battle Mounts",331,28,Color.White,true,45);
		description=TextAt("Requires an account, internet access and 300 MB of free space.",382,17,Color.White,false,32);
		location=TextAt(@"Current user only   ·   %LOCALAPPDATA%\Battle Mounts",419,15,Color.LightSteelBlue,false,36);
		shortcut=new CheckBox{Checked=true,Text="Add a desktop shortcut",Font=Face(16,false),
		  ForeColor=Color.White,Bounds=new Rectangle(32,461,476,31)};
		Controls.Add(shortcut);
		// The progress bar occupies roughly the checkbox's area; Install and its error path swap
		// their visibility.
		progress=new ProgressBar{Bounds=new Rectangle(32,470,635,12),Visible=false};
		Controls.Add(progress);
		back=ButtonAt("Cancel",326,128,Color.FromArgb(30,54,84),Color.White);
		action=ButtonAt("Install",466,202,gold,navy);
		AcceptButton=action;CancelButton=back;
		// After a successful install the same button starts the launcher instead of installing
		// again.
		action.Click+=async delegate{
			if(finished){
				try{
					Process.Start(new ProcessStartInfo(Installed){
					  UseShellExecute=false,WorkingDirectory=Home});
					Close();
				}catch(Exception){
					MessageBox.Show("Open Battle Mounts from the Start menu.",Title);
				}
				return;
			}
			await Install();
		};
		back.Click+=delegate{Close();};
		// While busy, closing only requests cancellation. Install's finally block then calls Close
		// again once busy is false.
		FormClosing+=delegate(object sender,FormClosingEventArgs e){
			if(busy){cancellation.Cancel();e.Cancel=true;}
		};
	}
	/// <summary>
	/// Cancel stays enabled during Stage and is disabled before Commit and Register. A cancellation
	/// therefore only interrupts downloading, extraction or resource writing, and no partial commit
	/// follows from it.
	/// </summary>
	async Task Install(){
		busy=true;action.Enabled=false;shortcut.Visible=false;progress.Visible=true;
		heading.Text="Installing Battle Mounts";description.Text="Checking local files…";
		string stage=null;
		try{
			stage=NewStage(Home);
			var r=await Stage(stage,ShowProgress,cancellation.Token,false);
			back.Enabled=false;
			Commit(r,stage,Home);Register(r,shortcut.Checked);
			progress.Value=100;
			heading.Text="Ready to play";
			description.Text="Battle Mounts v"+r.version+" and the launcher are installed.";
			location.Text="Find Battle Mounts in the Start menu. Press F1 in the hub for the tutorial.";
			finished=true;action.Text="Open launcher";back.Text="Finish";
		}catch(Exception ex){
			heading.Text="Setup didn’t finish";
			// Only InvalidDataException, from a downgrade or a part hash mismatch in Stage, gets
			// the verification message; every other error gets the connection message.
			description.Text=ex is InvalidDataException
			  ?"Game files could not be verified. Please retry."
			  :"Check your connection, disk space and whether the launcher is open.";
			progress.Visible=false;shortcut.Visible=true;action.Text="Retry";
		}finally{
			Cleanup(stage,Home);busy=false;back.Enabled=true;action.Enabled=true;
			if(cancellation.IsCancellationRequested)Close();
		}
	}
	/// <summary>
	/// The values reported (2, 75, up to 89, 91) fit the bar's default 0–100 range that Value
	/// accepts.
	/// </summary>
	void ShowProgress(string message,int n){
		description.Text=message;
		progress.Value=n;
	}
	/// <summary>
	/// Runs the full pipeline into build\setup-… and compares the game and launcher files with the
	/// copies in build. It returns 0 if all match and 3 otherwise, and deletes the whole staging
	/// tree afterwards.
	/// </summary>
	static async Task<int> Verify(bool live){
		var build=Path.Combine(Environment.CurrentDirectory,"build");
		var stage=NewStage(build);
		try{
			var preview=NewStage(stage);
			var r=await Stage(preview,delegate(string msg,int n){},CancellationToken.None,live);
			Commit(r,preview,stage);
			var game=Path.Combine(Directory.GetDirectories(stage,"game-*")[0],r.Game);
			return Release.Matches(game,r.exe)&&
			  Release.Matches(Path.Combine(stage,App),HashFile(Path.Combine(build,App)))&&
			  Release.Matches(Path.Combine(stage,Removal),HashFile(Path.Combine(build,Removal)))
			  ?0:3;
		}finally{
			Cleanup(stage,build);
		}
	}
	[STAThread]static int Main(string[] args){
		// HttpClient on .NET Framework 4.5 does not use TLS 1.2 unless it is enabled here.
		ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		// Only a single "--uninstall" argument triggers removal, no arguments run the wizard and
		// "--verify" or "--verify-live" return Verify's code; any other arguments just return 0.
		if(args.Length==1&&args[0]=="--uninstall")
		Uninstall();
		else if(args.Length==0)
		Application.Run(new Setup());
		else if(args.Length==1&&(args[0]=="--verify"||args[0]=="--verify-live"))
		return Verify(args[0]=="--verify-live").Result;
		return 0;
	}
}
