/*
 * Sets the process DPI mode, hooks assembly resolution so referenced DLLs embedded as resources
 * are loaded from memory, then writes the embedded WebView2 loader and HTML page into a per-user
 * runtime folder before running the main form. The order in Main matters: DPI awareness is set
 * before any window exists, and the resolve handler is attached before code that needs embedded
 * assemblies runs. The runtime folder path is cached in one static field and reached through
 * GetRuntimeDirectory, which MainForm also calls to find index.html.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KantanListSortApp
{
    internal static class Program
    {
        /// <summary>
        /// Cached runtime folder path; empty until GetRuntimeDirectory first runs, then reused for
        /// every later call.
        /// </summary>
        private static string _runtimeDir;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main()
        {
            // Runs first because a process's DPI awareness has to be chosen before any window is
            // created.
            EnableHighDpiSupport();
            // Attached before PrepareRuntimeAssets and MainForm so that any referenced assembly
            // missing from disk is served from the embedded resources when first needed.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
            PrepareRuntimeAssets();
            
            // 重要: これを呼ばないと TextRenderer.MeasureText 等で文字切れが発生する
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(CreateMainForm());
        }

        /// <summary>
        /// Mono loads the types of a class's fields when it compiles a method that creates it, so
        /// MainForm is created here, compiled only after the resolve handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Form CreateMainForm()
        {
            return new MainForm();
        }

        /// <summary>
        /// Tries the three APIs from newest to oldest and stops at the first that reports success.
        /// Each attempt sits in its own try/catch because calling an export that the running
        /// Windows lacks throws, and swallowing that lets the next fallback run.
        /// </summary>
        private static void EnableHighDpiSupport()
        {
            try
            {
                // Per-Monitor V2 (推奨)
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
                // Per-Monitor V1 フォールバック
                if (SetProcessDpiAwarenessContext(new IntPtr(-3))) return;
            }
            catch { }

            try
            {
                // PROCESS_PER_MONITOR_DPI_AWARE
                if (SetProcessDpiAwareness(2) == 0) return;
            }
            catch { }

            try
            {
                SetProcessDPIAware();
            }
            catch { }
        }

        /// <summary>
        /// Turns a request such as "Foo, Version=..., Culture=..." into the resource name
        /// "KantanListSortApp.Foo.dll". Returning null when no such resource exists lets the
        /// runtime continue its normal failure path.
        /// </summary>
        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;
            var resourceName = "KantanListSortApp." + assemblyName + ".dll";
            
            // 一時ディレクトリを挟まず、直接メモリロードする
            var executingAssembly = Assembly.GetExecutingAssembly();
            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                
                // Stream.Read may return fewer bytes than requested, so it loops until the buffer
                // is full; a read of 0 ends the loop early.
                byte[] assemblyData = new byte[stream.Length];
                int bytesRead = 0;
                while (bytesRead < assemblyData.Length)
                {
                    int read = stream.Read(assemblyData, bytesRead, assemblyData.Length - bytesRead);
                    if (read <= 0) break;
                    bytesRead += read;
                }
                
                return Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// Builds %LOCALAPPDATA%\KantanListSortApp\runtime on first use and creates the folder if
        /// needed.
        /// </summary>
        internal static string GetRuntimeDirectory()
        {
            if (string.IsNullOrEmpty(_runtimeDir))
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                _runtimeDir = Path.Combine(localAppData, "KantanListSortApp", "runtime");
                if (!Directory.Exists(_runtimeDir))
                {
                    Directory.CreateDirectory(_runtimeDir);
                }
            }
            return _runtimeDir;
        }

        /// <summary>
        /// Both files go into the runtime folder. The loader is then loaded once with LoadLibrary,
        /// so a later load of a module with the same name can resolve to this copy. The return
        /// value is ignored, so a failed load goes unreported.
        /// </summary>
        private static void PrepareRuntimeAssets()
        {
            string baseDir = GetRuntimeDirectory();

            // WebView2Loader.dll を %LOCALAPPDATA% に展開
            ExtractResourceToFile("KantanListSortApp.WebView2Loader.dll", Path.Combine(baseDir, "WebView2Loader.dll"));
            
            // index.html を %LOCALAPPDATA% に展開
            ExtractResourceToFile("KantanListSortApp.index.html", Path.Combine(baseDir, "index.html"));

            // 展開された WebView2Loader.dll を事前にロード
            string loaderPath = Path.Combine(baseDir, "WebView2Loader.dll");
            if (File.Exists(loaderPath))
            {
                LoadLibrary(loaderPath);
            }
        }

        /// <summary>
        /// Returns quietly when the resource does not exist.
        /// </summary>
        private static void ExtractResourceToFile(string resourceName, string destinationPath)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return;

                byte[] data = new byte[stream.Length];
                int bytesRead = 0;
                while (bytesRead < data.Length)
                {
                    int read = stream.Read(data, bytesRead, data.Length - bytesRead);
                    if (read <= 0) break;
                    bytesRead += read;
                }

                // 既に同じ内容のファイルが存在していれば上書きしない（高速化）
                bool writeFile = true;
                // The length is compared first; an existing file of equal size is kept only when its
                // bytes match the resource.
                if (File.Exists(destinationPath))
                {
                    var fi = new FileInfo(destinationPath);
                    if (fi.Length == data.Length && File.ReadAllBytes(destinationPath).SequenceEqual(data))
                    {
                        writeFile = false;
                    }
                }

                if (writeFile)
                {
                    // Write failures, such as the file being locked by a running copy, are
                    // swallowed and leave the existing file in place.
                    try
                    {
                        File.WriteAllBytes(destinationPath, data);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
