/*
 * Runs a Windows tray app that captures a screen region, saves it as a PNG and uploads it to a
 * Calratec server, which returns a share link. Main picks the server, then resolves a token from
 * several sources in a fixed order, and hands both to Run. Run allows one instance per session and
 * starts the message loop with a CalratecTray. The tray's timers, hotkey, menu and control window
 * all lead into CaptureRegion through the one-shot captureTimer. The shared busy flag keeps two
 * captures from overlapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

public class CalratecTray : ApplicationContext {
    /// <summary>
    /// One HttpClient carries the bearer token on every upload; captureSound stays null when
    /// capture.wav cannot be loaded, so later uses check for null.
    /// </summary>
    private readonly NotifyIcon tray; private readonly Icon appIcon; private readonly System.Media.SoundPlayer captureSound; private readonly HttpClient client = new HttpClient(); private readonly string server;
    /// <summary>
    /// shortcutDown holds the Ctrl+Shift+2 state from the previous poll, so a held key combination
    /// starts only one capture; busy is true from the start of CaptureRegion until its finally
    /// block.
    /// </summary>
    private readonly CalratecHotkey hotkey; private readonly Timer captureTimer; private readonly Timer keyboardTimer; private readonly CalratecControls controls; private bool shortcutDown; private bool busy;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    /// <summary>
    /// The high bit (0x8000) of the result means the key is down at the moment of the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    public static string LogPath;
    [STAThread] public static void Main(string[] args) {
        try {
            Application.EnableVisualStyles();
            // The OR adds TLS 1.2 to the protocols already enabled, rather than replacing them.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            LogPath = Path.Combine(baseDir, "capture.log");
            // The first argument wins, then a trimmed server.txt next to the executable, then the
            // built-in default; an invalid URL makes the Uri constructor throw into the catch
            // below.
            string server = args.Length > 0 ? args[0] : File.Exists(Path.Combine(baseDir, "server.txt")) ? File.ReadAllText(Path.Combine(baseDir, "server.txt")).Trim() : "https://calratec.example";
            bool loopback = new System.Uri(server).IsLoopback;
            string token = Environment.GetEnvironmentVariable("CALRATEC_TOKEN");
            // The .token file beside the executable is used only when the server is loopback, so a
            // local token file is never sent to a remote server.
            if (string.IsNullOrEmpty(token)) { string local = Path.Combine(baseDir, ".token"); if (loopback && File.Exists(local)) token = File.ReadAllText(local).Trim(); }
            // Only a 401 or 403 discards the saved device token; a network failure keeps it, so an
            // offline start does not force re-pairing.
            if (string.IsNullOrEmpty(token)) { token = ReadSavedDeviceToken(); if (!string.IsNullOrEmpty(token) && DeviceTokenRejected(server, token)) { Log("Saved device connection was rejected; reconnecting."); DeleteSavedDeviceToken(); token = null; } }
            // Each step runs only while no token has been found, for example: no environment
            // variable and a rejected device token lead to browser pairing; cancelling pairing
            // falls back to the saved access key, then to the prompt.
            if (string.IsNullOrEmpty(token)) token = PairWithBrowser(server);
            if (string.IsNullOrEmpty(token)) token = ReadSavedToken();
            if (string.IsNullOrEmpty(token)) token = AskForToken();
            // Cancelling every prompt ends the program without showing the tray.
            if (string.IsNullOrEmpty(token)) return;
            // startCapture is true only when no arguments were given.
            Run(server, token, args.Length == 0);
        } catch (Exception ex) { Log(ex.ToString()); MessageBox.Show(ex.Message, "Calratec startup error"); }
    }

    /// <summary>
    /// Creates the per-user Calratec folder under local app data if needed, then returns the
    /// access-key file path in it.
    /// </summary>
    private static string TokenPath() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calratec");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "access-key.bin");
    }
    private static string DeviceTokenPath() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calratec");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "device-token.bin");
    }
    /// <summary>
    /// Reads and decrypts the access key with DPAPI for the current user; a missing or unreadable
    /// file is logged and yields null.
    /// </summary>
    private static string ReadSavedToken() {
        try {
            byte[] protectedBytes = File.ReadAllBytes(TokenPath());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
        } catch (Exception ex) { Log("Saved access key unavailable: " + ex.Message); return null; }
    }
    private static string ReadSavedDeviceToken() {
        try {
            byte[] protectedBytes = File.ReadAllBytes(DeviceTokenPath());
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
        } catch (Exception ex) { Log("Saved device connection unavailable: " + ex.Message); return null; }
    }
    /// <summary>
    /// Encrypted with DPAPI for the current user, so only that Windows account can read it back.
    /// </summary>
    private static void SaveDeviceToken(string token) {
        File.WriteAllBytes(DeviceTokenPath(), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }
    private static void DeleteSavedDeviceToken() { try { File.Delete(DeviceTokenPath()); } catch { } }
    /// <summary>
    /// Probes the screenshots endpoint with the token and treats only 401 or 403 as a rejection;
    /// any exception counts as not rejected.
    /// </summary>
    private static bool DeviceTokenRejected(string server, string token) {
        try {
            using (var client = new HttpClient()) {
                client.Timeout = TimeSpan.FromSeconds(12);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var response = client.GetAsync(server.TrimEnd('/') + "/api/screenshots").GetAwaiter().GetResult())
                    return response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden;
            }
        } catch (Exception ex) { Log("Connection validation unavailable: " + ex.Message); return false; }
    }
    /// <summary>
    /// Starts a pairing session with an empty POST, opens its connect URL in the browser, then
    /// polls in a modal dialog until the server hands out a device token. It returns that token, or
    /// null on cancel, expiry or error.
    /// </summary>
    private static string PairWithBrowser(string server, string existingToken = null) {
        try {
            using (var client = new HttpClient()) {
                client.Timeout = TimeSpan.FromSeconds(12);
                // When existingToken is given, the pairing request is made as that
                // already-connected device.
                if (!string.IsNullOrEmpty(existingToken)) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", existingToken);
                string json;
                using (var empty = new ByteArrayContent(new byte[0]))
                using (var response = client.PostAsync(server.TrimEnd('/') + "/api/pair", empty).GetAwaiter().GetResult()) {
                    if (!response.IsSuccessStatusCode) throw new Exception("The Calratec server could not start a connection.");
                    json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                // The response is checked with fixed patterns: a 10-character code, a 43-character
                // verifier and an http or https connect URL; anything else aborts pairing.
                var code = System.Text.RegularExpressions.Regex.Match(json, "\"code\":\"([A-Za-z0-9]{10})\"");
                var verifier = System.Text.RegularExpressions.Regex.Match(json, "\"verifier\":\"([A-Za-z0-9_-]{43})\"");
                var connect = System.Text.RegularExpressions.Regex.Match(json, "\"connectUrl\":\"(https?://[^\"]+)\"");
                if (!code.Success || !verifier.Success || !connect.Success) throw new Exception("The Calratec server returned an invalid connection.");
                Process.Start(new ProcessStartInfo(connect.Groups[1].Value) { UseShellExecute = true });
                using (var form = new Form { Text = "Connect Calratec", ClientSize = new Size(420, 178), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
                    var body = new Label { Text = "Approve this computer in the browser window that just opened.", AutoSize = false, Location = new Point(18, 20), Size = new Size(385, 45) };
                    var status = new Label { Text = "Waiting for your approval…", AutoSize = false, Location = new Point(18, 75), Size = new Size(385, 26) };
                    var manual = new Button { Text = "Use backup access key", Location = new Point(205, 119), Size = new Size(197, 35), DialogResult = DialogResult.Cancel };
                    form.Controls.Add(body); form.Controls.Add(status); form.Controls.Add(manual); form.CancelButton = manual;
                    // approved stays null unless a poll succeeds, and null is what the Cancel
                    // button path returns.
                    string approved = null; bool polling = false;
                    // A Windows Forms timer, so ticks and the awaits in the handler run on the UI
                    // thread and can touch the labels directly.
                    var timer = new Timer { Interval = 1500 };
                    timer.Tick += async (s, e) => {
                        // The handler is async, so a tick can fire while the previous request is
                        // still pending; polling skips those overlapping ticks.
                        if (polling || form.IsDisposed) return;
                        polling = true;
                        try {
                            using (var request = new HttpRequestMessage(HttpMethod.Get, server.TrimEnd('/') + "/api/pair/" + code.Groups[1].Value)) {
                                // The verifier proves this is the client that started the session,
                                // using the "Pair" scheme instead of Bearer.
                                request.Headers.Authorization = new AuthenticationHeaderValue("Pair", verifier.Groups[1].Value);
                                using (var response = await client.SendAsync(request)) {
                                    // The dialog may have been closed during the await, and the
                                    // labels must not be touched after that.
                                    if (form.IsDisposed)
                                        return;
                                    // Any non-success status ends polling for good; the dialog
                                    // stays open so the user can pick the backup key.
                                    if (!response.IsSuccessStatusCode) { status.Text = "Connection expired. Use the backup key or restart Calratec."; timer.Stop(); return; }
                                    string payload = await response.Content.ReadAsStringAsync();
                                    // A device token has the form "d." plus segments of 32, 32 and
                                    // 43 URL-safe characters; any other payload leaves the timer
                                    // polling.
                                    var match = System.Text.RegularExpressions.Regex.Match(payload, "\"deviceToken\":\"(d\\.[A-Za-z0-9_-]{32}\\.[A-Za-z0-9_-]{32}\\.[A-Za-z0-9_-]{43})\"");
                                    // The token is saved before closing, so the next start can
                                    // reuse it through ReadSavedDeviceToken.
                                    if (match.Success) { approved = match.Groups[1].Value; SaveDeviceToken(approved); timer.Stop(); form.DialogResult = DialogResult.OK; form.Close(); }
                                }
                            }
                        } catch (Exception ex) { Log("Pairing check: " + ex.Message); if (!form.IsDisposed) status.Text = "Still waiting for the server…"; }
                        finally { polling = false; }
                    };
                    // Polling starts only once the dialog is visible.
                    form.Shown += (s, e) => timer.Start();
                    // ShowDialog blocks until approval or cancel; stopping and disposing the timer
                    // afterwards ends any further ticks.
                    form.ShowDialog(); timer.Stop(); timer.Dispose(); return approved;
                }
            }
        } catch (Exception ex) { Log("Pairing unavailable: " + ex.Message); return null; }
    }
    /// <summary>
    /// Prompts for a masked access key; cancel returns null, and a key saved here is read back
    /// later by ReadSavedToken.
    /// </summary>
    private static string AskForToken() {
        using (var dialog = new Form { Text = "Calratec access key", ClientSize = new Size(390, 155), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
            var label = new Label { Text = "Enter your Calratec access key to upload screenshots.", AutoSize = true, Location = new Point(18, 18) };
            var box = new TextBox { Location = new Point(18, 51), Width = 352, UseSystemPasswordChar = true };
            var save = new Button { Text = "Save and continue", Location = new Point(210, 99), Size = new Size(160, 32), DialogResult = DialogResult.OK };
            dialog.Controls.Add(label); dialog.Controls.Add(box); dialog.Controls.Add(save); dialog.AcceptButton = save;
            if (dialog.ShowDialog() != DialogResult.OK) return null;
            var typed = box.Text.Trim();
            // Keys shorter than 16 characters throw, and Main's catch reports the message and ends
            // startup.
            if (typed.Length < 16) throw new Exception("Access key must be at least 16 characters.");
            File.WriteAllBytes(TokenPath(), ProtectedData.Protect(Encoding.UTF8.GetBytes(typed), null, DataProtectionScope.CurrentUser));
            return typed;
        }
    }
    /// <summary>
    /// Appends a line with a sortable local timestamp; all errors are swallowed so logging can
    /// never break a capture.
    /// </summary>
    internal static void Log(string message) { try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch { } }
    public CalratecTray(string url, string token, System.Threading.EventWaitHandle captureRequest, bool startCapture) {
        server = url.TrimEnd('/');
        // Load reads the file now, so a missing or bad sound fails here, not at capture time.
        try { captureSound = new System.Media.SoundPlayer(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "capture.wav")); captureSound.Load(); }
        catch (Exception ex) { Log("Capture sound unavailable: " + ex.Message); if (captureSound != null) captureSound.Dispose(); captureSound = null; }
        client.Timeout = TimeSpan.FromSeconds(30);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The icon file is loaded directly; if it is missing, the constructor throws.
        appIcon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calratec.ico")); tray = new NotifyIcon(); tray.Icon = appIcon; tray.Text = "Calratec - Ctrl+Shift+2 to capture"; tray.Visible = true;
        var menu = new ContextMenuStrip(); menu.Items.Add("Capture region    Ctrl+Shift+2", null, (s,e)=>CaptureRegion());
        menu.Items.Add("Open gallery", null, (s,e)=>Process.Start(server+"/captures"));
        // Only device tokens, marked by the "d." prefix, get the option to pair a browser with
        // this token.
        if (token.StartsWith("d.")) menu.Items.Add("Connect this browser", null, (s,e)=>PairWithBrowser(server, token));
        menu.Items.Add("Open saved captures", null, (s,e)=>Process.Start(SaveFolder())); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("Quit Calratec", null, (s,e)=>ExitThread());
        tray.ContextMenuStrip = menu; tray.DoubleClick += (s,e)=>CaptureRegion();
        // The 180 ms one-shot delay gives the minimized control window time to leave the screen
        // before CaptureRegion grabs it; starting it again while running just restarts the delay.
        captureTimer = new Timer(); captureTimer.Interval = 180; captureTimer.Tick += (s,e)=>{ captureTimer.Stop(); CaptureRegion(); };
        hotkey = new CalratecHotkey(delegate { Log("Hotkey received"); if (!busy) captureTimer.Start(); });
        keyboardTimer = new Timer(); keyboardTimer.Interval = 25;
        keyboardTimer.Tick += delegate {
            // WaitOne(0) checks without blocking, and the auto-reset event clears itself once
            // consumed, so each signal from a second launch triggers one capture.
            if (captureRequest.WaitOne(0) && !busy) { controls.WindowState = FormWindowState.Minimized; captureTimer.Start(); }
            bool down = (GetAsyncKeyState(0x11/*Ctrl*/) & 0x8000) != 0 && (GetAsyncKeyState(0x10/*Shift*/) & 0x8000) != 0 && (GetAsyncKeyState(0x32/*2*/) & 0x8000) != 0;
            // Captures start only on the poll where the combination changes from up to down.
            if (down && !shortcutDown && !busy) { Log("Capture shortcut detected"); captureTimer.Start(); }
            shortcutDown = down;
        };
        keyboardTimer.Start();
        controls = new CalratecControls { Text = "Calratec Capture", ClientSize = new Size(380, 170), StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(243, 246, 237) };
        controls.Icon = appIcon; var label = new Label { Text = "Drag a rectangle to capture your screen.\nCtrl + Shift + 2 works outside this window too.", AutoSize = false, Location = new Point(22, 20), Size = new Size(340, 50), Font = new Font("Segoe UI", 10F) };
        var captureButton = new Button { Text = "Capture region", Location = new Point(22, 85), Size = new Size(336, 46), BackColor = Color.FromArgb(212, 244, 156), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11F) };
        captureButton.Click += delegate { controls.WindowState = FormWindowState.Minimized; captureTimer.Start(); };
        controls.Controls.Add(label); controls.Controls.Add(captureButton);
        // Closing from the title bar only minimizes; other close reasons, such as ExitThread, go
        // through.
        controls.FormClosing += delegate(object s, FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; controls.WindowState = FormWindowState.Minimized; } };
        // Inserted at index 1, so it sits right below "Capture region" in the menu.
        menu.Items.Insert(1, new ToolStripMenuItem("Show capture controls", null, (s, e) => controls.ShowControls()));
        controls.CaptureRequested += delegate { if (!busy) captureTimer.Start(); };
        controls.ShowInTaskbar = true;
        controls.Show(); if (startCapture) captureTimer.Start(); Log("Capture tool ready");
        tray.ShowBalloonTip(2500, "Calratec is ready", "Press Ctrl+Shift+2 and drag a rectangle to capture.", ToolTipIcon.Info);
    }
    private static string SaveFolder() { string f=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),"Calratec"); Directory.CreateDirectory(f); return f; }
    /// <summary>
    /// Grabs the whole virtual screen, lets the user select a region, saves it locally, uploads it
    /// and shares the returned link. async void means callers do not wait, so busy guards re-entry
    /// across the awaits.
    /// </summary>
    private async void CaptureRegion() {
        if (busy)
            return;
        busy = true;
        controls.WindowState = FormWindowState.Minimized;
        string localPath = null;
        try {
            Log("Opening selector");
            // The virtual screen spans all monitors and can have a negative origin; copying from
            // bounds.Location to Point.Empty maps it onto the bitmap's 0,0.
            Rectangle bounds = SystemInformation.VirtualScreen;
            using(Bitmap full=new Bitmap(bounds.Width,bounds.Height)) {
                using(Graphics gfx=Graphics.FromImage(full)) gfx.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size);
                using(CalratecSelector selector=new CalratecSelector(full,bounds)) {
                    if(selector.ShowDialog()!=DialogResult.OK) { Log("Capture cancelled"); return; }
                    using(Bitmap selected=full.Clone(selector.Selection,PixelFormat.Format32bppArgb)) {
                        string title="Capture "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff");
                        // The milliseconds in the name keep captures taken within the same second
                        // apart; the file is written before the upload, so a failed upload still
                        // leaves a copy.
                        localPath=Path.Combine(SaveFolder(),title+".png"); selected.Save(localPath,ImageFormat.Png);
                        Log("Region saved: "+selected.Width+"x"+selected.Height);
                        try { if(captureSound != null) captureSound.Play(); } catch(Exception ex){ Log("Capture sound: "+ex.Message); }
                        using(var content=new ByteArrayContent(File.ReadAllBytes(localPath))) {
                            content.Headers.ContentType=new MediaTypeHeaderValue("image/png");
                            // The title is escaped because it contains spaces.
                            using(var response=await client.PostAsync(server+"/api/screenshots?title="+Uri.EscapeDataString(title),content)) {
                                if(!response.IsSuccessStatusCode) throw new Exception("Upload failed ("+(int)response.StatusCode+"). Check the Calratec connection in your browser.");
                                string json=await response.Content.ReadAsStringAsync();
                                // Only a 6-character alphanumeric id or a 32-character lowercase
                                // hex id is accepted.
                                var match=System.Text.RegularExpressions.Regex.Match(json,"\"id\":\"([A-Za-z0-9]{6}|[a-f0-9]{32})\"");
                                if(!match.Success) throw new Exception("The server returned an invalid response.");
                                string link=server+"/s/"+match.Groups[1].Value;
                                bool copied=false;
                                // A clipboard failure is only logged; copied then picks the
                                // balloon text below.
                                try { Clipboard.SetText(link); copied=true; } catch(Exception ex) { Log("Could not copy share link: "+ex.Message); }
                                Log("Upload complete");
                                try {
                                    Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                                    Log("Screenshot opened in default browser");
                                } catch(Exception browserEx) {
                                    Log("Could not open browser: "+browserEx.Message);
                                    MessageBox.Show("Your screenshot was uploaded, but the browser could not open.\n\n"+link,"Calratec",MessageBoxButtons.OK,MessageBoxIcon.Information);
                                }
                                tray.ShowBalloonTip(3500,"Captured. Saved.",copied?"Your screenshot link is on the clipboard.":"Your screenshot is available in the gallery.",ToolTipIcon.Info);
                            }
                        }
                    }
                }
            }
        } catch(Exception ex) { Log(ex.ToString()); MessageBox.Show(ex.Message+(localPath!=null?"\n\nYour screenshot is safe at:\n"+localPath:""),"Calratec",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        finally { busy = false; }
    }
    /// <summary>
    /// Disposes every resource the tray owns, then lets the base class end the message loop.
    /// </summary>
    protected override void ExitThreadCore() { hotkey.Dispose(); captureTimer.Dispose(); keyboardTimer.Dispose(); controls.Dispose(); tray.Dispose(); appIcon.Dispose(); if (captureSound != null) captureSound.Dispose(); client.Dispose(); base.ExitThreadCore(); }
    public static void Run(string server, string token, bool startCapture) {
        // The named event lets a second launch ask this instance to capture; "Local\" limits it
        // and the mutex to the current session.
        using(var captureRequest=new System.Threading.EventWaitHandle(false,System.Threading.EventResetMode.AutoReset,@"Local\CalratecCaptureRequest")) {
            bool created; using(new System.Threading.Mutex(true,@"Local\CalratecCapture",out created)) {
                // A mutex that already existed means another instance runs: signal it to capture
                // and exit without showing anything.
                if(!created) { captureRequest.Set(); return; }
                SetProcessDPIAware(); Application.EnableVisualStyles();
                // Installing this context lets awaits in the UI handlers resume on the UI thread.
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run(new CalratecTray(server,token,captureRequest,startCapture));
            }
        }
    }
}
