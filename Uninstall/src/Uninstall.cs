/*
 * Removes a per-user install after a Yes/No prompt: stops processes whose executable lies under
 * the install folder, deletes that folder, removes desktop shortcuts and Start menu folders for
 * the current and legacy product names, then removes the current-user uninstall registry key.
 * Processes are stopped before the recursive delete so they do not hold its files open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Uninstall
{
    const string Product = "爆品雷达";
    const string LegacyProduct = "拼多多商家数据处理中心";

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);
    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool CloseHandle(IntPtr hObject);

    static void StopTargetProcesses(string targetDir){
        // The bundled adb is asked to stop through its own kill-server command first; any failure
        // is swallowed so a missing or broken adb never blocks the uninstall.
        string adb=Path.Combine(targetDir,"resources","app","agy-market-analyzer","deps","adbutils","binaries","adb.exe");
        if(File.Exists(adb)){
            try{
                var psi=new ProcessStartInfo(adb,"kill-server");
                psi.CreateNoWindow=true;psi.UseShellExecute=false;
                using(var p=Process.Start(psi)){if(p!=null)p.WaitForExit(3000);}
            }catch{}
        }
        // The trailing separator keeps the prefix test to paths inside the folder, so a sibling
        // like PddMerchantCenter2 does not match.
        string dir=Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        int self=Process.GetCurrentProcess().Id;
        foreach(var p in Process.GetProcesses()){
            if(p.Id==self){p.Dispose();continue;}
            IntPtr h=IntPtr.Zero;
            try{
                string img=null;
                // Processes that deny this access give a zero handle, leave img null and are
                // skipped.
                h=OpenProcess(0x1000,false,p.Id); // QUERY_LIMITED_INFORMATION
                if(h!=IntPtr.Zero){
                    // sz carries the buffer capacity in and the written length out; an image path
                    // longer than 1024 characters makes the query fail, and that process is left
                    // running.
                    var sb=new StringBuilder(1024);int sz=sb.Capacity;
                    if(QueryFullProcessImageName(h,0,sb,ref sz))img=sb.ToString();
                }
                bool inside=!string.IsNullOrEmpty(img)&&Path.GetFullPath(img).StartsWith(dir,StringComparison.OrdinalIgnoreCase);
                if(inside&&!p.HasExited){p.Kill();p.WaitForExit(3000);}
            }catch{}
            finally{ if(h!=IntPtr.Zero)CloseHandle(h); p.Dispose(); }
        }
        Thread.Sleep(400);
    }

    [STAThread]
    static void Main()
    {
        if (MessageBox.Show("卸载「爆品雷达」？云端账号及本机经营数据不会删除。", "卸载 爆品雷达", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        string target = Path.Combine(programs, "PddMerchantCenter");
        try
        {
            // The resolved target must equal Programs plus the folder name before anything is
            // deleted recursively.
            if(!Path.GetFullPath(target).Equals(Path.Combine(Path.GetFullPath(programs),"PddMerchantCenter"),StringComparison.OrdinalIgnoreCase))throw new Exception("卸载路径无效");
            if (Directory.Exists(target)) { StopTargetProcesses(target); Directory.Delete(target, true); }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            foreach(string product in new[]{Product,LegacyProduct}){string shortcut=Path.Combine(desktop, product+".lnk");if(File.Exists(shortcut)) File.Delete(shortcut);
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", product);
            if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);
            }
            // Passing false makes a missing key a no-op rather than an exception.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PddMerchantCenter", false);
            MessageBox.Show("卸载完成。本机经营数据与云端账号已保留。", "卸载完成");
        }
        catch (Exception ex) { MessageBox.Show("请关闭正在运行的程序后重试。\r\n" + ex.Message, "未完成卸载"); }
    }
}
