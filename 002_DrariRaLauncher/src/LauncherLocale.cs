/*
 * Picks the launcher language and provides its text and drawing assets. The language is fixed once
 * per process, either from an override variable or from the UI culture. Engine status strings,
 * which arrive in Portuguese, are mapped to localized text. LoadingSkin20 sizes the artwork, loads
 * the embedded logo and pixel font, and draws the chamfered progress track.
 * LaunchBrandingIntegration runs a refresh callback only after the game has started.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DrariRa.Launcher {
  internal static class LauncherLocale20 {
    private static readonly string language;
    /// <summary>
    /// The static constructor runs Resolve exactly once, so Language cannot change while the
    /// process runs.
    /// </summary>
    static LauncherLocale20() { language = Resolve(); }
    internal static string Language { get { return language; } }
    private static string Resolve() {
      string value = Environment.GetEnvironmentVariable("DRARIRA_LAUNCHER_LANG");
      // Only "pt" and "en" are accepted as overrides; anything else, including an unset variable,
      // falls back to the culture, and every culture other than Portuguese gets English.
      if (value != "pt" && value != "en") {
        value =
          CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt"
            ? "pt"
            : "en";
      }
      // Writing the choice back to the process environment means any process this one starts
      // inherits the same language, even if it was chosen from the culture.
      Environment.SetEnvironmentVariable(
        "DRARIRA_LAUNCHER_LANG",
        value,
        EnvironmentVariableTarget.Process);
      return value;
    }
    /// <summary>
    /// An unknown key throws instead of returning a blank, so a misspelled key shows up at once.
    /// </summary>
    internal static string Get(string key) {
      bool pt = language == "pt";
      switch (key) {
        case "searching": return pt ? "Buscando atualizações…" : "Checking for updates…";
        case "checking": return pt ? "Buscando atualizações…" : "Checking for updates…";
        case "verify-game": return pt ? "Verificando DrariRa…" : "Verifying DrariRa…";
        case "verify-files": return pt ? "Verificando os arquivos…" : "Verifying files…";
        case "download": return pt ? "Baixando atualização…" : "Downloading update…";
        case "previous": return pt ? "Versão anterior…" : "Using previous version…";
        case "available": return pt ? "Versão disponível…" : "Using available version…";
        case "open": return pt ? "Abrindo DrariRa…" : "Opening DrariRa…";
        case "already-open": return pt ? "DrariRa já está aberto." : "DrariRa is already open.";
        case "automatic": return pt ? "O jogo abrirá automaticamente." : "The game will open automatically.";
        case "preparing": return pt ? "Preparando…" : "Preparing…";
        case "update-failed": return pt ? "Falha ao atualizar. Tente novamente." : "Update failed. Please try again.";
        case "invalid-argument": return pt ? "Argumento de atualização inválido." : "Invalid update argument.";
        case "launcher-failed": return pt ? "Não foi possível abrir o launcher. Seus arquivos foram preservados." : "The launcher could not open. Your files were preserved.";
        case "accessible": return pt ? "Atualizador do DrariRa" : "DrariRa updater";
      }
      throw new ArgumentOutOfRangeException("key");
    }
    /// <summary>
    /// Engine messages are matched against their Portuguese wording. Messages with a variable tail
    /// use prefix matches; for example "Baixando atualização 3/5" maps to Get("download"). Fixed
    /// messages use exact matches, and unknown text is returned unchanged.
    /// </summary>
    internal static string EngineStatus(string value) {
      if (value == null) return Get("preparing");
      if (value.StartsWith("Baixando atualização", StringComparison.Ordinal)) return Get("download");
      if (value.StartsWith("Usando a versão anterior", StringComparison.Ordinal)) return Get("previous");
      if (value.StartsWith("Atualização indisponível", StringComparison.Ordinal)) return Get("available");
      if (value.StartsWith("DrariRa já está aberto", StringComparison.Ordinal)) return Get("already-open");
      switch (value) {
        case "Verificando DrariRa…": return Get("verify-game");
        case "Verificando os arquivos…": return Get("verify-files");
        case "Consultando atualizações…": return Get("checking");
        case "Abrindo DrariRa…": return Get("open");
      }
      return value;
    }
  }
  /// <summary>
  /// Keeps the logo bitmap, the private font collection and the unmanaged font memory together, so
  /// Dispose must be called to release them.
  /// </summary>
  internal sealed class LoadingSkin20 : IDisposable {
    internal readonly Rectangle ArtBounds;
    internal readonly Rectangle LogoBounds = new Rectangle(530, 252, 240, 78);
    internal readonly Rectangle ErrorBounds = new Rectangle(500, 333, 300, 72);
    internal Bitmap Logo { get; private set; }
    private readonly PrivateFontCollection fonts;
    private readonly FontFamily family;
    private IntPtr fontMemory;
    internal string FontName {
      get { return family != null ? family.Name : "Segoe UI"; }
    }
    /// <summary>
    /// The art is fitted into a 960×541 canvas with a 3% margin that is rounded up: 29 px on the
    /// sides and 17 px top and bottom. For a 1920×1080 source, scale = min(902/1920, 507/1080) ≈
    /// 0.4694. That gives 901×507 at offset (29, 17).
    /// </summary>
    internal LoadingSkin20(Size source) {
      int horizontal = (int)Math.Ceiling(960M * 3 / 100);
      int vertical = (int)Math.Ceiling(541M * 3 / 100);
      double scale = Math.Min((960.0 - horizontal * 2) / source.Width, (541.0 - vertical * 2) / source.Height);
      int width = (int)Math.Floor(source.Width * scale);
      int height = (int)Math.Floor(source.Height * scale);
      ArtBounds = new Rectangle((960 - width) / 2, (541 - height) / 2, width, height);
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DrariRa.Brand.Logo20")) {
        // A missing logo is fatal, while a missing font only falls back to Segoe UI.
        if (stream == null) throw new System.IO.InvalidDataException("Missing exact DrariRa logo resource.");
        using (Image image = Image.FromStream(stream, true, true)) Logo = FloatingTheme.CopyPremultiplied(image);
      }
      try {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DrariRa.Fonts.Pixeloid20")) {
          // The font is capped at 1 MiB before allocating, and the read loop fills the whole
          // buffer or throws on a short stream.
          if (stream == null || stream.Length > 1048576) throw new System.IO.InvalidDataException("Missing bounded game font resource.");
          byte[] font = new byte[(int)stream.Length]; int cursor = 0;
          while (cursor < font.Length) { int read = stream.Read(font, cursor, font.Length - cursor); if (read == 0) throw new EndOfStreamException(); cursor += read; }
          // AddMemoryFont needs the font bytes to stay valid for as long as the collection is
          // used, so they are copied to unmanaged memory that is freed only in Dispose or on
          // failure.
          fontMemory = Marshal.AllocHGlobal(font.Length); Marshal.Copy(font, 0, fontMemory, font.Length);
          fonts = new PrivateFontCollection(); fonts.AddMemoryFont(fontMemory, font.Length); if (fonts.Families.Length < 1) throw new System.IO.InvalidDataException("Game font has no family."); family = fonts.Families[0];
        }
      } catch (Exception) { if (family != null) { family.Dispose(); family = null; } if (fonts != null) { fonts.Dispose(); fonts = null; } if (fontMemory != IntPtr.Zero) { Marshal.FreeHGlobal(fontMemory); fontMemory = IntPtr.Zero; } }
    }
    internal Font TextFont(float size, FontStyle style) {
      // When the embedded family is loaded it is always drawn regular; the requested style only
      // applies to the Segoe UI fallback.
      return family != null ? new Font(family, size, FontStyle.Regular, GraphicsUnit.Pixel) : new Font("Segoe UI", size, style, GraphicsUnit.Pixel);
    }
    internal static GraphicsPath TrackPath(Rectangle rect) {
      // The corner chamfer is a third of the height, clamped to 2–5 px; a 12 px track gets 4 px
      // corners.
      int cut = Math.Max(2, Math.Min(5, rect.Height / 3));
      GraphicsPath path = new GraphicsPath();
      path.AddPolygon(new[] { new Point(rect.Left + cut, rect.Top), new Point(rect.Right - cut, rect.Top), new Point(rect.Right, rect.Top + cut), new Point(rect.Right, rect.Bottom - cut), new Point(rect.Right - cut, rect.Bottom), new Point(rect.Left + cut, rect.Bottom), new Point(rect.Left, rect.Bottom - cut), new Point(rect.Left, rect.Top + cut) });
      return path;
    }
    internal static void DrawTrack(Graphics graphics, Rectangle track) {
      // The border width grows with height at one fourteenth, with a minimum of 1 px.
      using (GraphicsPath path = TrackPath(track)) using (Brush fill = new SolidBrush(Color.FromArgb(255, 16, 12, 33))) using (Pen border = new Pen(Color.FromArgb(255, 191, 158, 97), Math.Max(1, track.Height / 14.0F))) {
        graphics.FillPath(fill, path); graphics.DrawPath(border, path);
      }
    }
    internal static void DrawTrackOutline(Graphics graphics, Rectangle track) {
      using (GraphicsPath path = TrackPath(track)) using (Pen border = new Pen(Color.FromArgb(255, 191, 158, 97), Math.Max(1, track.Height / 14.0F))) graphics.DrawPath(border, path);
    }
    public void Dispose() {
      if (Logo != null) { Logo.Dispose(); Logo = null; }
      if (family != null) family.Dispose();
      if (fonts != null) fonts.Dispose();
      // The font memory is freed after the collection that uses it has been disposed.
      if (fontMemory != IntPtr.Zero) { Marshal.FreeHGlobal(fontMemory); fontMemory = IntPtr.Zero; }
    }
  }
  internal static class LaunchBrandingIntegration {
    internal static void Complete(string result, Action refresh) {
      // The refresh runs only for the "game-started" result, and any exception it throws is
      // swallowed so the launch outcome is not affected.
      if (result != "game-started" || refresh == null) return;
      try { refresh(); } catch (System.Exception) { }
    }
  }
}
