/*
 * Extracts the embedded payload into Programs\PddMerchantCenter under local app data behind a
 * small fixed dialog. Once the form is shown, a background thread runs CompactPayload.Extract and
 * hands each progress report to the controls through Invoke. Any exception replaces the success
 * text with its message, and closing the form after that box ends Application.Run.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal class Install
{
    // SHA-256 of the embedded payload.7z.
    const string PayloadHash = "ac7a7db98456c186e3c96a06182803cd305db9e9ba5c64bc7f03f9f9183478f9";

    [STAThread]
    static void Main()
    {
        // The folder that Uninstall removes.
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PddMerchantCenter");
        var form = new Form { Text = "安装 爆品雷达", ClientSize = new System.Drawing.Size(360, 76), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        var bar = new ProgressBar { Left = 12, Top = 12, Width = 336 };
        var label = new Label { Left = 12, Top = 44, Width = 336, Text = "正在准备安装…" };
        form.Controls.Add(bar);
        form.Controls.Add(label);
        form.Shown += delegate
        {
            // Extract runs on a worker thread; its updates and the closing message go to the UI thread.
            new Thread(() =>
            {
                string message = "「爆品雷达」已安装。", caption = "安装完成";
                // Invoke blocks the worker until the UI thread has applied each update, and
                // percent must fall within the bar's default range of 0 to 100.
                try { CompactPayload.Extract(target, PayloadHash, (percent, text) => form.Invoke((Action)(() => { bar.Value = percent; label.Text = text; }))); }
                catch (Exception ex) { message = ex.Message; caption = "未完成安装"; }
                form.Invoke((Action)(() => { MessageBox.Show(form, message, caption); form.Close(); }));
            }) { IsBackground = true }.Start();
        };
        Application.Run(form);
    }
}
