/*
 * Tests Downloader's choice of install path, its download-and-verify flow against a local
 * ReleaseServer, and its commit step. xUnit creates a new instance for each test, so each test
 * gets its own temporary root folder, and Dispose deletes it recursively. The download tests read
 * the progress collected by Reports and then require root to be empty, so a failed install leaves
 * nothing behind.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

public sealed class InstallTests : IDisposable {
    /// <summary>
    /// Expected message when the served zip is not the pinned release; WindowTests expects the same
    /// text in the window.
    /// </summary>
    private const string Mismatch = "大厅压缩包和本安装器对应的发布版本不一致。请从官网下载新版下载器。";
    private readonly string root = ReleaseServer.NewFolder();

    public void Dispose() {
        Directory.Delete(root, true);
    }

    [Fact]
    public void InstallPathIsUnderLocalAppDataAndRefusedWhenItCannotBeCreated() {
        // XDG_DATA_HOME is process-wide and WindowTests also sets it, so it is saved here and
        // restored in finally.
        string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            // With XDG_DATA_HOME at root, the install folder is InstallName plus " 1.0.46",
            // directly under root.
            Assert.Equal(Path.Combine(root, Downloader.InstallName + " 1.0.46"), Downloader.SelectInstallPath());
            string plain = Path.Combine(root, "plain");
            File.WriteAllText(plain, "");
            // A data folder below a regular file cannot be created, so SelectInstallPath must
            // throw an IOException with the message below instead of returning a path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(plain, "data"));
            IOException error = Assert.Throws<IOException>(() => Downloader.SelectInstallPath());
            Assert.Equal("找不到可写的本地安装位置。请检查磁盘空间和目录权限。", error.Message);
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public async Task InstallDownloadsThenRefusesPackageThatIsNotThePinnedRelease() {
        Reports reports = new Reports();
        using (new ReleaseServer(ReleaseServer.Package())) {
            IOException error = await Assert.ThrowsAsync<IOException>(() => Downloader.Install(Path.Combine(root, "app"), reports));
            Assert.Equal(Mismatch, error.Message);
        }
        // The last two reports show that the download reached 75 and checking began at 76, so the
        // refusal comes after a complete download.
        InstallProgress downloaded = reports.Items[reports.Items.Count - 2], checking = reports.Items[reports.Items.Count - 1];
        Assert.Equal("正在下载万能登录器", downloaded.Stage);
        Assert.Equal(75, downloaded.Percent);
        Assert.Equal("正在校验并解压", checking.Stage);
        Assert.Equal(76, checking.Percent);
        // The staging folder is gone and the destination was never created.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public async Task DownloadFailsOnErrorStatusAndOnEmptyBody() {
        // An empty body is served twice: with 404 it must surface as HttpRequestException, and
        // with 200 zero bytes must count as an unfinished download.
        using (ReleaseServer server = new ReleaseServer(new byte[0])) {
            server.Status = 404;
            await Assert.ThrowsAsync<HttpRequestException>(() => Downloader.Install(Path.Combine(root, "app"), new Reports()));
            server.Status = 200;
            IOException error = await Assert.ThrowsAsync<IOException>(() => Downloader.Install(Path.Combine(root, "app"), new Reports()));
            Assert.Equal("下载未完整结束，请重试。", error.Message);
        }
        // Neither failure may leave a staging folder or a destination under root.
        Assert.Empty(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void CommitFilesMovesIntoNewFolderKeepsSamePackageAndRefusesChangedOne() {
        const string changed = "安装目录内容已改变。请检查目录后重试。";
        string destination = Path.Combine(root, "app");
        // Into a missing destination the source folder is moved, so the source is gone and its
        // files appear under destination.
        Downloader.CommitFiles(Files("files"), destination);
        Assert.False(Directory.Exists(Path.Combine(root, "files")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));

        string same = Files("same");
        // A second folder with identical contents is accepted without being moved, so it still
        // exists.
        Downloader.CommitFiles(same, destination);
        Assert.True(Directory.Exists(same));

        // Changing a file's content, or below adding an extra file, makes destination differ from
        // the source, and both are refused with the same message.
        File.WriteAllText(Path.Combine(destination, "sub", "b.txt"), "other");
        Assert.Equal(changed, Assert.Throws<IOException>(() => Downloader.CommitFiles(same, destination)).Message);
        File.WriteAllText(Path.Combine(destination, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(destination, "extra.txt"), "extra");
        Assert.Equal(changed, Assert.Throws<IOException>(() => Downloader.CommitFiles(same, destination)).Message);
    }

    /// <summary>
    /// Every call writes the same two files, a.txt and sub/b.txt, so two calls give identical
    /// trees.
    /// </summary>
    private string Files(string name) {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
        return folder;
    }
}
