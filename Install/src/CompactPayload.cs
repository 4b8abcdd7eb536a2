/*
 * Installs an application by copying an embedded 7z archive and an embedded 7zr decoder into a
 * temporary folder beside the destination, checking each file against a SHA-256 hash, then running
 * the decoder to unpack into a destination folder that must not exist yet. Extract drives the
 * sequence and reports progress through the optional callback. The temporary folder is removed
 * afterwards, whether extraction succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal static class CompactPayload {
    const string DecoderHash = "01dcb209b4924cda41091552205e703466bcf9cd86cab05753efeffd40a77ec5"; // stubs/7zr; official 7zr.exe 26.06: e80db2dad715a6c5adabe292d31ed54e11f4e9b99ca349827b50573b175891bc

    static void WriteResource(string name, string destination) {
        // CreateNew makes the copy throw if the destination file already exists, so an existing
        // file is never overwritten.
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) input.CopyTo(output);
    }

    static void Verify(string path, string expected) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // Formats the digest as lowercase hex without dashes, to match the form of the
            // expected hash strings.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (actual != expected) throw new Exception("安装文件校验失败，请从官网下载完整文件。");
        }
    }

    public static void Extract(string destination, string expected, Action<int, string> update) {
        // Trimming the trailing separator puts the work folder beside the destination: C:\App\
        // becomes C:\App, and the work folder becomes C:\App.payload-<guid>.
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        if (Directory.Exists(destination)) throw new Exception("目标目录已存在，请选择新的测试目录。");
        string temporary = destination + ".payload-" + Guid.NewGuid().ToString("N");
        string payload = Path.Combine(temporary, "payload.7z");
        string decoder = Path.Combine(temporary, "7zr.exe");
        Directory.CreateDirectory(temporary);
        try {
            if (update != null) update(12, "正在校验安装文件…");
            WriteResource("payload.7z", payload);
            Verify(payload, expected);
            WriteResource("7zr.exe", decoder);
            // Both files pass their checks before anything is executed or the destination is
            // created.
            Verify(decoder, DecoderHash);
            Directory.CreateDirectory(destination);
            if (update != null) update(35, "正在解压应用和识别组件…");
            ProcessStartInfo info = new ProcessStartInfo(decoder) {
                Arguments = "x -y -bd -bso0 -bse0 -o\"" + destination + "\" -- \"" + payload + "\"",
                WorkingDirectory = temporary,
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (Process process = Process.Start(info)) {
                // Waits up to 300000 ms (five minutes). On timeout, the process is killed and
                // awaited so the finally block can delete its files.
                if (!process.WaitForExit(300000)) { process.Kill(); process.WaitForExit(); throw new Exception("解压超时，请重新安装。"); }
                if (process.ExitCode != 0) throw new Exception("解压失败，请检查磁盘空间或重新下载安装包。");
            }
            string notice = Path.Combine(destination, "7-Zip-LICENSE.txt");
            // Adds the license notice only if the archive did not already contain one.
            if (!File.Exists(notice)) WriteResource("7zip-notice.txt", notice);
            if (update != null) update(95, "正在完成安装…");
        } finally {
            // Cleanup errors are swallowed so they do not mask an earlier exception. A failed
            // delete skips the remaining deletes.
            try { File.Delete(decoder); File.Delete(payload); Directory.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
