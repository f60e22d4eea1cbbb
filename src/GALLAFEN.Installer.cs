/*
 * Shows a fixed-size installer window that picks an install folder and starts installing as soon
 * as it appears. The Shown handler runs SetDestination first; only if that succeeds does the
 * action button stay enabled and StartInstall begin. Downloader.Install reports InstallProgress
 * values through a Progress callback that updates the labels and the custom-painted ProgressTrack.
 * The running flag blocks a second start and any close while the install is awaited. The finished
 * flag turns the action button into a close button afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// An immutable snapshot carried through Progress&lt;T&gt;, so the UI never reads fields that are
/// still changing.
/// </summary>
internal sealed class InstallProgress
{
    internal readonly string Stage;
    internal readonly string Detail;
    /// <summary>
    /// ProgressTrack reads this as a share of 100 and never clamps it.
    /// </summary>
    internal readonly int Percent;

    internal InstallProgress(string stage, string detail, int percent)
    {
        Stage = stage;
        Detail = detail;
        Percent = percent;
    }
}

internal sealed class DownloadWindow : Form
{
    private static readonly Color Paper = Color.FromArgb(250, 237, 215);
    private static readonly Color Gold = Color.FromArgb(237, 197, 119);
    private static readonly Color Muted = Color.FromArgb(188, 167, 141);
    private readonly Label stage;
    private readonly Label detail;
    private readonly Label path;
    private readonly Label percent;
    private readonly ProgressTrack track;
    private readonly Button action;
    private readonly Button cancel;
    /// <summary>
    /// True from the start of StartInstall until its finally block; both re-entry and FormClosing
    /// check it.
    /// </summary>
    private bool running;
    private bool finished;
    /// <summary>
    /// Set by SetDestination; it stays null only when selection failed, and then the action button
    /// is disabled.
    /// </summary>
    private string destination;

    internal DownloadWindow()
    {
        Text = "JALSALIO";
        // Cloning gives the form an Icon that does not depend on the stream and source icon
        // disposed here.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("GALLAFEN.ico"))
        using (var source = new Icon(icon))
            Icon = (Icon)source.Clone();
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Color.FromArgb(16, 13, 14);
        ForeColor = Paper;
        ClientSize = new Size(480, 374);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MinimizeBox = true;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(18);

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(37, 30, 27) };
        panel.Paint += delegate(object sender, PaintEventArgs e) {
            using (var border = new Pen(Color.FromArgb(146, 114, 73)))
                e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
        };
        Controls.Add(panel);

        var brand = new PictureBox { Bounds = new Rectangle(24, 14, 198, 66), SizeMode = PictureBoxSizeMode.Zoom };
        Image copy;
        using (var brandImage = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
        using (var source = Image.FromStream(brandImage))
            brand.Image = copy = new Bitmap(source);
        // The copied bitmap belongs to this window, so it is freed along with the PictureBox. It is
        // held here because Mono's PictureBox clears its Image before raising Disposed.
        brand.Disposed += delegate { copy.Dispose(); };
        panel.Controls.Add(brand);
        var title = MakeLabel(panel, "万能登录器安装", 24, 84, 394, 38, 19, Gold);
        title.Font = new Font(title.Font, FontStyle.Bold);
        stage = MakeLabel(panel, "正在选择安装位置", 25, 137, 325, 24, 11, Paper);
        percent = MakeLabel(panel, "0%", 357, 137, 60, 24, 10, Gold);
        percent.TextAlign = ContentAlignment.MiddleRight;

        track = new ProgressTrack { Bounds = new Rectangle(25, 170, 392, 9) };
        panel.Controls.Add(track);
        detail = MakeLabel(panel, "首次安装会自动检查并补齐缺少的运行时。", 25, 189, 392, 54, 9, Muted);
        detail.TextAlign = ContentAlignment.TopLeft;

        path = MakeLabel(panel, "", 25, 244, 392, 22, 9, Muted);
        path.AutoEllipsis = true;

        cancel = MakeButton(panel, "关闭", 116, 280, 90, false);
        action = MakeButton(panel, "开始安装", 222, 280, 195, true);
        cancel.Click += delegate { Close(); };
        action.Click += StartInstall;
        // Pressing Enter triggers the same handler as clicking the action button.
        AcceptButton = action;

        Shown += delegate(object sender, EventArgs e) {
            SetDestination();
            // The install starts only if SetDestination left the button enabled, so a failed
            // selection leaves the error on screen.
            if (action.Enabled) StartInstall(sender, e);
        };
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            // Cancelling here also stops the title-bar close button and Alt+F4 while an install is
            // awaited.
            if (running) e.Cancel = true;
        };
    }

    private static Label MakeLabel(Control parent, string text, int x, int y, int width, int height, int fontSize, Color color)
    {
        var label = new Label { Text = text, Bounds = new Rectangle(x, y, width, height), ForeColor = color, Font = new Font("Microsoft YaHei UI", fontSize), TextAlign = ContentAlignment.MiddleLeft };
        parent.Controls.Add(label);
        return label;
    }

    private static Button MakeButton(Control parent, string text, int x, int y, int width, bool primary)
    {
        var button = new Button { Text = text, Bounds = new Rectangle(x, y, width, 34), FlatStyle = FlatStyle.Flat, ForeColor = primary ? Color.FromArgb(32, 22, 16) : Paper, BackColor = primary ? Gold : Color.FromArgb(52, 39, 30), UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = Color.FromArgb(146, 114, 73);
        parent.Controls.Add(button);
        return button;
    }

    private sealed class ProgressTrack : Control
    {
        private int percent;
        /// <summary>
        /// Write-only; each set repaints the bar with the new value.
        /// </summary>
        internal int Percent
        {
            set
            {
                percent = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.FromArgb(23, 23, 23));
            // Integer math truncates; for example, 37 percent of a 392-pixel track gives 14504 /
            // 100 = 145 pixels.
            int width = ClientSize.Width * percent / 100;
            // A zero-width rectangle would make the LinearGradientBrush constructor throw, so an
            // empty bar paints only the background.
            if (width == 0) return;
            var rect = new Rectangle(0, 0, width, ClientSize.Height);
            using (var brush = new LinearGradientBrush(rect, Color.FromArgb(156, 248, 89), Color.FromArgb(97, 197, 35), 0F))
                e.Graphics.FillRectangle(brush, rect);
        }
    }

    private void SetDestination()
    {
        try
        {
            // Exceptions from path selection are caught below and shown in the detail label.
            destination = Downloader.SelectInstallPath();
            stage.Text = "准备安装";
            path.Text = destination;
        }
        catch (Exception exception)
        {
            stage.Text = "无法选择安装位置";
            detail.Text = exception.Message;
            action.Enabled = false;
        }
    }

    /// <summary>
    /// Async void suits an event handler; every install exception is caught inside, so none escapes
    /// to the message loop.
    /// </summary>
    private async void StartInstall(object sender, EventArgs e)
    {
        if (running)
            return;
        if (finished)
        {
            Close();
            return;
        }
        running = true;
        action.Enabled = false;
        cancel.Enabled = false;
        // Created on the UI thread, Progress captures its synchronization context, so this lambda
        // runs there and can touch controls.
        var progress = new Progress<InstallProgress>(v => {
            stage.Text = v.Stage;
            detail.Text = v.Detail;
            track.Percent = v.Percent;
            percent.Text = v.Percent + "%";
        });
        try
        {
            await Downloader.Install(destination, progress);
            // After success, the next click on the action button closes the window through the
            // finished branch above.
            finished = true;
            action.Text = "完成";
        }
        catch (Exception exception)
        {
            // A failure can end the install before the reports it already posted have run. Yielding
            // posts the rest of this handler behind them, so none of them overwrites the error.
            await Task.Yield();
            stage.Text = "安装尚未完成";
            detail.Text = exception.Message;
            // A retry calls StartInstall again with the same destination once the finally block
            // has reset running.
            action.Text = "重试";
        }
        finally
        {
            // This runs after both success and failure, re-enabling both buttons and allowing the
            // window to close.
            running = false;
            action.Enabled = true;
            cancel.Enabled = true;
        }
    }
}
