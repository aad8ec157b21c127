/*
 * Runs the launcher. It validates the arguments, allows only one instance per user through a named
 * mutex, prepares the cache folder and shows LauncherForm. When the form is shown, it builds a
 * signature verifier pinned to a key fingerprint. It then runs Engine on a worker thread and
 * passes the engine's messages and progress on to the window. Policy holds the size limits, the
 * allowed download origin, and the path and hash checks used while handling releases.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;
using System.IO.Compression;
namespace DrariRa.Launcher {
  internal static class Program {
    [STAThread] private static void Main(string[] args) {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Handoff mode needs exactly two arguments, with "--handoff" first; args[1] is then passed
      // to Engine.Handoff.
      bool handoff = args.Length == 2 && args[0] == "--handoff";
      foreach (string raw in args) {
        // Any "--launcher-" argument is rejected, as is "--handoff" anywhere outside that exact
        // two-argument form.
        if (raw.StartsWith("--launcher-", StringComparison.Ordinal) ||
            raw == "--handoff" && !handoff) {
          MessageBox.Show(
            LauncherLocale20.Get("invalid-argument"),
            "DrariRa");
          return;
        }
      }
      try { WindowsRuntime.ValidateArguments(args); } catch (Exception failure) { MessageBox.Show(failure.Message, "DrariRa"); return; }
      // Mono has no Windows user SID; the user name keeps the mutex per user there.
      string sid; try { sid = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { sid = Environment.UserName; }
      // The mutex name holds the user identity, so different users on one machine do not block
      // each other.
      using (Mutex mutex = new Mutex(false, "Local\\TaldeMex-" + sid)) {
        bool owner = false;
        try {
          // A handoff waits up to 15 s for the previous instance to release the mutex, while a
          // normal start does not wait at all. An abandoned mutex still gives ownership.
          try { owner = mutex.WaitOne(handoff ? 15000 : 0); } catch (AbandonedMutexException) { owner = true; }
          // A second normal launch exits silently while another instance holds the mutex.
          if (!owner) return;
          string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrariRa", "Launcher");
          // The cache is restricted before the form starts using it.
          Engine.RestrictCache(cache);
          using (LauncherForm form = new LauncherForm(cache, AppDomain.CurrentDomain.BaseDirectory, args, handoff)) Application.Run(form);
        } catch (Exception failure) {
          MessageBox.Show(
            LauncherLocale20.Get("launcher-failed") + "\n\n" + failure.Message,
            "DrariRa",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        }
        finally { if (owner) mutex.ReleaseMutex(); }
      }
    }
  }
  internal sealed class LauncherForm : FloatingView {
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly string cache; private readonly string source; private readonly string[] args; private readonly bool handoff;
    private Icon brandIcon;
    public LauncherForm(string cacheRoot, string sourceRoot, string[] arguments, bool isHandoff)
      : base(FloatingThemes.Current()) {
      cache = cacheRoot; source = sourceRoot; args = arguments; handoff = isHandoff;
      AccessibleName = LauncherLocale20.Get("accessible");
      try {
        using (Stream iconStream = Assembly.GetExecutingAssembly()
          .GetManifestResourceStream("DrariRa.Brand.WindowsIcon")) {
          using (Icon asset = new Icon(iconStream)) brandIcon = (Icon)asset.Clone();
        }
        Icon = brandIcon;
      } catch (Exception) {}
      // Both the cancel button and closing the window cancel the shared token that Engine
      // receives.
      CancelRequested += delegate { cancel.Cancel(); }; FormClosing += delegate { cancel.Cancel(); }; Shown += new EventHandler(Begin);
    }
    private void Message(string value) {
      // The footer is hidden only for the "already open" message.
      SetFooterVisible(!value.StartsWith("DrariRa já está aberto", StringComparison.Ordinal));
      SetStatus(LauncherLocale20.EngineStatus(value));
    }
    private void Percent(long value, long total) { SetProgress(value, total); }
    private async void Begin(object sender, EventArgs eventArgs) {
      try {
        PublicSignature verifier = new PublicSignature("vfLetl97a3plxb3fz/NbTp+aO9G5DXT5xwnfN7zcq47Ep54alMBhlBaQyKrN59a5OlwTuI7ZDWjJSvJMH7J/TA1YQNjiFE5dqRlNvSMJozpP/ckLK3BoFXayLcfqLVNLml42nUw3W4PQbx3VgZpITriaMNReGy+8b3cJiNGHyLWcvfMqsiavuuw0O7LjkIc9Vx+5tIjqtg+Frej1LtWuQ6oPzhKUcNQGSa3GE/S4m+roOTL9E6ppVBg1LfqG/qAeiYztRgL6F7//NWLoL+RMTbQl8LcmynaTnSfPZLtrDsQM9cnqPHGoT2bptZ0+fp0nMEargGmigK2tqSsJQckDP7HcM1NBxQXIEamQrVpi2XQWC7yWJDHfRthR+WKBIp50HB198VAObHCdtVZxavAe6NHnuY4KXh+Gej1JYChyGsspQMIDwutFWE5sUCFROGs4i/i2HQZoIP7hLV8HJChSJnClHggoI66uQ8NRJ8OufPwan1k1iVpXX3CYUpH8vVXR", "AQAB");
        // The verifier is rejected unless its key id equals the pinned fingerprint.
        Policy.Require(verifier.KeyId == "ed55028b401dd064f370805c0509cd984ccb73cee273e02aea26d0dfcbe93e80", "Pinned public key fingerprint mismatch.");
        Engine engine = new Engine(cache, source, verifier, new HttpsTransport(), new WindowsRuntime(), Message, Percent, cancel.Token);
        // Engine runs off the UI thread, and its Message and Percent callbacks update the window
        // while it runs.
        string result = await Task.Run(delegate { return handoff ? engine.Handoff(args[1]) : engine.Run(args); });
        // The shortcut refresh is skipped when the user cancelled or the form has already been
        // disposed.
        if (!cancel.IsCancellationRequested && !IsDisposed) {
          LaunchBrandingIntegration.Complete(
            result,
            delegate {
              ShortcutIconUpdater.Refresh(cache, source, verifier, null);
            });
        }
        // The "already running" notice stays up for 1.8 s, and cancelling during that delay goes
        // to the OperationCanceledException path, which closes the window.
        if (result == "already-running") { Message("DrariRa já está aberto. A atualização ficará para a próxima abertura."); await Task.Delay(1800, cancel.Token); }
        CloseAfterWork();
      } catch (OperationCanceledException) { if (!IsDisposed) CloseAfterWork(); }
      catch (Exception) { if (!cancel.IsCancellationRequested && !IsDisposed) SetError(LauncherLocale20.Get("update-failed")); }
    }
    protected override void Dispose(bool disposing) {
      try {
        base.Dispose(disposing);
      } finally {
        if (disposing && brandIcon != null) {
          brandIcon.Dispose();
          brandIcon = null;
        }
      }
    }
  }
  public static class Policy {
    public const string ManifestUrl = "https://drarira.example/download/windows?manifest=1";
    public const string Domain = "DrariRa Windows Manifest v1\n";
    /// <summary>
    /// The limits are 256 KiB for the manifest, 512 files, 512 MiB for the zip and 1.5 GiB
    /// unpacked.
    /// </summary>
    public const int BootstrapVersion = 1; public const int MaxManifest = 262144; public const int MaxFiles = 512; public const long MaxZip = 536870912L; public const long MaxUnpacked = 1610612736L;
    public static void Require(bool yes, string message) { if (!yes) throw new InvalidDataException(message); }
    /// <summary>
    /// The value must be exactly 64 lowercase hex characters; \z also rejects a trailing newline.
    /// </summary>
    public static bool Hash(string value) { return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z"); }
    public static string Sha(byte[] value) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(value)); }
    public static string ShaFile(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return Hex(sha.ComputeHash(stream)); }
    /// <summary>
    /// Bytes become lowercase hex without separators, so {0xAB, 0x01} becomes "ab01".
    /// </summary>
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    public static Uri ZipUri(string value) {
      // Only https on the fixed host and port 443 is accepted, with no user info, query or
      // fragment.
      Uri uri; Require(Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "drarira.example" && uri.Port == 443 && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "", "Unapproved download origin.");
      // The path must look like /download/windows/DrariRa-1.2.3-windows-r45.zip. Requiring
      // AbsoluteUri to equal the input rejects any string that Uri would normalize, such as
      // escaped or re-cased forms.
      Require(Regex.IsMatch(uri.AbsolutePath, "\\A/download/windows/DrariRa-[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}-windows-r[0-9]{1,6}\\.zip\\z") && uri.AbsoluteUri == value, "Unapproved immutable download path."); return uri;
    }
    public static string RelativePath(string value) {
      // Paths use forward slashes only, at most 220 characters, with no leading or trailing slash.
      Require(!string.IsNullOrEmpty(value) && value.Length <= 220 && value.IndexOf('\\') < 0 && !value.StartsWith("/") && !value.EndsWith("/"), "Invalid relative file path.");
      foreach (string part in value.Split(new char[] { '/' })) {
        Require(part.Length > 0 && part != "." && part != ".." && !part.EndsWith(".") && !part.EndsWith(" "), "Unsafe path segment.");
        foreach (char c in part) Require(c >= 32 && "<>:\"|?*".IndexOf(c) < 0 && c != 127, "Invalid Windows file name.");
        // Reserved device names are checked on the part before the first dot, so "nul.txt" and
        // "COM1.dll" are rejected too.
        string stem = part.Split(new char[] { '.' })[0];
        Require(!Regex.IsMatch(stem, "\\A(CON|PRN|AUX|NUL|CONIN\\$|CONOUT\\$|CLOCK\\$|COM[1-9¹²³]|LPT[1-9¹²³])\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Reserved Windows file name.");
      }
      return value;
    }
    /// <summary>
    /// The root gets a trailing separator before the prefix test, so a sibling folder such as
    /// "root2" cannot pass as lying inside "root".
    /// </summary>
    public static string Under(string root, string relative) { RelativePath(relative); string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar))); Require(target.StartsWith(full, StringComparison.OrdinalIgnoreCase), "Path leaves the release folder."); return target; }
    /// <summary>
    /// Every existing component, from the path up to the drive root, is checked for a reparse
    /// point.
    /// </summary>
    public static void NoReparse(string path) { for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point in launcher storage."); }
    /// <summary>
    /// The check runs again after creation, to catch a reparse point that appears in between.
    /// </summary>
    public static void CreateDirectory(string path) { NoReparse(path); Directory.CreateDirectory(path); NoReparse(path); }
    public static bool SameDirectory(string a, string b) { string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); return string.Equals(x, y, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The size is checked before reading and again on the bytes read, in case the file changed in
    /// between.
    /// </summary>
    public static byte[] ReadBounded(string path, int maximum) { NoReparse(path); Require(new FileInfo(path).Length <= maximum, "Metadata exceeds limit."); byte[] value = File.ReadAllBytes(path); Require(value.Length <= maximum, "Metadata changed size."); return value; }
    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes instead of substituting characters.
    /// </summary>
    public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
  }
}
