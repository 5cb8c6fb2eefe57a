/*
 * Runs the runtime installer when the window is first shown, feeding its progress into the label
 * and bar. On success it hides the window, awaits Program.LaunchAsync with the installer's result,
 * then closes. A failure other than cancellation shows the window again, logs the error, shows the
 * message with a failure folder, and offers a retry that reruns the same sequence.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class InstallWindow : Form {
    private readonly RuntimeInstaller installer;
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button retry = new Button();
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    public InstallWindow(RuntimeInstaller runtime) {
        installer = runtime;
        Text = "Buggcraft"; ClientSize = new Size(520, 270); Font = new Font("Microsoft YaHei UI", 9);
        BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var logo = new Label { Text = "Buggcraft", Font = new Font("Segoe UI", 19, FontStyle.Bold), Location = new Point(25, 20), Size = new Size(468, 40) };
        status.Text = "正在准备启动器…"; status.SetBounds(26, 76, 468, 108);
        progress.SetBounds(26, 194, 468, 12);
        retry.Text = "重试"; retry.SetBounds(409, 222, 85, 32); retry.Visible = false;
        Controls.AddRange(new Control[] { logo, status, progress, retry });
        Shown += async (sender, args) => await StartAsync();
        retry.Click += async (sender, args) => await StartAsync(); FormClosing += (sender, args) => cancel.Cancel();
    }
    private async Task StartAsync() {
        // Hiding the button during a run stops a second click from starting an overlapping run.
        retry.Visible = false;
        try {
            // Cancellation from closing the form ends the run quietly.
            string java = await installer.EnsureAsync(Report, cancel.Token);
            Hide(); await Program.LaunchAsync(java); Close();
        } catch (OperationCanceledException) {
        } catch (Exception e) {
            Show();
            Log.Exception("installation failed", e);
            Log.SnapshotFailure();
            // Uses the log directory when no failure directory is set.
            status.Text = $"{e.Message}\r\n故障文件：{Log.FailureDirectory ?? Log.DirectoryPath}";
            retry.Visible = true;
        }
    }
    private void Report(string text, int value) {
        // Progress can arrive off the UI thread, so BeginInvoke posts the update. The check drops
        // updates before the handle exists or after disposal, and the value must lie in the bar's
        // default 0–100 range.
        if (!IsDisposed && IsHandleCreated)
            BeginInvoke((Action)(() => { status.Text = text; progress.Value = value; }));
    }
}
