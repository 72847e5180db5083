// Tương thích net48/Mono: GC.GetGCMemoryInfo, Environment.ProcessPath, Application.SetHighDpiMode,
// FolderBrowserDialog.UseDescriptionForTitle của .NET 5+.
using System.Reflection;

namespace SolleRia.TuongThich;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public readonly struct GCMemoryInfo(long tong)
{
    /// <summary>Bộ nhớ vật lý của máy.</summary>
    public long TotalAvailableMemoryBytes { get; } = tong;
}

public static class HeThong
{
    static readonly bool LaMono = Type.GetType("Mono.Runtime") != null;

    extension(GC)
    {
        public static GCMemoryInfo GetGCMemoryInfo()
        {
            try
            {
                if (File.Exists("/proc/meminfo"))
                    foreach (var d in File.ReadLines("/proc/meminfo"))
                        if (d.StartsWith("MemTotal:"))
                            return new GCMemoryInfo(long.Parse(d.Substring(9).Trim().Split(' ')[0]) * 1024);
                return new GCMemoryInfo((long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory);
            }
            catch (Exception) { return new GCMemoryInfo(0); }
        }
    }

    extension(Environment)
    {
        /// <summary>Exe của launcher. Trên Mono tiến trình là mono, nên lấy assembly khởi động.</summary>
        public static string ProcessPath
        {
            get
            {
                var vao = Assembly.GetEntryAssembly();
                if (LaMono && vao != null) return vao.Location;
                using var p = System.Diagnostics.Process.GetCurrentProcess();
                return p.MainModule?.FileName;
            }
        }
    }

    extension(Application)
    {
        /// <summary>Mono WinForms không có chế độ DPI riêng; không làm gì.</summary>
        public static bool SetHighDpiMode(HighDpiMode cheDo) => true;
    }

    extension(FolderBrowserDialog d)
    {
        /// <summary>Hộp chọn thư mục của Mono đã hiện Description trong thân hộp.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
