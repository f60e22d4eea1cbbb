using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// The tests share one fixed loopback port (test.runsettings) and XDG_DATA_HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Answers every request on the port that test.runsettings names with Status and Body, and counts them.
/// </summary>
internal sealed class ReleaseServer : IDisposable {
    private readonly HttpListener listener = new HttpListener();
    internal int Status = 200;
    internal byte[] Body;
    internal int Requests;

    internal ReleaseServer(byte[] body) {
        Body = body;
        listener.Prefixes.Add("http://127.0.0.1:18646/");
        listener.Start();
        Serve();
    }

    private async void Serve() {
        while (true) {
            HttpListenerContext context;
            try {
                context = await listener.GetContextAsync();
            } catch (Exception) {
                return;
            }
            context.Response.StatusCode = Status;
            context.Response.ContentLength64 = Body.Length;
            context.Response.OutputStream.Write(Body, 0, Body.Length);
            context.Response.Close();
            Interlocked.Increment(ref Requests);
        }
    }

    /// <summary>A small zip whose one entry has the launcher's name: not the pinned release.</summary>
    internal static byte[] Package() {
        using (MemoryStream data = new MemoryStream()) {
            using (ZipArchive archive = new ZipArchive(data, ZipArchiveMode.Create))
            using (StreamWriter entry = new StreamWriter(archive.CreateEntry(Downloader.EntryName).Open(), Encoding.UTF8))
                entry.Write("placeholder");
            return data.ToArray();
        }
    }

    internal static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), "gallafen-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public void Dispose() {
        listener.Close();
    }
}

internal sealed class Reports : IProgress<InstallProgress> {
    internal readonly List<InstallProgress> Items = new List<InstallProgress>();

    public void Report(InstallProgress value) {
        lock (Items) Items.Add(value);
    }
}
