using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Plays the parent program: starts the stand-in build under mono with its own window file (STUB_WINDOWS), writes
// the init line and releases on its stdin and reads its JSON lines, with generous limits and no timing asserted.
sealed class Parent : IDisposable
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/bin/Debug/net48/Capture.exe"));
    public static int Me => Environment.ProcessId;
    public static string Init(int pid) => $"{{\"hwnd\":\"100\",\"pid\":{pid},\"windowPid\":{Me}}}";
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly Process p;
    public Parent(string? init)
    {
        Window(Me, 640, 480);
        var start = new ProcessStartInfo("mono", Exe) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["STUB_WINDOWS"] = Path.Combine(dir, "windows");
        p = Process.Start(start)!; p.StandardInput.AutoFlush = true;
        if (init != null) Send(init);
    }
    // Written whole, then renamed, so that the program never reads half a file.
    public void Window(int owner, int width, int height)
    {
        var f = Path.Combine(dir, "windows"); File.WriteAllText(f + ".new", $"100 {owner} {width} {height}\n"); File.Move(f + ".new", f, true);
    }
    public void Send(string line) => p.StandardInput.WriteLine(line);
    public JsonElement Next(string type)
    {
        var limit = Stopwatch.StartNew();
        while (true) {
            var read = p.StandardOutput.ReadLineAsync(); Assert.True(read.Wait(Math.Max(0, 30000 - (int)limit.ElapsedMilliseconds)), $"no {type} in 30 s");
            Assert.NotNull(read.Result);
            var e = JsonDocument.Parse(read.Result!).RootElement; var got = e.GetProperty("type").GetString();
            if (got == type) return e;
            Assert.False(got == "error", read.Result);
        }
    }
    public int Exit() { Assert.True(p.WaitForExit(30000), "no exit in 30 s"); return p.ExitCode; }
    public JsonElement Fails(string code) { var e = Next("error"); Assert.Equal(code, e.GetProperty("error").GetString()); Assert.Equal(1, Exit()); return e; }
    public string Rest() { Exit(); return p.StandardOutput.ReadToEnd(); }
    public void CloseInput() => p.StandardInput.Close();
    public void Dispose() { if (!p.HasExited) p.Kill(); p.Dispose(); Directory.Delete(dir, true); }
}
