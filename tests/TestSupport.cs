using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace X2ExcelExport.Tests;

internal static class Wait
{
    public static void Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(10);
        }
    }

    /// <summary>Reads on the main thread, where the app changes its bound collections.</summary>
    public static T OnMainThread<T>(Func<T> read) =>
        Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(read).GetAwaiter().GetResult();

    public static async Task<T> For<T>(Task<T> task, int timeoutMs = 30000)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(timeoutMs)));
        // Leave the thread that completed the task, which may be raising an event still.
        await Task.Yield();
        return await task;
    }
}

/// <summary>
/// A UI thread: it runs the work posted to it in order, and is itself the thread that waits for
/// the call it starts.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        if (!_queue.IsAddingCompleted)
            _queue.Add((d, state));
    }

    public T Run<T>(Func<Task<T>> start, int timeoutMs)
    {
        T result = default!;
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            var task = start();
            task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (work, state) in _queue.GetConsumingEnumerable())
                work(state);
            result = task.GetAwaiter().GetResult();
        }) { IsBackground = true };
        thread.Start();
        Assert.True(thread.Join(timeoutMs), "the call did not return");
        return result;
    }
}

/// <summary>
/// Tests that use the stand-ins share their per-process state (the native unit, the environment),
/// so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class StandInCollection
{
    public const string Name = "Stand-ins";
}

/// <summary>
/// A temporary copy of the sample unit in stubs/usb/device, plugged in through X2_DEVICE_DIR.
/// </summary>
internal sealed class DeviceFolder : IDisposable
{
    // The native side reads the C environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    public static readonly string RepositoryRoot = FindRoot();

    private static readonly string Sample = System.IO.Path.Combine(RepositoryRoot, "stubs", "usb", "device");

    /// <summary>A file of the sample unit, e.g. "async/probestate/probestate.xml".</summary>
    public static string SampleText(string relativePath) => File.ReadAllText(System.IO.Path.Combine(Sample, relativePath));

    public string Path { get; }

    public DeviceFolder(bool withAsyncFiles = true)
    {
        Path = Directory.CreateTempSubdirectory("x2-unit-").FullName;
        foreach (var file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
        {
            var relative = System.IO.Path.GetRelativePath(Sample, file);
            if (!withAsyncFiles && relative.StartsWith("async"))
                continue;
            var target = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Plug();
    }

    public void Plug() => SetEnv("X2_DEVICE_DIR", Path, 1);

    public static void Unplug() => UnsetEnv("X2_DEVICE_DIR");

    /// <summary>Puts a file in place whole, so the unit never sends it half written.</summary>
    public void Drop(string relativePath, string content)
    {
        var target = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
        var staging = System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N"));
        File.WriteAllText(staging, content);
        File.Move(staging, target, overwrite: true);
    }

    public void Dispose()
    {
        Unplug();
        Directory.Delete(Path, recursive: true);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(dir.FullName, "X2ExcelExport.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Excel's state for the osascript stand-in: a temporary copy of stubs/excel/workbooks.json.
/// </summary>
internal sealed class ExcelState : IDisposable
{
    static ExcelState()
    {
        var stubs = System.IO.Path.Combine(DeviceFolder.RepositoryRoot, "stubs", "excel");
        Environment.SetEnvironmentVariable("PATH", stubs + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public string Path { get; } = System.IO.Path.GetTempFileName();

    public ExcelState()
    {
        File.Copy(System.IO.Path.Combine(DeviceFolder.RepositoryRoot, "stubs", "excel", "workbooks.json"), Path, overwrite: true);
        Environment.SetEnvironmentVariable("EXCEL_STATE", Path);
    }

    public JsonNode Read() => JsonNode.Parse(File.ReadAllText(Path))!;

    public void Change(Action<JsonNode> change)
    {
        var state = Read();
        change(state);
        File.WriteAllText(Path + ".new", state.ToJsonString());
        File.Move(Path + ".new", Path, overwrite: true);
    }

    public JsonNode Workbook(JsonNode state, string name) =>
        state["workbooks"]!.AsArray().First(b => (string?)b!["name"] == name)!;

    public string? Cell(string workbook, string sheet, string address) =>
        (string?)Workbook(Read(), workbook)["sheets"]![sheet]![address];

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EXCEL_STATE", null);
        File.Delete(Path);
    }
}
