/*
 * Hosts one WebView2 control that fills a DPI-scaled window, initializes it with a user data
 * folder under local app data, and navigates it to index.html. The runtime copy written by Program
 * is preferred, with a fallback to a copy next to the executable. After loading, the form acts as
 * a request/response bridge. The page posts JSON text carrying id, method and args. The handler
 * dispatches to HandleBridgeCall, which reads, writes, lists or deletes .json files in a "data"
 * folder beside the executable. Each reply echoes the id with ok plus either result or error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace KantanListSortApp
{
    public class MainForm : Form
    {
        private WebView2 _webView;
        /// <summary>
        /// Shared by message parsing, replies and file contents; MaxJsonLength is raised so large
        /// tables are not rejected by the default length limit.
        /// </summary>
        private readonly JavaScriptSerializer _serializer;

        public MainForm()
        {
            _serializer = new JavaScriptSerializer();
            _serializer.MaxJsonLength = int.MaxValue;

            this.AutoScaleMode = AutoScaleMode.Dpi;
            
            // DPIスケール計算
            double scale = 1.0;
            try
            {
                using (var g = this.CreateGraphics())
                {
                    // Values below 96 DPI are clamped to 1.0, so the window is never smaller than
                    // its base size.
                    scale = Math.Max(1.0, g.DpiX / 96.0);
                }
            }
            catch { scale = 1.0; }

            this.Text = "かんたん！リスト表並べ替えアプリ";
            // Example: at 144 DPI the scale is 1.5, giving a 1980×1320 window with a 1200×900
            // minimum.
            this.Width = (int)Math.Round(1320 * scale);
            this.Height = (int)Math.Round(880 * scale);
            this.MinimumSize = new System.Drawing.Size((int)Math.Round(800 * scale), (int)Math.Round(600 * scale));
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(241, 245, 249); // bg-slate-100

            // アイコンを設定
            try
            {
                // Uses narabe.ico beside the executable if present, otherwise the executable's own
                // icon; any failure keeps the default icon.
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "narabe.ico");
                if (File.Exists(iconPath))
                {
                    this.Icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch { }

            // Creates the data folder up front; HandleBridgeCall also calls EnsureDataDirectory on
            // every request, so the folder is recreated if it is removed while running.
            EnsureDataDirectory();

            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            this.Controls.Add(_webView);

            this.Load += MainForm_Load;
        }

        /// <summary>
        /// As an async void event handler it catches every exception itself, including a missing
        /// WebView2 runtime, and reports it in a message box; the window then stays open but empty.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KantanListSortApp", "WebView2UserData");
                if (!Directory.Exists(userDataDir))
                {
                    Directory.CreateDirectory(userDataDir);
                }

                // A null browser folder selects the installed WebView2 runtime; the user data
                // folder holds the browser profile.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataDir, null);
                await _webView.EnsureCoreWebView2Async(env);

                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Subscribed before Navigate so that messages the page posts while it loads are
                // not missed.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                string htmlPath = Path.Combine(Program.GetRuntimeDirectory(), "index.html");
                // If neither copy exists, the runtime path is kept and navigation targets a
                // missing file.
                if (!File.Exists(htmlPath))
                {
                    string fallback = Path.Combine(GetAppBaseDirectory(), "index.html");
                    if (File.Exists(fallback)) htmlPath = fallback;
                }
                
                _webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Microsoft Edge WebView2 ランタイムの初期化に失敗しました。\nWindows Update または Microsoft 公式サイトから WebView2 ランタイムをインストールしてください。\n\n詳細: " + ex.Message, "起動エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static string GetAppBaseDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string EnsureDataDirectory()
        {
            string baseDir = GetAppBaseDirectory();
            string dataDir = Path.Combine(baseDir, "data");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            return dataDir;
        }

        /// <summary>
        /// Path.GetFileName drops any directory part first, so "..\x.json" becomes "x.json". The
        /// name must then end in .json and contain only ASCII letters, digits, '_', '-' and '.'.
        /// Example: "list-1.json" passes, while "表.json" and "a b.json" throw. The
        /// ArgumentException becomes an error reply.
        /// </summary>
        private static string SanitizeJsonFileName(string fileName)
        {
            string name = Path.GetFileName(fileName ?? "");
            if (string.IsNullOrEmpty(name) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid JSON file name: " + fileName);
            }
            // 安全な文字のみを許可
            foreach (char c in name)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.'))
                {
                    throw new ArgumentException("Unsafe characters in file name: " + fileName);
                }
            }
            return name;
        }

        /// <summary>
        /// The page must post a JSON string. The id is kept outside the try so failures after it
        /// has been read still reply with the caller's id. A failure before that replies with an
        /// empty id. A null message returns without any reply.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string id = "";
            try
            {
                string msgJson = e.TryGetWebMessageAsString();
                var message = _serializer.Deserialize<Dictionary<string, object>>(msgJson);
                if (message == null) return;

                id = message.ContainsKey("id") && message["id"] != null ? message["id"].ToString() : "";
                string method = message.ContainsKey("method") && message["method"] != null ? message["method"].ToString() : "";
                
                object[] args = null;
                // JavaScriptSerializer can surface arrays as object[] or ArrayList, so both are
                // accepted. A missing or non-array args value stays null, which every method
                // treats as no arguments.
                if (message.ContainsKey("args") && message["args"] is object[])
                {
                    args = (object[])message["args"];
                }
                else if (message.ContainsKey("args") && message["args"] is ArrayList)
                {
                    ArrayList argList = (ArrayList)message["args"];
                    args = argList.ToArray();
                }

                object resultData = HandleBridgeCall(method, args);

                var response = new Dictionary<string, object>();
                response["id"] = id;
                response["ok"] = true;
                response["result"] = resultData;
                _webView.CoreWebView2.PostWebMessageAsJson(_serializer.Serialize(response));
            }
            catch (Exception ex)
            {
                var errorResponse = new Dictionary<string, object>();
                errorResponse["id"] = id;
                errorResponse["ok"] = false;
                errorResponse["error"] = ex.Message;
                _webView.CoreWebView2.PostWebMessageAsJson(_serializer.Serialize(errorResponse));
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive method name. An unknown name throws, which the
        /// caller reports as ok false with the message "Unknown method: name".
        /// </summary>
        private object HandleBridgeCall(string method, object[] args)
        {
            string dataDir = EnsureDataDirectory();

            if (method == "getInfo")
            {
                var info = new Dictionary<string, object>();
                info["isDesktop"] = true;
                info["baseDir"] = GetAppBaseDirectory();
                info["dataDir"] = dataDir;
                return info;
            }
            else if (method == "listJsonFiles")
            {
                var results = new List<Dictionary<string, object>>();
                // Scans only the top level of the data folder. app_config.json is skipped. A file
                // is listed only if it parses to an object with cells, title or rows. Unreadable
                // or unparsable files are silently skipped.
                string[] files = Directory.GetFiles(dataDir, "*.json");
                foreach (string f in files)
                {
                    string fileName = Path.GetFileName(f);
                    if (string.Equals(fileName, "app_config.json", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        string text = File.ReadAllText(f, System.Text.Encoding.UTF8);
                        var parsed = _serializer.Deserialize<Dictionary<string, object>>(text);
                        if (parsed != null)
                        {
                            if (parsed.ContainsKey("cells") || parsed.ContainsKey("title") || parsed.ContainsKey("rows"))
                            {
                                string fileNameNoExt = Path.GetFileNameWithoutExtension(fileName);
                                // Empty or missing fields fall back: a file "t1.json" without id
                                // or title is listed with id "t1" and title "t1". Without
                                // updatedAt, the file's UTC last-write time is used in round-trip
                                // "o" format.
                                string idStr = parsed.ContainsKey("id") && parsed["id"] != null && parsed["id"].ToString() != "" ? parsed["id"].ToString() : fileNameNoExt;
                                string titleStr = parsed.ContainsKey("title") && parsed["title"] != null && parsed["title"].ToString() != "" ? parsed["title"].ToString() : fileNameNoExt;
                                string updatedAtStr = parsed.ContainsKey("updatedAt") && parsed["updatedAt"] != null ? parsed["updatedAt"].ToString() : File.GetLastWriteTimeUtc(f).ToString("o");

                                var item = new Dictionary<string, object>();
                                item["id"] = idStr;
                                item["fileName"] = fileName;
                                item["title"] = titleStr;
                                item["updatedAt"] = updatedAtStr;
                                results.Add(item);
                            }
                        }
                    }
                    catch { }
                }
                return results;
            }
            else if (method == "readJson")
            {
                string fileName = args != null && args.Length > 0 && args[0] != null ? args[0].ToString() : "";
                string safe = SanitizeJsonFileName(fileName);
                string path = Path.Combine(dataDir, safe);
                // A missing file yields a successful reply whose result is null, not an error.
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                return _serializer.DeserializeObject(text);
            }
            else if (method == "writeJson")
            {
                string fileName = args != null && args.Length > 0 && args[0] != null ? args[0].ToString() : "";
                object data = args != null && args.Length > 1 ? args[1] : null;
                string safe = SanitizeJsonFileName(fileName);
                string path = Path.Combine(dataDir, safe);
                // The value arrives already parsed from the message and is re-serialized,
                // overwriting any existing file. UTF8Encoding(false) writes no byte-order mark.
                // Missing data writes the text "null".
                string json = _serializer.Serialize(data);
                File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
                return true;
            }
            else if (method == "deleteJson")
            {
                string fileName = args != null && args.Length > 0 && args[0] != null ? args[0].ToString() : "";
                string safe = SanitizeJsonFileName(fileName);
                string path = Path.Combine(dataDir, safe);
                // Deleting a file that does not exist still returns true, so repeated deletes
                // succeed.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            else if (method == "openDataFolder")
            {
                // Opens the folder in Explorer without waiting for it and returns the folder path.
                Process.Start("explorer.exe", dataDir)?.Dispose();
                return dataDir;
            }
            
            throw new NotSupportedException("Unknown method: " + method);
        }
    }
}
