/*
 * Stand-in for the Windows Script Host shell object, which Mono does not have. Setup's
 * Interaction.CreateObject("WScript.Shell") finds this class by its ProgId. A shortcut is a plain
 * text file holding its four properties, one a line.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell {
	public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public class WshShortcut {
	readonly string path;
	public string TargetPath { get; set; }
	public string WorkingDirectory { get; set; }
	public string Description { get; set; }
	public string IconLocation { get; set; }

	// An existing shortcut is read, so its TargetPath can be compared before it is touched.
	public WshShortcut(string path) {
		this.path = Path.GetFullPath(path);
		string[] lines = File.Exists(this.path) ? File.ReadAllLines(this.path) : new string[4];
		TargetPath = lines[0]; WorkingDirectory = lines[1]; Description = lines[2]; IconLocation = lines[3];
	}
	public void Save() {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, Description, IconLocation });
	}
}
