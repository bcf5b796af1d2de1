/*
 * The start of the program, its build setting and the status texts that MainForm.Run shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ActivationHelper
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            if (!SecurityConfig.IsOneTimeUse) return;
            // A running EXE cannot be deleted on Windows, so a hidden cmd.exe waits two seconds
            // and then deletes it; elsewhere the file is removed at once.
            string exe = Application.ExecutablePath;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { File.Delete(exe); return; }
            Process.Start(new ProcessStartInfo("cmd.exe", "/c choice /c y /t 2 /d y > nul & del /f /q \"" + exe + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
    }

    /// <summary>
    /// Fixed at build time: `dotnet build src -p:OneTimeUse=true` defines ONE_TIME_USE.
    /// </summary>
    static class SecurityConfig
    {
#if ONE_TIME_USE
        public const bool IsOneTimeUse = true;
#else
        public const bool IsOneTimeUse = false;
#endif
    }

    /// <summary>
    /// Status texts of MainForm.Run, one for each place in a job.
    /// </summary>
    static class UiText
    {
        public const string ScanTitle = "Đang kiểm tra giấy phép";
        public const string ScanRunning = "Đang đọc giấy phép Windows và Office…";
        public const string JobRunning = "Đang thực hiện thao tác đã chọn…";
        public const string KeyNeedsReview = "Đã thấy đuôi key mới nhưng sản phẩm chưa được kích hoạt. Xem hướng xử lý trong tab Chẩn đoán.";
        public const string KeyApplied = "Đã thấy đuôi key mới và sản phẩm đã được kích hoạt.";
        public const string KeyReviewNotice = "Chưa thấy bản ghi nào mang đuôi key vừa cài. Kiểm tra phiên bản.";
        public const string ScanDone = "Đã quét xong. Chọn một giấy phép để xem hướng xử lý.";
        public const string Stopped = "Đã dừng. Quét lại trước khi thực hiện thao tác tiếp theo.";
    }
}
