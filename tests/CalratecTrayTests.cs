using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>Runs Calratec.exe under Mono on the test display against the server stand-in.</summary>
public class CalratecTrayTests : IDisposable
{
    private const string AcceptedKey = "accepted-key-0123456789";
    private static readonly string here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A fresh folder for each test instance, used as HOME, so each test counts only its own saved
    /// captures.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "calratec-home-" + Guid.NewGuid().ToString("N"));
    private readonly string server;
    private readonly Process stand;
    private Process app;

    public CalratecTrayTests()
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        server = "http://127.0.0.1:" + port;
        free.Stop();
        Directory.CreateDirectory(home);
        stand = Start("mono", "CalratecServer.exe " + port + " " + AcceptedKey);
        stand.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        // app is null in tests that never call CaptureWith, and stand may already have exited
        // after the token test kills it.
        foreach (Process process in new[] { app, stand }.Where(p => p != null)) { if (!process.HasExited) process.Kill(); process.Dispose(); }
        Directory.Delete(home, true);
    }

    private static Process Start(string program, string arguments, Action<ProcessStartInfo> prepare = null)
    {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = here };
        if (prepare != null) prepare(info);
        return Process.Start(info);
    }

    private static string Run(string program, string arguments)
    {
        using (Process process = Start(program, arguments))
        {
            // Waits at most 30 s and then kills the tool, so a hung xdotool search cannot stall
            // the test.
            if (!process.WaitForExit(30000)) process.Kill();
            return process.StandardOutput.ReadToEnd();
        }
    }

    private static string WaitForLog(string pattern)
    {
        string log = "";
        // Polls every 100 ms for up to 300 tries, about 30 s in all. A missing or busy log counts
        // as no match yet, and Assert.Matches then fails showing the last text read.
        for (int i = 0; i < 300 && !Regex.IsMatch(log, pattern); i++)
        {
            Thread.Sleep(100);
            try { log = File.ReadAllText(Path.Combine(here, "capture.log")); } catch (IOException) { }
        }
        Assert.Matches(pattern, log);
        return log;
    }

    /// <summary>Starts Calratec with the key, presses Ctrl+Shift+2 and drags from (100,100) to (300,250).</summary>
    private string CaptureWith(string key)
    {
        // Removes any log left by an earlier run, so a stale ready or upload line cannot satisfy
        // the waits below.
        File.Delete(Path.Combine(here, "capture.log"));
        // Without a sound card, Mono's SoundPlayer never finishes unless ALSA has a null device.
        File.WriteAllText(Path.Combine(home, ".asoundrc"), "pcm.!default { type null }\n");
        app = Start("mono", "Calratec.exe " + server, info => { info.EnvironmentVariables["HOME"] = home; info.EnvironmentVariables["CALRATEC_TOKEN"] = key; });
        WaitForLog("Capture tool ready");
        Run("xdotool", "keydown ctrl+shift+2 sleep 0.3 keyup ctrl+shift+2");
        Run("xdotool", "search --sync --onlyvisible --name \"Select a region\"");
        // Dragging from (100,100) to (300,250) selects a region 200 by 150, the size the upload
        // test expects.
        Run("xdotool", "mousemove 100 100 mousedown 1 sleep 0.1 mousemove 200 175 sleep 0.1 mousemove 300 250 sleep 0.1 mouseup 1");
        return WaitForLog("Upload complete|Upload failed");
    }

    [Fact]
    public async Task CaptureUploadsTheRegionAndCopiesItsLink()
    {
        CaptureWith(AcceptedKey);
        using (var client = new HttpClient())
        {
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AcceptedKey);
            MatchCollection uploads = Regex.Matches(await client.GetStringAsync(server + "/api/screenshots"), "\"id\":\"(\\w+)\",\"title\":\"([^\"]*)\"");
            Assert.Single(uploads);
            Assert.StartsWith("Capture ", uploads[0].Groups[2].Value);
            using (var image = new Bitmap(await client.GetStreamAsync(server + "/s/" + uploads[0].Groups[1].Value)))
                Assert.Equal(new Size(200, 150), image.Size);
            Assert.Equal(server + "/s/" + uploads[0].Groups[1].Value, Run("xclip", "-o -selection clipboard"));
        }
        Assert.Single(Directory.GetFiles(Path.Combine(home, "Pictures", "Calratec"), "Capture *.png"));
    }

    [Fact]
    public void RefusedUploadKeepsTheCaptureOnDisk()
    {
        Assert.Contains("Upload failed (401)", CaptureWith("refused-key-0123456789"));
        Assert.Single(Directory.GetFiles(Path.Combine(home, "Pictures", "Calratec"), "Capture *.png"));
    }

    [Fact]
    public void SavedDeviceTokenIsDroppedOnlyWhenTheServerRefusesIt()
    {
        MethodInfo rejected = typeof(CalratecTray).GetMethod("DeviceTokenRejected", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.True((bool)rejected.Invoke(null, new object[] { server, "d.unknown" }));
        Assert.False((bool)rejected.Invoke(null, new object[] { server, AcceptedKey }));
        stand.Kill();
        stand.WaitForExit();
        Assert.False((bool)rejected.Invoke(null, new object[] { server, AcceptedKey }));
    }
}
