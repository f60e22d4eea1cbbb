/*
 * Runs the downloader's private Main on its own STA thread, as Windows Forms requires, while a
 * ReleaseServer serves the mismatching package, and drives the window from the test thread.
 * Controls are looked up by their text inside window.Invoke, so they are read on the UI thread.
 * The test checks that showing the window alone starts an install that fails, that retry downloads
 * again, and that close ends Main without an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class WindowTests {
    [Fact]
    public void WindowInstallsOnShownFailsOnWrongReleaseAndRetries() {
        string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), root = ReleaseServer.NewFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try {
            using (ReleaseServer server = new ReleaseServer(ReleaseServer.Package())) {
                Exception failure = null;
                Thread ui = new Thread(() => {
                    try {
                        // Main is static, non-public and takes no parameters, so it is invoked by
                        // reflection with null arguments; any exception is kept in failure and
                        // checked at the end.
                        typeof(Downloader).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                    } catch (Exception exception) {
                        failure = exception;
                    }
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Form window = null;
                // Polls until Application.OpenForms holds a form and takes the first one as the
                // window.
                WaitFor(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null);
                Func<string, Control> find = text => (Control)window.Invoke((Func<Control>)(() => All(window).FirstOrDefault(item => item.Text == text)));

                Action failed = () => {
                    // The retry button becoming enabled marks the end of an attempt; then the
                    // failure heading and the mismatch message must be visible.
                    WaitFor(() => find("重试") != null && find("重试").Enabled);
                    Assert.NotNull(find("安装尚未完成"));
                    Assert.NotNull(find("大厅压缩包和本安装器对应的发布版本不一致。请从官网下载新版下载器。"));
                };
                failed();
                // The displayed install path lies under root because XDG_DATA_HOME points there.
                Assert.NotNull(find(Path.Combine(root, Downloader.InstallName + " 1.0.46")));
                // Each attempt makes one request, and this first one came without any click.
                Assert.Equal(1, server.Requests);

                window.Invoke((Action)(() => ((Button)find("重试")).PerformClick()));
                failed();
                Assert.Equal(2, server.Requests);
                window.Invoke((Action)(() => ((Button)find("关闭")).PerformClick()));
                // Closing must end Main's message loop, so the thread has to exit within 10 s.
                Assert.True(ui.Join(10000));
                Assert.Null(failure);
            }
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(root, true);
        }
    }

    private static IEnumerable<Control> All(Control parent) {
        // Yields every nested control depth-first, each parent before its children.
        return parent.Controls.Cast<Control>().SelectMany(item => new[] { item }.Concat(All(item)));
    }

    private static void WaitFor(Func<bool> condition) {
        // Checks every 100 ms for up to 300 tries, about 30 s, before failing.
        for (int tries = 0; !condition(); tries++) {
            Assert.True(tries < 300, "the window did not get there in 30 s");
            Thread.Sleep(100);
        }
    }
}
