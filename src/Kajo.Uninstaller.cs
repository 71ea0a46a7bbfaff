/*
 * Main runs only the removal path. Uninstall checks the install marker, asks for confirmation and
 * refuses while a copy from the install folder runs. It then calls RemoveOwnedFiles, deletes the
 * pointer file, shortcuts and uninstall registry key, and leaves deleting its own executable to a
 * hidden PowerShell process that waits for it to exit. Install and InstallerWindow build the
 * layout removal relies on: a marker file, GUID-suffixed version folders, a record of installed
 * files, and current.txt naming the executable. SafePath checks every path taken from the archive
 * or the record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal class KajoInstaller {
  const string Version = "0.15.0";
  /// <summary>
  /// Expected lowercase hex SHA-256 of the embedded payload resource, compared in Payload.
  /// </summary>
  const string PayloadHash = "5cf2bdc68d352554ac3408c4f6ffed6f00465c111da9d12a7f42ed5af6a651e1";
  const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Kajo";
  /// <summary>
  /// Per-user install folder under local application data; every path check below requires files to
  /// sit strictly inside it.
  /// </summary>
  static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Kajo");

  [STAThread]
  static int Main(string[] args) {
    try {
      Application.EnableVisualStyles();
      // Only the removal path is run; any exception ends with exit code 1.
      return Uninstall();
    } catch (Exception e) {
      // The error box is suppressed when any argument starts with "--verify-", so such runs report
      // failure only through the exit code.
      if (!args.Any(a => a.StartsWith("--verify-", StringComparison.Ordinal))) MessageBox.Show(e.Message, "Kajo – asennus", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static Stream Payload() {
    var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Kajo.Payload");
    if (stream == null) throw new Exception("Asennuspaketin sisältö puuttuu.");
    using (var sha = SHA256.Create()) {
      // Hashing reads the stream to its end, which is why the position is reset before the stream
      // is returned.
      var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      if (hash != PayloadHash) { stream.Dispose(); throw new Exception("Asennuspaketti on vioittunut. Lataa se uudelleen."); }
    }
    stream.Position = 0;
    return stream;
  }
  /// <summary>
  /// Rejects absolute entries and anything with a colon, then resolves the path and requires it to
  /// lie under root. For root C:\R, "a/b.txt" gives C:\R\a\b.txt, while "../outside" resolves to
  /// C:\outside and throws. The appended separator stops a sibling such as C:\R2 from matching.
  /// </summary>
  static string SafePath(string root, string entry) {
    if (Path.IsPathRooted(entry) || entry.Contains(":")) throw new Exception("Asennuspaketin polku ei kelpaa.");
    var target = Path.GetFullPath(Path.Combine(root, entry.Replace('/', Path.DirectorySeparatorChar)));
    if (!target.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Asennuspaketin polku ei kelpaa.");
    return target;
  }

  static void Install() {
    // Waits up to 30 seconds for each running copy launched from the install folder. Processes
    // whose module path cannot be read are skipped.
    foreach (var process in Process.GetProcessesByName("Kajo")) {
      try {
        if (process.MainModule.FileName.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !process.WaitForExit(30000)) throw new Exception("Sulje Kajo ennen asennusta ja yritä uudelleen.");
      } catch (System.ComponentModel.Win32Exception) {
      }
    }

    Directory.CreateDirectory(Root);
    var marker = Path.Combine(Root, ".kajo-install");
    // A non-empty folder without the marker is refused, so an unrelated folder is never filled.
    // The marker is written before extraction and is what Uninstall later requires.
    if (Directory.EnumerateFileSystemEntries(Root).Any() && !File.Exists(marker)) {
      throw new Exception("Kohdekansio ei ole Kajon hallitsema. Siirrä se ensin sivuun: " + Root);
    }
    File.WriteAllText(marker, "Kajo");

    var versions = Path.Combine(Root, "versions");
    // The GUID suffix gives each run its own folder, even when the same version is installed
    // again.
    var version = Path.Combine(versions, Version + "-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(version);
    try {
      using (var stream = Payload())
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) {
        foreach (var entry in zip.Entries) {
          var target = SafePath(version, entry.FullName);
          // Archive entries ending in "/" are directories; files get their parent folders created
          // first.
          if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
          else {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var input = entry.Open())
            using (var output = File.Create(target)) input.CopyTo(output);
          }
        }
      }
      var exe = Path.Combine(version, "Kajo.exe");
      // The extracted tree must contain both the executable and resources\app.asar, or the install
      // fails.
      if (!File.Exists(exe) || !File.Exists(Path.Combine(version, "resources", "app.asar"))) throw new Exception("Ohjelmatiedostot puuttuvat.");

      using (var uninstall = Assembly.GetExecutingAssembly().GetManifestResourceStream("Kajo.Uninstaller"))
      using (var output = File.Create(Path.Combine(Root, "KajoUninstall.exe"))) {
        if (uninstall == null) throw new Exception("Poisto-ohjelma puuttuu.");
        uninstall.CopyTo(output);
      }

      var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kajo");
      Directory.CreateDirectory(programs);
      Shortcut(Path.Combine(programs, "Kajo.lnk"), exe);
      Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kajo.lnk"), exe);

      using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
        key.SetValue("DisplayName", "Kajo");
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", "Kajo");
        key.SetValue("InstallLocation", Root);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("UninstallString", "\"" + Path.Combine(Root, "KajoUninstall.exe") + "\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }
      File.WriteAllText(Path.Combine(Root, "current.txt"), exe);
      var record = Path.Combine(Root, "installed-files.txt");
      // Paths are stored relative to Root, for example versions\0.15.0-<guid>\Kajo.exe. Appending
      // means the records of earlier installs stay in the file.
      var files = Directory.GetFiles(version, "*", SearchOption.AllDirectories).Select(f => f.Substring(Root.Length + 1));
      File.AppendAllLines(record, files);
    } catch {
      // Only the new version folder is removed on failure, then the original exception is
      // rethrown.
      try { Directory.Delete(version, true); } catch { }
      throw;
    }
  }
  /// <summary>
  /// Creates a .lnk file through the late-bound WScript.Shell COM object. The target, working
  /// folder and first icon of the executable are set before Save writes the file.
  /// </summary>
  static void Shortcut(string name, string exe) {
    var type = Type.GetTypeFromProgID("WScript.Shell");
    var shell = Activator.CreateInstance(type);
    object shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { name });
    Type shortcutType = shortcut.GetType();
    foreach (var item in new[] {
      new[] { "TargetPath", exe },
      new[] { "WorkingDirectory", Path.GetDirectoryName(exe) },
      new[] { "IconLocation", exe + ",0" }
    }) shortcutType.InvokeMember(item[0], BindingFlags.SetProperty, null, shortcut, new object[] { item[1] });
    shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, new object[0]);
  }
  static void Launch() {
    var exe = File.ReadAllText(Path.Combine(Root, "current.txt"));
    // The path read from current.txt must lie inside Root and exist before it is started.
    if (!exe.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) throw new Exception("Kajoa ei löydy.");
    Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
  }

  class InstallerWindow : Form {
    Button button = new Button();
    Label label = new Label();
    /// <summary>
    /// running blocks closing during an install, installed switches the button to launching, and
    /// forceRun launches and closes right after success.
    /// </summary>
    bool installed, running, forceRun;
    public InstallerWindow(bool updated, bool force) {
      forceRun = force;
      Text = "Kajo 0.15.0 – asennus"; Width = 540; Height = 290; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.FromArgb(21, 44, 51); ForeColor = Color.FromArgb(245, 229, 191);
      label.SetBounds(30, 28, 465, 130);
      label.Text = "KAJO\n\nKirjoittamisen ja maailmanrakennuksen työpöytä.\n\nAsennetaan vain tälle Windows-käyttäjälle. Projektit ja asetukset säilyvät päivityksessä.";
      label.Font = new Font("Segoe UI", 11F);
      button.SetBounds(305, 180, 180, 36); button.Text = "Asenna Kajo"; button.ForeColor = Color.Black; button.Click += async (s, e) => {
        if (installed) { Launch(); Close(); return; }
        await RunInstall();
      };
      Controls.Add(label); Controls.Add(button);
      FormClosing += (s, e) => { if (running) e.Cancel = true; };
      // When updated is set, installation starts as soon as the window is shown, without a click.
      if (updated) Shown += async (s, e) => await RunInstall();
    }
    async Task RunInstall() {
      running = true; button.Enabled = false; label.Text = "Asennetaan Kajoa…\n\nOdota hetki. Projekteja ja asetuksia ei muuteta.";
      // running is cleared before Close in the forceRun branch so the FormClosing handler does not
      // cancel that close.
      try { await Task.Run(() => Install()); installed = true; label.Text = "Kajo on asennettu.\n\nVoit avata sovelluksen työpöydän tai Käynnistä-valikon pikakuvakkeesta. Ensimmäinen käynnistys vaatii Kajo-tunnuksen."; button.Text = "Avaa Kajo"; if (forceRun) { Launch(); running = false; Close(); } }
      catch (Exception e) { label.Text = e.Message; button.Text = "Yritä uudelleen"; }
      finally { running = false; button.Enabled = true; }
    }
  }

  /// <summary>
  /// Deletes only files listed in the record that resolve under versions, so unlisted files such as
  /// user documents stay. Empty folders are then pruned.
  /// </summary>
  static void RemoveOwnedFiles(string root) {
    var versions = Path.Combine(root, "versions");
    var record = Path.Combine(root, "installed-files.txt");
    if (File.Exists(record)) {
      foreach (var relative in File.ReadAllLines(record)) {
        var file = SafePath(root, relative);
        if (file.StartsWith(versions + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(file)) File.Delete(file);
      }
      File.Delete(record);
    }
    if (Directory.Exists(versions)) {
      // Sorting by path length, longest first, handles children before parents. For example,
      // versions\a\b is checked before versions\a, so a folder emptied by its child's removal can
      // also go.
      foreach (var directory in Directory.GetDirectories(versions, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) {
        if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
      }
      if (!Directory.EnumerateFileSystemEntries(versions).Any()) Directory.Delete(versions);
    }
  }

  /// <summary>
  /// Builds a throwaway tree with one recorded file and one unrecorded file. It checks that only
  /// the recorded file is removed and that "../outside" is rejected, and the temporary tree is
  /// deleted either way.
  /// </summary>
  static void VerifyUninstall() {
    var root = Path.Combine(Path.GetTempPath(), "kajo-installer-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(Path.Combine(root, "versions", "test"));
    try {
      var owned = Path.Combine(root, "versions", "test", "app.dll");
      var story = Path.Combine(root, "versions", "test", "tarina.kirjailija");
      File.WriteAllText(owned, "app"); File.WriteAllText(story, "Private story");
      File.WriteAllLines(Path.Combine(root, "installed-files.txt"), new[] { "versions/test/app.dll" });
      RemoveOwnedFiles(root);
      if (File.Exists(owned) || File.ReadAllText(story) != "Private story") throw new Exception("Poistotesti epäonnistui.");
      bool rejected = false;
      try { SafePath(root, "../outside"); } catch { rejected = true; }
      if (!rejected) throw new Exception("Polkutesti epäonnistui.");
    } finally { Directory.Delete(root, true); }
  }

  static int Uninstall() {
    // Without the marker that Install writes, nothing is removed.
    if (!File.Exists(Path.Combine(Root, ".kajo-install"))) throw new Exception("Kajon asennusta ei löytynyt.");
    if (MessageBox.Show("Poistetaanko Kajo? Projektit ja henkilökohtaiset asetukset säilyvät.", "Kajo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
    foreach (var process in Process.GetProcessesByName("Kajo")) {
      try {
        // Unlike Install, this does not wait. Any running copy from the install folder stops
        // removal before anything is deleted.
        if (process.MainModule.FileName.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !process.HasExited)
          throw new Exception("Sulje Kajo ennen poistamista.");
      } catch (System.ComponentModel.Win32Exception) {
      }
    }
    RemoveOwnedFiles(Root);
    foreach (var file in new[] { "current.txt" }) {
      var path = Path.Combine(Root, file);
      if (File.Exists(path)) File.Delete(path);
    }
    var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Kajo.lnk");
    if (File.Exists(desktop)) File.Delete(desktop);
    var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Kajo", "Kajo.lnk");
    if (File.Exists(programs)) File.Delete(programs);
    // false makes a missing key no error.
    Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
    var currentInstaller = Assembly.GetExecutingAssembly().Location;
    // Single quotes are doubled to fit a PowerShell single-quoted literal. The script waits for
    // this process to end, because a running executable cannot be deleted.
    string cleanupScript = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + currentInstaller.Replace("'", "''") + "' -Force";
    // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
    Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(cleanupScript))) {
      CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
    });
    return 0;
  }
}
