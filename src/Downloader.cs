/*
 * Installs a packaged Windows desktop program: it picks a writable install folder, downloads a
 * fixed archive, checks it, unpacks it and adds runtimes it lacks, then launches it and adds a
 * desktop shortcut. Install drives the work in order: download, PrepareFiles, EnsureRuntime,
 * CommitFiles, launch check, shortcut. Every step runs inside a randomly named staging folder
 * beside the destination, which is always deleted at the end. Each step reports a stage, detail
 * text and a 0–100 percent through the caller's IProgress. Failures surface as exceptions carrying
 * a user-facing message.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// All members are static, and PackageUrl reads its environment override once, when the type is
/// initialized.
/// </summary>
internal static class Downloader {
    internal const string InstallName = "gallafen.com砍服平台登陆器";
    internal const string EntryName = "9PKB万能登录器.exe";
    /// <summary>
    /// Uppercase hex SHA-512 digest that the downloaded desktop runtime installer must match in
    /// EnsureRuntime, compared ordinally by MatchesHash.
    /// </summary>
    private const string DesktopHash = "9A6D83C00AA9E292085CA234C0074CFF67070AE48832F64E9184B2F062B0AF05052626BEE633BD87E5DF0837958435A5098D84E2E969A18CB43F3F65F73E0F74";
    private const string ReleaseVersion = "1.0.46";
    /// <summary>
    /// PrepareFiles checks the archive against this exact byte count first, then against this
    /// uppercase SHA-256 digest; Download also uses the count as its size ceiling.
    /// </summary>
    private const string ArchiveHash = "C65277BE946422E7BA54AC53ACD99AF4FAE1DAB708D1DE148A4CC6B94AD15221";
    private const long ArchiveBytes = 49162371L;

    /// <summary>
    /// Used only by MarkInternetFile to create a named stream on an existing file; SetLastError
    /// lets it read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string file, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref OsVersion info);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [STAThread]
    private static void Main() {
        // Sets the process-wide ServicePointManager protocol to TLS 1.2 only, before any download
        // starts.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The using block disposes the window once the message loop returns.
        using (DownloadWindow window = new DownloadWindow()) Application.Run(window);
    }

    internal static string SelectInstallPath() {
        // Fixed, ready drives are tried from most to least free space, so the roomiest usable
        // drive wins.
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(item => item.DriveType == DriveType.Fixed && item.IsReady).OrderByDescending(item => item.AvailableFreeSpace)) {
            // 256 MiB is 268,435,456 bytes. NTFS volumes support the named ":Zone.Identifier"
            // streams that MarkInternetFile writes into the staging folder beside the destination.
            if (drive.AvailableFreeSpace < 256L * 1024L * 1024L || drive.DriveFormat != "NTFS") {
                continue;
            }
            string root = drive.RootDirectory.FullName;
            // For a drive rooted at D:\ this yields D:\ followed by InstallName, a space and
            // ReleaseVersion.
            if (CanCreateFolder(root)) return Path.Combine(root, InstallName + " " + ReleaseVersion);
        }
        // The local application data fallback is taken without the free-space or file-system
        // checks applied to drives.
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (CanCreateFolder(appData)) return Path.Combine(appData, InstallName + " " + ReleaseVersion);
        throw new IOException("找不到可写的本地安装位置。请检查磁盘空间和目录权限。");
    }

    private static bool CanCreateFolder(string root) {
        // A fresh random name matters because Directory.CreateDirectory succeeds silently on an
        // existing folder, and deleting a non-empty one would throw.
        string probe = Path.Combine(root, ".gallafen-" + Guid.NewGuid().ToString("N"));
        try {
            Directory.CreateDirectory(probe);
            Directory.Delete(probe);
            return true;
        } catch (UnauthorizedAccessException) {
            return false;
        } catch (IOException) {
            return false;
        }
    }

    internal static async Task Install(string destination, IProgress<InstallProgress> progress) {
        if (!SupportsHall()) throw new InvalidOperationException("请在 Windows 10 2004 或更新版本的 Windows 上安装。");

        // Staging sits in the destination's parent, on the same volume, so CommitFiles can use
        // Directory.Move, which fails across volumes.
        string staging = Path.Combine(Path.GetDirectoryName(destination), ".gallafen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            string zip = Path.Combine(staging, "launcher.zip"), files = Path.Combine(staging, "files");
            // Redirects are off for the package, so a 3xx answer fails EnsureSuccessStatusCode in
            // Download instead of being followed.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            using (HttpClient client = new HttpClient(handler)) {
                client.MaxResponseContentBufferSize = 512 * 1024;
                client.Timeout = TimeSpan.FromSeconds(35);
                // The package download fills the 0–75 percent band.
                await Download(client, PackageUrl, zip, ArchiveBytes, "正在下载万能登录器", 0, 75, progress);
            }
            progress.Report(new InstallProgress("正在校验并解压", "", 76));
            await Task.Run(() => PrepareFiles(zip, files, destination));
            // The runtime check runs the extracted entry from staging, before anything is moved
            // into place.
            await EnsureRuntime(files, staging, progress);
            progress.Report(new InstallProgress("正在打开万能登录器", "", 99));
            // Committing comes after runtime setup, so a runtime failure leaves the destination
            // untouched.
            await Task.Run(() => CommitFiles(files, destination));
            using (Process launcher = Process.Start(new ProcessStartInfo(Path.Combine(destination, EntryName)) {
                WorkingDirectory = destination,
                UseShellExecute = true
            })) {
                if (launcher == null) throw new IOException("文件已安装，Windows 未返回登录器进程。请从安装位置打开。");
                if (!await Task.Run(() => HasLauncherWindow(launcher, destination))) throw new IOException("文件已安装，但未检测到大厅窗口。请查看登录器提示或从安装目录手动打开。");
            }
            // The shortcut is created only after a launcher window is seen, so its errors are
            // raised while the program is already running.
            string shortcut = CreateDesktopShortcut(destination);
            progress.Report(new InstallProgress("安装完成，已启动万能登录器", "桌面快捷方式：" + Path.GetFileNameWithoutExtension(shortcut), 100));
        } finally {
            // Cleanup errors are swallowed so they cannot replace the install's own result or
            // exception.
            try {
                Directory.Delete(staging, true);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }

    private static bool HasLauncherWindow(Process launcher, string destination) {
        Stopwatch timer = Stopwatch.StartNew();
        // The timer has only just started, so this is roughly "now minus two seconds", the
        // earliest start time a relaunched process may have.
        DateTime processStartedAfter = DateTime.UtcNow.Subtract(timer.Elapsed).AddSeconds(-2);
        // The trailing separator keeps a sibling folder whose name merely begins with
        // ".gallafen-releases" from matching the prefix test.
        string releaseRoot = Path.Combine(destination, ".gallafen-releases") + Path.DirectorySeparatorChar;
        // Polls every 250 ms for up to 18 seconds while the started process is alive, succeeding
        // once its main window has the expected title.
        while (timer.Elapsed < TimeSpan.FromSeconds(18) && !launcher.WaitForExit(250)) {
            launcher.Refresh();
            if (launcher.MainWindowHandle != IntPtr.Zero && launcher.MainWindowTitle == "9PKB万能登录器") return true;
        }
        // Reached when the started process exits or the time runs out: any same-named process
        // counts if it started recently, shows the title and runs from the releases folder.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(EntryName))) {
            using (process) {
                try {
                    // Processes that exit or deny access while their properties are read are
                    // skipped rather than failing the check.
                    if (process.StartTime.ToUniversalTime() >= processStartedAfter &&
                        process.MainWindowTitle == "9PKB万能登录器" &&
                        process.MainModule.FileName.StartsWith(releaseRoot, StringComparison.OrdinalIgnoreCase)) return true;
                } catch (InvalidOperationException) {
                } catch (Win32Exception) {
                }
            }
        }
        return false;
    }

    private static void MarkInternetFile(string file) {
        // Appending ":Zone.Identifier" addresses a named stream of the file, not a new file; the
        // handle is opened for writing and replaces any existing stream.
        using (SafeFileHandle stream = CreateFile(file + ":Zone.Identifier", 0x40000000, 0, IntPtr.Zero, 2, 0x80, IntPtr.Zero)) {
            if (stream.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "无法为下载的文件保留 Windows 来源标记。");
            using (FileStream writer = new FileStream(stream, FileAccess.Write))
            using (StreamWriter text = new StreamWriter(writer)) text.Write("[ZoneTransfer]\r\nZoneId=3\r\n");
        }
    }

    private static readonly Uri DesktopRuntime = new Uri("https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.15/windowsdesktop-runtime-10.0.15-win-x86.exe");
    private static readonly Uri WebViewRuntime = new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
    /// <summary>
    /// INSTALLER_PACKAGE_URL, when set, replaces the default package address; its content must
    /// still pass the length and SHA-256 checks in PrepareFiles.
    /// </summary>
    private static readonly Uri PackageUrl = new Uri(Environment.GetEnvironmentVariable("INSTALLER_PACKAGE_URL") ?? "http://203.0.113.10:9999/wndlq/1.0.46/GALLAFEN%E4%B8%87%E8%83%BD%E7%99%BB%E5%BD%95%E5%99%A8.zip");

    private static async Task Download(HttpClient client, Uri url, string path, long limit, string stage, int start, int end, IProgress<InstallProgress> progress) {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
        // chunks.
        using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is treated as 0, meaning unknown size.
            long length = response.Content.Headers.ContentLength ?? 0;
            if (length > limit) throw new IOException("下载文件的大小超出发布限制。");
            // After redirects, RequestMessage holds the final URI; an https request that ended on
            // plain http is rejected.
            if (url.Scheme == Uri.UriSchemeHttps && response.RequestMessage.RequestUri.Scheme != Uri.UriSchemeHttps)
                throw new IOException("运行时下载链接未使用 HTTPS。");
            using (Stream source = await response.Content.ReadAsStreamAsync())
            using (FileStream target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true)) {
                byte[] buffer = new byte[64 * 1024];
                long received = 0;
                Stopwatch timer = Stopwatch.StartNew();
                progress.Report(new InstallProgress(stage, "", start));
                while (true) {
                    Task<int> read = source.ReadAsync(buffer, 0, buffer.Length);
                    // Each read gets 30 seconds; if the delay wins, the download is abandoned as
                    // stalled.
                    if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(30))) == read) {
                        int bytes = await read;
                        if (bytes == 0) break;
                        received += bytes;
                        // The ceiling is enforced on bytes actually received, so a missing or
                        // understated Content-Length cannot exceed it.
                        if (received > limit) throw new IOException("下载文件的大小超出发布限制。");
                        await target.WriteAsync(buffer, 0, bytes);
                        // Progress is reported at most every 100 ms to avoid flooding the UI.
                        if (timer.ElapsedMilliseconds >= 100) {
                            ShowBytes(progress, stage, start, end, received, length);
                            timer.Restart();
                        }
                    } else {
                        throw new IOException("下载连接停滞，请重试。");
                    }
                }
                // An empty body always fails; a body whose length differs from a declared
                // Content-Length fails too.
                if (received == 0 || length > 0 && received != length) throw new IOException("下载未完整结束，请重试。");
                // Passing end as both bounds makes the final report land exactly on end, even when
                // the size is unknown.
                ShowBytes(progress, stage, end, end, received, length);
            }
        }
    }

    private static void ShowBytes(IProgress<InstallProgress> progress, string stage, int start, int end, long received, long size) {
        // For example 49,162,371 bytes shows as "46.9 MB".
        string done = (received / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        if (size > 0) done += " / " + (size / 1048576.0).ToString("F1", CultureInfo.InvariantCulture) + " MB";
        // With start 0, end 75, 24,581,185 of 49,162,371 bytes: 75 × 24,581,185 / 49,162,371 =
        // 37.49, truncated to 37. With unknown size, start is reported.
        progress.Report(new InstallProgress(stage, done, size > 0 ? start + (int)((end - start) * received / size) : start));
    }

    /// <summary>
    /// Disposes the given hash object. BitConverter gives uppercase hex with dashes, so expected
    /// digests must be uppercase and dash-free for the ordinal match.
    /// </summary>
    private static bool MatchesHash(string path, string expected, HashAlgorithm hash) {
        using (hash)
        using (FileStream stream = File.OpenRead(path))
            return string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.Ordinal);
    }

    internal static void PrepareFiles(string zip, string files, string destination) {
        // The cheap length test runs first; hashing happens only if the size already matches.
        if (new FileInfo(zip).Length != ArchiveBytes || !MatchesHash(zip, ArchiveHash, SHA256.Create()))
            throw new IOException("大厅压缩包和本安装器对应的发布版本不一致。请从官网下载新版下载器。");
        Directory.CreateDirectory(files);
        using (ZipArchive archive = ZipFile.OpenRead(zip)) archive.ExtractToDirectory(files);
        // The archive must hold the entry executable at its top level.
        if (!File.Exists(Path.Combine(files, EntryName))) throw new IOException("压缩包中缺少万能登录器入口。");
        // Every .exe and .dll in the tree, at any depth, gets the Internet-zone mark before
        // anything runs.
        foreach (string item in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories))
            if (item.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || item.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                MarkInternetFile(item);
        // An existing destination is accepted only if it already holds exactly this package.
        if (Directory.Exists(destination) && !SamePackage(files, destination))
            throw new IOException("安装位置已有其他文件或不同版本。请先将该目录移到其他位置，再重试。");
    }

    private static string CreateDesktopShortcut(string destination) {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) 
            throw new IOException("已启动登录器，但找不到 Windows 桌面目录。");
        // WScript.Shell is bound late through COM, and its objects are used via dynamic.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) throw new IOException("已启动登录器，但 Windows 快捷方式服务不可用。");
        string target = Path.Combine(destination, EntryName);
        string shortcut = Path.Combine(desktop, Path.ChangeExtension(EntryName, ".lnk"));
        dynamic shell = Activator.CreateInstance(shellType);
        try {
            // An existing default-named shortcut that already points here is reused. Otherwise the
            // versioned name, EntryName's base plus " 1.0.46.lnk", is tried; it must be free or
            // matching.
            if (File.Exists(shortcut)) {
                if (ShortcutMatches(shell, shortcut, target, destination)) return shortcut;
                shortcut = Path.Combine(desktop, Path.GetFileNameWithoutExtension(EntryName) + " " + ReleaseVersion + ".lnk");
                if (File.Exists(shortcut)) {
                    if (ShortcutMatches(shell, shortcut, target, destination)) return shortcut;
                    throw new IOException("已启动登录器，但桌面已存在同名的其他快捷方式。");
                }
            }
            // Writing to a temporary name and reading it back before the rename means a
            // half-written shortcut never appears under the final name.
            string temporary = Path.Combine(desktop, ".gallafen-" + Guid.NewGuid().ToString("N") + ".lnk");
            try {
                dynamic link = shell.CreateShortcut(temporary);
                try {
                    link.TargetPath = target;
                    link.WorkingDirectory = destination;
                    link.IconLocation = target + ",0";
                    link.Description = "9PKB万能登录器 " + ReleaseVersion;
                    link.Save();
                } finally {
                    Marshal.FinalReleaseComObject(link);
                }
                if (!ShortcutMatches(shell, temporary, target, destination))
                    throw new IOException("已启动登录器，但桌面快捷方式读回失败。");
                // File.Move throws if a file took the final name in the meantime; the finally
                // block then removes the temporary file.
                File.Move(temporary, shortcut);
                return shortcut;
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        } finally {
            // FinalReleaseComObject drops the shell object at once instead of waiting for
            // finalization.
            Marshal.FinalReleaseComObject(shell);
        }
    }

    private static bool ShortcutMatches(dynamic shell, string path, string target, string destination) {
        // Links that are reparse points are never accepted. Callers check existence first, because
        // GetAttributes throws on a missing path.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        dynamic link = shell.CreateShortcut(path);
        // A match needs the same target and working directory, ignoring case, and no arguments.
        try { return string.Equals((string)link.TargetPath, target, StringComparison.OrdinalIgnoreCase) && string.Equals((string)link.WorkingDirectory, destination, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty((string)link.Arguments); }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    internal static void CommitFiles(string files, string destination) {
        // A missing destination receives the staged tree in one move. Otherwise the staged copy is
        // compared again and left in staging to be deleted.
        if (!Directory.Exists(destination)) { Directory.Move(files, destination); return; }
        if (!SamePackage(files, destination)) throw new IOException("安装目录内容已改变。请检查目录后重试。");
    }

    /// <summary>
    /// Recursive comparison: each level must have the same entry count, and each expected file
    /// needs a same-named, non-reparse peer with an equal SHA-256.
    /// </summary>
    private static bool SamePackage(string expected, string installed) {
        string[] expectedEntries = Directory.GetFileSystemEntries(expected);
        string[] installedEntries = Directory.GetFileSystemEntries(installed);
        // Equal counts catch extra installed entries: expected {a.dll, sub} against installed
        // {a.dll, sub, b.txt} gives 2 ≠ 3 and returns false.
        if ((File.GetAttributes(installed) & FileAttributes.ReparsePoint) != 0 || expectedEntries.Length != installedEntries.Length) return false;
        foreach (string item in expectedEntries) {
            string peer = Path.Combine(installed, Path.GetFileName(item));
            if (Directory.Exists(item)) { if (!Directory.Exists(peer) || !SamePackage(item, peer)) return false; continue; }
            if (!File.Exists(peer) || (File.GetAttributes(peer) & FileAttributes.ReparsePoint) != 0) return false;
            using (FileStream source = File.OpenRead(item))
            using (SHA256 hash = SHA256.Create()) {
                if (!MatchesHash(peer, BitConverter.ToString(hash.ComputeHash(source)).Replace("-", ""), SHA256.Create())) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Probes the staged program, installs the desktop runtime and then WebView2 as the probe
    /// demands, re-probing after each, and maps the final status to an exception unless it is
    /// Ready.
    /// </summary>
    private static async Task EnsureRuntime(string files, string staging, IProgress<InstallProgress> progress) {
        progress.Report(new InstallProgress("正在检查运行环境", "", 82));
        DorviZa.RuntimeProbeStatus status = await Task.Run(() => ProbeRuntime(files, staging));
        // Redirects are on here; Download still rejects any https request that ends on http.
        using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = true })
        using (HttpClient client = new HttpClient(handler)) {
            client.Timeout = TimeSpan.FromSeconds(60);
            if (NeedsDesktop(status)) {
                string runtime = Path.Combine(staging, "windowsdesktop-runtime-x86.exe");
                // Desktop runtime: 128 MiB ceiling, 82–89 percent band.
                await Download(client, DesktopRuntime, runtime, 128L * 1024 * 1024, "正在下载 .NET 10 桌面运行时（x86）", 82, 89, progress);
                using (SHA512 hash = SHA512.Create()) if (!MatchesHash(runtime, DesktopHash, hash))
                    throw new IOException(".NET 安装程序校验失败，请重新下载。");
                MarkInternetFile(runtime);
                progress.Report(new InstallProgress("正在安装 .NET 10 桌面运行时（x86）", "如 Windows 弹出确认，请按提示操作。", 89));
                // The installer blocks on a worker thread until it exits.
                int code = await Task.Run(() => RunInstaller(runtime, "/install /passive /norestart"));
                CheckInstaller(code, ".NET 桌面运行时");
                // A second probe confirms the runtime is now found; a WebView2 gap it reveals
                // falls through to the next branch.
                status = await Task.Run(() => ProbeRuntime(files, staging));
                if (NeedsDesktop(status)) throw new IOException("大厅仍无法加载 .NET 10 桌面运行时（x86）。");
            }
            if (status == DorviZa.RuntimeProbeStatus.WebViewMissing) {
                string runtime = Path.Combine(staging, "MicrosoftEdgeWebview2Setup.exe");
                // WebView2 bootstrapper: 16 MiB ceiling, 90–95 percent band.
                await Download(client, WebViewRuntime, runtime, 16L * 1024 * 1024, "正在下载 WebView2 运行时", 90, 95, progress);
                // The WebView2 file has no fixed digest, so its Authenticode signature and signer
                // name are checked instead.
                if (!MicrosoftSigned(runtime)) throw new IOException("WebView2 安装程序的微软签名校验失败。");
                MarkInternetFile(runtime);
                progress.Report(new InstallProgress("正在安装 WebView2 运行时", "", 95));
                int code = await Task.Run(() => RunInstaller(runtime, "/silent /install"));
                CheckInstaller(code, "WebView2 运行时");
                status = await Task.Run(() => ProbeRuntime(files, staging));
            }
        }
        if (status == DorviZa.RuntimeProbeStatus.UnsupportedWindows) throw new IOException("大厅需要 Windows 10 2004 或更新版本。");
        if (status == DorviZa.RuntimeProbeStatus.WebViewMissing || status == DorviZa.RuntimeProbeStatus.WebViewFailed) throw new IOException("大厅无法创建 WebView2 窗口。请检查 Microsoft Edge WebView2 运行时和当前用户的工作目录权限。");
        // Any other non-Ready status is shown as eight hex digits; a status of 5 prints
        // "0x00000005".
        if (status != DorviZa.RuntimeProbeStatus.Ready) throw new IOException("大厅运行环境启动失败（错误代码 0x" + ((int)status).ToString("X8") + "）。");
    }

    private static bool NeedsDesktop(DorviZa.RuntimeProbeStatus status) {
        return status == DorviZa.RuntimeProbeStatus.DesktopHostMissing || status == DorviZa.RuntimeProbeStatus.DesktopFrameworkMissing;
    }

    private static DorviZa.RuntimeProbeStatus ProbeRuntime(string files, string staging) {
        // A unique path inside staging is passed to the probe on its command line.
        string result = Path.Combine(staging, "probe-" + Guid.NewGuid().ToString("N"));
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(files, EntryName), "--probe-runtime \"" + result + "\"") {
            WorkingDirectory = files,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // This .NET host variable keeps a missing-framework failure from showing a dialog. Setting
        // variables requires UseShellExecute false.
        start.EnvironmentVariables["DOTNET_DISABLE_GUI_ERRORS"] = "1";
        using (Process process = Process.Start(start)) {
            if (process == null) throw new IOException("Windows 未能启动大厅的运行环境检查。");
            // After 20 seconds the probe is killed and given two more seconds to exit; a process
            // already gone makes Kill throw InvalidOperationException, which is ignored.
            if (!process.WaitForExit(20000)) {
                try { process.Kill(); process.WaitForExit(2000); } catch (InvalidOperationException) { }
                throw new IOException("大厅运行环境检查超时，请重试。");
            }
            // The exit code itself is the status, cast to RuntimeProbeStatus.
            return (DorviZa.RuntimeProbeStatus)process.ExitCode;
        }
    }

    private static int RunInstaller(string path, string arguments) {
        try {
            // Shell execution lets Windows show an elevation prompt for the installer.
            using (Process process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true })) {
                if (process == null) throw new IOException("Windows 未能启动运行时安装程序。");
                process.WaitForExit();
                return process.ExitCode;
            }
        } catch (Win32Exception exception) {
            // Native error 1223 is the case reported as the user cancelling the Windows
            // confirmation; other launch errors are rethrown unchanged.
            if (exception.NativeErrorCode == 1223) throw new IOException("运行时安装已取消。可以重试并完成 Windows 安装确认。", exception);
            throw;
        }
    }

    private static void CheckInstaller(int code, string name) {
        // Exit codes 3010 and 1641 are reported as needing a restart; any other nonzero code is a
        // failure quoting the code.
        if (code == 3010 || code == 1641) throw new IOException(name + "需要重启才能完成。重启 Windows 后再打开下载器。");
        if (code != 0) throw new IOException(name + "安装未完成（错误代码 " + code + "）。");
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersion {
        /// <summary>
        /// Field order and the 128-character inline string must match the native layout, since Size
        /// tells RtlGetVersion which structure it received.
        /// </summary>
        public uint Size, Major, Minor, Build, Platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ServicePack;
    }

    private static bool SupportsHall() {
        OsVersion version = new OsVersion { Size = (uint)Marshal.SizeOf(typeof(OsVersion)) };
        // A zero return means success. Windows 10 build 19045 passes, build 18363 fails, and a
        // later Windows also reporting major version 10 passes on build alone.
        return RtlGetVersion(ref version) == 0 && (version.Major > 10 || (version.Major == 10 && version.Build >= 19041));
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle, KnownSubject;
    }

    private struct TrustData {
        /// <summary>
        /// Field order must match the native structure WinVerifyTrust reads; Size is set from this
        /// managed layout.
        /// </summary>
        public uint Size;
        public IntPtr PolicyData, ClientData;
        public uint UIChoice, Revocation, UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State, UrlReference;
        public uint Flags, Context;
        public IntPtr SignatureSettings;
    }

    internal static bool MicrosoftSigned(string path) {
        Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        TrustFile trust = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), FilePath = path };
        // TrustData holds only a pointer to the file details, so they are copied into a global
        // block that outlives the call.
        IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
        Marshal.StructureToPtr(trust, fileInfo, false);
        try {
            TrustData data = new TrustData {
                Size = (uint)Marshal.SizeOf(typeof(TrustData)),
                UIChoice = 2, Revocation = 1, UnionChoice = 1, File = fileInfo, Flags = 0x80
            };
            // Any nonzero result from the signature check means "not signed as required".
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            // A valid signature is not enough: the signer certificate's simple name must also be
            // exactly "Microsoft Corporation".
            using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) return certificate.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Corporation";
        } finally {
            // DestroyStructure frees the unmanaged copy of FilePath before the block itself is
            // released.
            Marshal.DestroyStructure(fileInfo, typeof(TrustFile));
            Marshal.FreeHGlobal(fileInfo);
        }
    }
}
