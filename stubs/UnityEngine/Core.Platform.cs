// Stand-in for the Unity engine: the platform — Application, Screen, Display, SystemInfo, QualitySettings, Debug
// (to stderr), SceneManagement.Scene, Profiling.Profiler, and the namespaces the game only imports.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22,
        Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36,
        Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42,
    }

    public static class Application
    {
        static string dataDir;

        /// <summary>
        /// This is fixed to WindowsPlayer on whatever OS the process runs on, whereas Unity reports
        /// the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        /// <summary>True when the process was started with -batchmode (no window, as Unity's player takes it).</summary>
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The page URL of a web build; empty for a desktop player.</summary>
        public static string absoluteURL => "";
        public static string version => "1.0";
        public static string productName => "Jalsafen";
        public static string companyName => "DrariRa";
        public static string identifier => "com." + companyName + "." + productName;
        /// <summary>The player's data folder beside the executable, as a Windows player has it.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data").Replace('\\', '/');

        public static SystemLanguage systemLanguage
        {
            get
            {
                var c = CultureInfo.CurrentUICulture;
                if (c.TwoLetterISOLanguageName == "zh") return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK")
                    ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                while (!c.IsNeutralCulture && !Equals(c.Parent, c) && !string.IsNullOrEmpty(c.Parent.Name)) c = c.Parent;
                return Enum.TryParse(c.EnglishName, out SystemLanguage l) ? l : SystemLanguage.Unknown;
            }
        }

        /// <summary>
        /// Where saved data lives: $JALSAFEN_DATA if set, else {local application data}/DrariRa/Jalsafen
        /// (~/.local/share/DrariRa/Jalsafen on Linux). Created on first use.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (dataDir != null) return dataDir;
                // The JALSAFEN_DATA override and the Local (not LocalLow) folder differ from a
                // Unity Windows player. That player uses AppData/LocalLow/company/product and
                // reads no environment variable.
                string dir = Environment.GetEnvironmentVariable("JALSAFEN_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                        companyName, productName);
                Directory.CreateDirectory(dir);
                return dataDir = dir;
            }
        }

        /// <summary>There is no browser here: the URL is printed to stdout.</summary>
        public static void OpenURL(string url) => Console.Out.WriteLine("OpenURL: " + url);

        public static void Quit() => Host.QuitRequested = true;
        /// <summary>
        /// The exitCode is ignored here, though Unity's player exits with it. Both overloads only
        /// set Host.QuitRequested.
        /// </summary>
        public static void Quit(int exitCode) => Host.QuitRequested = true;
    }

    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public static class Screen
    {
        static int w = 1920, h = 1080;

        public static int width => w;
        public static int height => h;
        /// <summary>
        /// This is fixed at 96 whatever the monitor is, while Unity reports the screen's actual
        /// DPI.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        /// <summary>The whole screen: a desktop window has no notch or rounded corners.</summary>
        public static Rect safeArea => new Rect(0, 0, w, h);
        public static Rect[] cutouts => new Rect[0];
        public static Resolution currentResolution => new Resolution
            { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>
        /// The new size applies at once here, and widths or heights below 1 become 1 through
        /// SetSize. Unity applies a resolution change only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetSize(width, height);
            fullScreen = fullscreen;
        }

        internal static void SetSize(int width, int height)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
        }
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays => new[] { main };
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        /// <summary>The project renders in linear space (URP).</summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    /// <summary>No graphics device: nothing is drawn, texture data is kept in memory in any format.</summary>
    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "None";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static bool supportsAsyncGPUReadback => false;
        /// <summary>
        /// This returns true for every format here, while Unity answers according to the graphics
        /// device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class Debug
    {
        public static bool isDebugBuild => Host.DevelopmentBuild;

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogFormat(string format, params object[] args) => Write("", string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);

        static void Write(string level, object message)
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            Console.Error.WriteLine(level + text);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21,
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one scene: the game builds its world in code and never loads another.</summary>
    public struct Scene
    {
        bool valid;
        public string name => valid ? "Main" : null;
        public bool isLoaded => valid;
        public int buildIndex => valid ? 0 : -1;
        public bool IsValid() => valid;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>Bytes in use on the managed heap.</summary>
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        /// <summary>Bytes the managed heap holds, used or not.</summary>
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

// Namespaces the game imports without using a name from them.
namespace UnityEngine.Audio { internal static class NamespaceMarker { } }
namespace UnityEngine.AI { internal static class NamespaceMarker { } }
namespace UnityEngine.EventSystems { internal static class NamespaceMarker { } }
namespace UnityEngine.Scripting { internal static class NamespaceMarker { } }
