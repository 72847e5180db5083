/*
 * Starts the launcher. Two command-line modes run before any window opens: building from the
 * original skin, and a self-check report. Otherwise it finds or picks a game folder, takes a named
 * mutex for that folder, cleans up after a self-update, loads the UI package and runs the main
 * window. Before the window runs, it decides how Game.MoTrangNhung opens pages. The embedded
 * WebNhung window is used when the machine is not Wine and a WebView2 runtime exists; otherwise
 * the OS browser is used, or a dialog shows the address. WebNhung sends every HTTPS request
 * through KenhWebGhim after ChoPhep allows it, and cancels or denies and counts everything else.
 */
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SolleRia;

static class Program
{
    /// <summary>
    /// Native lookups used only by HeMayWine, to check whether ntdll exports Wine's functions.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string ten);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern nint GetProcAddress(nint mod, string ten);
    /// <summary>
    /// WinForms dialogs such as FolderBrowserDialog need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Registers the legacy code-page encodings, which .NET does not provide by default, before
        // any mode can need them.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // This mode returns before the DPI and visual-style setup and before the mutex, so it can
        // run beside an open launcher.
        if (args.Length >= 3 && args[0] == "--dung-giao-dien-goc")
            return DungTuSkinGoc.ChayDongLenh(args);
        // Writes a self-check report to the path in args[1] and exits without showing UI.
        if (args.Length >= 2 && args[0] == "--tu-kiem") return TuKiem(args[1]);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        ThamSo ts = ThamSo.Doc(args);
        string exe = Environment.ProcessPath!;
        string thuMucExe = AppContext.BaseDirectory.TrimEnd('\\');
        // ThuMucGame.Tim tries the --goc value and the exe folder first; only when it finds
        // nothing does ChonChoGame ask the user, and that may start a copy elsewhere.
        string? goc = ThuMucGame.Tim(ts.Goc, thuMucExe) ?? ChonChoGame(ts, exe, thuMucExe);
        // A null here means the user cancelled or another copy was started in a new folder; either
        // way this process exits with code 1.
        if (goc is null) return 1;
        ThuMucGame g = new(goc);

        // Một launcher ở mỗi thư mục — khoá theo thư mục game.
        string tenMutex = "SolleRia-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(g.Goc.ToLowerInvariant()))).Substring(0, 16);
        using Mutex mutex = new(false, tenMutex);
        bool giuDuoc;
        // After a self-update, wait up to 20 s for the old process to release the lock; a normal
        // start does not wait. AbandonedMutexException means the previous holder died, but the
        // wait still grants ownership, so it counts as held.
        try { giuDuoc = mutex.WaitOne(ts.SauTuCapNhat ? 20000 : 0); }
        catch (AbandonedMutexException) { giuDuoc = true; }
        if (!giuDuoc)
        {
            MessageBox.Show("Launcher của thư mục game này đang mở.", "Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Exit code 2 means another launcher already holds this folder's mutex; the finally
            // below is never reached, so nothing is released.
            return 2;
        }
        try
        {
        TuCapNhat.DonDongCoNhieuTep(thuMucExe);
        TuCapNhat.DonBanCu(thuMucExe, g.ThuMucLauncher);
        TuCapNhat.DonBanSaoCu(Environment.ProcessPath!);
        // The same list instance goes to both Nap and the main window.
        List<string> tagGhim = [];
        TuCapNhat.ApGiaoDienCho(Path.Combine(g.ThuMucLauncher, "giao-dien"));
        GoiGiaoDien gd = GoiGiaoDien.Nap(ts.GiaoDien, g.ThuMucLauncher, tagGhim, exe);     // toàn bộ thiết kế — đổi thiết kế / build = đổi thư mục này
        CuaSoChinh cs = new(ts, g, gd, exe, tagGhim);
        // Wine không nằm trong danh sách WebView2 chính thức hỗ trợ. Trên máy Wine, dùng
        // trình duyệt của hệ điều hành thay cho nhân WebView2; Windows vẫn giữ luồng nhúng.
        string? heWine = HeMayWine();
        // Chosen once at startup; the lambdas capture cs and g. The fallback returns true even
        // when it only showed the address in a dialog.
        Game.MoTrangNhung = heWine is null && CoWebView2()
            ? (u, tieuDe, nguyen) => WebNhung.Mo(cs, cs.GiaoDienHienTai, u, tieuDe, g.DuLieu, nguyen)        // HTML/CSS/JS trong launcher (WebView2); nguyên trang = để nguyên trang web, chỉ chỉnh cửa sổ
            // Máy không có WebView2 (XP, Wine) — mở trang bằng trình duyệt của máy thay vì bung nhân trình duyệt vào.
            // winebrowser.exe là thành phần chuẩn của Wine.
            : (u, tieuDe, nguyen) =>
            {
                // Only Wine machines try the OS browser first; Windows without WebView2 goes
                // straight to the dialog.
                if (heWine is not null && MoTrinhDuyetMay(u)) return true;
                HopThoaiLC.Bao(cs, cs.GiaoDienHienTai, tieuDe ?? "Trang",
                    (heWine is not null
                        ? "Không mở được trình duyệt của máy."
                        : "Máy này không có Microsoft Edge WebView2 Runtime.")
                    + "\r\nMở đường dưới đây bằng trình duyệt của bạn:\r\n\r\n" + u);
                return true;
            };
        // Blocks until the main window closes; the mutex is released only after that.
        Application.Run(cs);
        }
        finally { mutex.ReleaseMutex(); }
        return 0;
    }

    /// <summary>
    /// Order of choices: an explicit --goc folder that accepts a download, then the exe folder,
    /// then the remembered path, then questions. A null result after ChayTu means a copy was
    /// started and this process should exit.
    /// </summary>
    private static string? ChonChoGame(ThamSo ts, string exe, string thuMucExe)
    {
        if (!string.IsNullOrEmpty(ts.Goc) && Directory.Exists(ts.Goc) && ThuMucGame.TaiVaoDuoc(ts.Goc))
            return Path.GetFullPath(ts.Goc);                      // chỉ định rõ: game ở đâu thì dùng thẳng
        if (ThuMucGame.TaiVaoDuoc(thuMucExe, exe)) return thuMucExe; // launcher cạnh game → game ở chính đó
        // An existing PrilaNia folder next to the exe takes precedence over the remembered path
        // and skips the question.
        string thuMucPrila = Path.Combine(thuMucExe, "PrilaNia");
        // Remembered choice lives in LocalApplicationData\SolleRia\thu-muc-game.txt.
        string nho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "SolleRia", "thu-muc-game.txt");
        // The remembered path is ignored when a PrilaNia folder exists beside the exe, and is used
        // only while LaGoc still accepts it.
        if (!Directory.Exists(thuMucPrila) && File.Exists(nho))
        {
            string luu = File.ReadAllText(nho).Trim();
            if (ThuMucGame.LaGoc(luu)) return luu;
        }
        // Loads a UI package from the exe's launcher folder only to theme the question dialog; it
        // passes no tag list.
        GoiGiaoDien gd = GoiGiaoDien.Nap(ts.GiaoDien, Path.Combine(thuMucExe, "launcher"), null, exe);
        // An existing PrilaNia folder skips the question entirely. ChayTu's result is not checked;
        // null is returned either way.
        if (Directory.Exists(thuMucPrila) || HopThoaiLC.Hoi(null, gd, "Tải game PrilaNia",
            "Thư mục này đã có tệp khác:\r\n" + thuMucExe
            + "\r\n\r\nTạo thư mục PrilaNia cạnh đây và tải game vào đó? (launcher được chép vào PrilaNia và chạy từ đó)"
            + "\r\n\r\nKhông = chọn thư mục game có sẵn hoặc một thư mục trống."))
        { ChayTu(thuMucPrila, exe, ts); return null; }
        using FolderBrowserDialog chon = new()
        {
            Description = "Chọn thư mục game có sẵn (có element\\elementclient.exe) hoặc một thư mục trống để tải game vào",
            UseDescriptionForTitle = true,
        };
        // Loops until the user picks a usable folder; Cancel leaves the loop and returns null.
        while (chon.ShowDialog() == DialogResult.OK)
        {
            string daChon = chon.SelectedPath;
            if (ThuMucGame.LaGoc(daChon))
            {
                // Failing to save the choice is ignored; the folder is still used for this run.
                try { Directory.CreateDirectory(Path.GetDirectoryName(nho)!); File.WriteAllText(nho, daChon); }
                catch (Exception) { }
                return daChon;
            }
            // A folder that accepts a download but is not yet a game gets a relaunched copy rather
            // than being used here.
            if (ThuMucGame.TaiVaoDuoc(daChon)) { ChayTu(daChon, exe, ts); return null; }
            MessageBox.Show("Thư mục này có tệp khác và không phải thư mục game — chọn thư mục game hoặc một thư mục trống.",
                "Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        return null;
    }

    /// <summary>
    /// Copies the exe into d, but never overwrites a file of the same name already there. It starts
    /// the copy with d as the working directory and does not wait. Kept arguments are forwarded
    /// except "--goc" and any argument equal to ts.Goc: GiuLai ["--goc","D:\\X","-a"] becomes
    /// ["-a"].
    /// </summary>
    private static bool ChayTu(string d, string exe, ThamSo ts)
    {
        try
        {
            Directory.CreateDirectory(d);
            string exeMoi = Path.Combine(d, Path.GetFileName(exe));
            if (!File.Exists(exeMoi)) File.Copy(exe, exeMoi);
            ProcessStartInfo psi = new(exeMoi) { UseShellExecute = false, WorkingDirectory = d };
            foreach (string a in ts.GiuLai)
                if (!string.Equals(a, "--goc", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(a, ts.Goc, StringComparison.Ordinal))
                    psi.ArgumentList.Add(a);
            Process.Start(psi);
            return true;
        }
        catch (Exception e)
        {
            // Shows the error and returns false; the process still exits because the caller
            // returns null.
            MessageBox.Show("Không tạo được " + d + ": " + e.Message, "Launcher",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    /// <summary>
    /// Matches Wine's wine_get_host_version(const char** sysname, const char** release), which uses
    /// the cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void WineHostVersion(out nint he, out nint ban);

    /// <summary>Chạy trên Wine thì trả về tên/phiên bản máy chủ; Windows trả về null.
    /// WebView2 chính thức không hỗ trợ Wine nên không dùng nó để hiển thị trang trên máy này.</summary>
    internal static string? HeMayWine()
    {
        // Without a wine_get_version export, Wine is assumed only when both the HKCU and HKLM
        // Software\Wine keys exist. With the export, the host system name is returned, falling
        // back to "Wine". Any exception yields null, so the machine is treated as Windows.
        try
        {
            nint ntdll = GetModuleHandleW("ntdll.dll");
            if (ntdll == IntPtr.Zero || GetProcAddress(ntdll, "wine_get_version") == IntPtr.Zero)
            {
                using RegistryKey? rk = Registry.CurrentUser.OpenSubKey(@"Software\Wine");
                using RegistryKey? rm = Registry.LocalMachine.OpenSubKey(@"Software\Wine");
                return rk is not null && rm is not null ? "Wine" : null;
            }
            nint proc = GetProcAddress(ntdll, "wine_get_host_version");
            if (proc == IntPtr.Zero) return "Wine";
            Marshal.GetDelegateForFunctionPointer<WineHostVersion>(proc)(out nint he, out nint ban);
            // Only the system-name pointer is read; ban is not used.
            string? ten = he == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(he);
            return string.IsNullOrWhiteSpace(ten) ? "Wine" : ten;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Mở trang bằng trình duyệt của hệ điều hành.</summary>
    private static bool MoTrinhDuyetMay(Uri u)
    {
        // AbsoluteUri gives the escaped form passed to either opener.
        string dich = u.AbsoluteUri;
        try
        {
            // Tries winebrowser.exe directly; if that process cannot start, it falls back to
            // shell-executing the URL with the default handler.
            Process.Start(new ProcessStartInfo("winebrowser.exe")
            { UseShellExecute = false, ArgumentList = { dich } });
            return true;                       // không chờ trình duyệt đóng
        }
        catch (Exception) { }
        try { Process.Start(new ProcessStartInfo(dich) { UseShellExecute = true }); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>Bản WebView2 Runtime retail của máy. XP/Wine thì false — rõ thay vì sập.</summary>
    private static bool CoWebView2()
    {
        // The runtime lookup throws when no runtime is installed; that, or an empty version, gives
        // false.
        try { return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Writes CRLF-separated key=value lines as UTF-8 without a BOM. Each probe has its own try, so
    /// a failure records "loi" plus the message and the later probes still run. Always returns 0.
    /// </summary>
    private static int TuKiem(string tep)
    {
        System.Text.StringBuilder sb = new();
        sb.Append("mot_exe=").Append(TuCapNhat.LaMotExe).Append("\r\n");
        // phien ban lay tu assembly
        sb.Append("phien_ban=").Append(typeof(Program).Assembly.GetName().Version).Append("\r\n");
        try { sb.Append("vc2010=").Append(ThuVienVc.NhungDung()).Append("\r\n"); }
        catch (Exception e) { sb.Append("vc2010=loi ").Append(e.Message).Append("\r\n"); }
        try
        {
            List<string> tag = [];
            // Points Nap at a folder under the temp path instead of any game folder; gd.Nguon
            // records which source Nap chose.
            GoiGiaoDien gd = GoiGiaoDien.Nap(null,
                Path.Combine(Path.GetTempPath(), "lc-tu-kiem-khong-co"), tag, Environment.ProcessPath!);
            // ca is the count from Ghim(), or 0 when Ghim returns null.
            sb.Append("giao_dien=").Append(gd.Nguon).Append("\r\nmanifest=")
              .Append(gd.MayChu.Manifest).Append("\r\nca=")
              .Append(gd.Ghim()?.SoCa ?? 0).Append("\r\n");
        }
        catch (Exception e) { sb.Append("giao_dien=loi ").Append(e.Message).Append("\r\n"); }
        try { sb.Append("webview2=" + Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()).Append("\r\n"); }
        catch (Exception e) { sb.Append("webview2=loi ").Append(e.GetType().Name).Append(": ").Append(e.Message).Append("\r\n"); }
        File.WriteAllText(tep, sb.ToString(), new System.Text.UTF8Encoding(false));
        return 0;
    }
}

/// <summary>Cửa sổ trang trong launcher — trang/HTML/CSS/JS player chỉ hiện bên trong cửa sổ này, không bung trình duyệt ngoài.</summary>
sealed class WebNhung : Form
{
    /// <summary>Tham số Chromium cho môi trường WebView2: mọi kết nối đi qua một proxy chết (cổng 9)
    /// trừ loopback, và tắt các dịch vụ nền tự kết nối ra ngoài.</summary>
    internal static string ThamSoTrinhDuyet(string may)
    {
        return "--proxy-server=http://127.0.0.1:9 --proxy-bypass-list=<-loopback>"
             + " --disable-background-networking --disable-component-update --disable-sync --no-pings"
             + " --dns-prefetch-disable --disable-domain-reliability --disable-client-side-phishing-detection"
             + " --no-first-run --disable-features=msSmartScreenProtection,msEdgeEnhanceSecurityMode";
    }
    /// <summary>Thư mục dữ liệu riêng theo máy — ký tự ngoài chữ, số, '.', '-' đổi thành '_'.</summary>
    private static string ThuMucMay(string duLieu, string may)
    {
        // Example: may "a.b:443" gives the folder duLieu\web\a.b_443-ghim2.
        string mayDat = new(may.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());
        return Path.Combine(duLieu, "web", mayDat + "-ghim2");
    }
    /// <summary>
    /// Caches the environment-creation task per server name, ignoring case, so windows for the same
    /// server share one environment and data folder.
    /// </summary>
    private static readonly Dictionary<string, Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>> _moiTruong = new(StringComparer.OrdinalIgnoreCase);
    private static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> MoiTruong(string may, string duLieu)
    {
        // The task is stored before it completes, so a second window opened meanwhile awaits the
        // same creation.
        if (!_moiTruong.TryGetValue(may, out Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>? t))
        {
            var opt = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(ThamSoTrinhDuyet(may));
            _moiTruong[may] = t = Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, ThuMucMay(duLieu, may), opt);
        }
        return t;
    }
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;
    private readonly Uri _dau; private readonly string _may; private readonly string _duLieu;
    private readonly GoiGiaoDien _gd;                                   // theme của cửa sổ,
    private readonly ChungChiGhim? _ghim;
    /// <summary>
    /// Cancelled on close so pending Gui calls stop.
    /// </summary>
    private readonly CancellationTokenSource _dong = new();
    /// <summary>
    /// Blocked actions in this window; SoDaChan totals them across all windows.
    /// </summary>
    private int _chan;
    private Microsoft.Web.WebView2.Core.CoreWebView2Environment? _env;
    private KenhWebGhim? _kenh;
    internal static int SoDaChan;
    private bool _nguyenTrang;

    public static bool Mo(IWin32Window? cha, GoiGiaoDien? gd, Uri u, string? tieuDe, string thuMucDuLieu, bool nguyenTrang = false)
    {
        using WebNhung f = new(gd ?? GoiGiaoDien.MacDinh(), u, tieuDe, Game.MayChoPhep, thuMucDuLieu);
        // Set after construction but before ShowDialog raises Load, so KhoiDong sees the right
        // value.
        f._nguyenTrang = nguyenTrang;
        if (nguyenTrang)
        {
            // trang web tự vẽ — không nhúng, không sửa style: mở ngang cửa sổ chính của launcher
            Rectangle man = (cha is null ? Screen.PrimaryScreen!
                                         : Screen.FromHandle(cha.Handle)).WorkingArea;
            // Overrides the constructor's 1040x720. Example: a 1366x728 working area at 100%
            // scaling gives min(1200,1326) by min(820,688), that is 1200x688.
            f.Size = new Size(Math.Min(f.LogicalToDeviceUnits(1200), man.Width - 40),   // vùng làm việc, không phải toàn màn —
                              Math.Min(f.LogicalToDeviceUnits(820), man.Height - 40));   // lề 20 px mỗi bên
        }
        // Blocks until the window closes; the using then disposes it, and Mo always returns true.
        f.ShowDialog(cha);
        return true;
    }
    private WebNhung(GoiGiaoDien gd, Uri u, string? tieuDe, string may, string duLieu)
    {
        _gd = gd;
        // A null pin is allowed here; KhoiDong then refuses to load anything.
        _ghim = gd.Ghim(); // phải ghim: không đưa trang ra ngoài nếu máy không khớp chứng chỉ
        _dau = u; _may = may; _duLieu = duLieu;
        // Placeholder title; DocumentTitleChanged replaces it once the page sets a title.
        Text = string.IsNullOrWhiteSpace(tieuDe) ? u.Host : tieuDe;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false; MinimizeBox = false;
        WebGd gdWeb = gd.Web ?? new WebGd();
        BackColor = gd.Mau(gdWeb.MauNen, "nen_hop"); ForeColor = gd.Mau(gdWeb.MauChu, "chu_hop");
        Font      = HopThoaiLC.TaoPhong(gd, 12, false);
        Size = new Size(LogicalToDeviceUnits(1040), LogicalToDeviceUnits(720));

        _web = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor, // đang dựng HTML/CSS/JS không lòi vài khung trắng
        };
        Controls.Add(_web);
        // Setup waits for Load so the window handle exists; KhoiDong catches its own exceptions,
        // so the async handler does not throw.
        Load += async (_, _) => await KhoiDong();
    }

    /// <summary>CSS đồng bộ với theme launcher. Nó chỉ xếp chồng lên CSS
    /// của trang để giao diện gốc vẫn đổi cỡ/cuộn theo cửa sổ.</summary>
    internal static string CssTrang(GoiGiaoDien gd) => TrangThongBao.CssTrang(gd);

    /// <summary>One complete client-controlled style block.
    /// Runs before page CSS/JS, when the document is created.</summary>
    private static string ScriptCss(string css)
    {
        // JSON serialization turns the CSS into a valid JavaScript string literal, escaping quotes
        // and newlines. The script retries with setTimeout(0) until head or documentElement
        // exists, then appends a style element with id lc-launcher.
        string viet = System.Text.Json.JsonSerializer.Serialize(css);
        return "(function(){var c=" + viet + ";"
             + "function g(){var r=document.head||document.documentElement;"
             + "if(!r){setTimeout(g,0);return;}var e=document.createElement('style');"
             + "e.id='lc-launcher';e.textContent=c;r.appendChild(e);}"
             + "g();})();";
    }

    /// <summary>
    /// A URL passes only if it parses as absolute, its scheme is not "wss", and Game.ChoPhepWeb
    /// accepts it for this server.
    /// </summary>
    private bool ChoPhep(string uri) => Uri.TryCreate(uri, UriKind.Absolute, out Uri? u)
        && u.Scheme != "wss" // không cho WebSocket
        && Game.ChoPhepWeb(u, _may);
    private bool ChungChiDuoc(string uri, Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus loi,
        Microsoft.Web.WebView2.Core.CoreWebView2Certificate cc)
    {
        // Rejected up front when there is no pin or certificate, when the common name mismatches,
        // or when the URL is not allowed.
        if (_ghim is null || cc is null
            || loi == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
            || !ChoPhep(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out Uri? u)) return false;
        try
        {
            var may = cc.ToX509Certificate2();
            var chuoi = cc.PemEncodedIssuerCertificateChain
                .Select(p => System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(p)).ToList();
            // The leaf must match the host name, and the pin check runs on the leaf together with
            // the issuer chain parsed from PEM; any parse failure returns false.
            return ChungChiGhim.DungTen(may, u.Host) && _ghim.XauChuoi(may, chuoi);
        }
        catch (Exception) { return false; }
    }
    private void Chan() { _chan++; SoDaChan++; }

    private async Task KhoiDong()
    {
        try
        {
            // Both checks run before any environment or channel is created.
            if (string.IsNullOrEmpty(_may) || !Game.ChoPhepWeb(_dau, _may))
                throw new InvalidOperationException("Trang ngoài máy chủ game.");
            if (_ghim is null) throw new InvalidOperationException("Thiếu chứng chỉ ghim.");
            _kenh = new KenhWebGhim(_ghim, _may);
            // IsDisposed is checked after each await because the user can close the window while
            // the environment or core starts.
            _env = await MoiTruong(_may, _duLieu);
            if (IsDisposed) return;
            await _web.EnsureCoreWebView2Async(_env);
            if (IsDisposed) return;
            var co = _web.CoreWebView2;
            var set = co.Settings;
            // Tắt công cụ dev, menu, phím tắt trình duyệt, tự điền và cầu nối trang ↔ launcher.
            set.AreDevToolsEnabled = false; set.AreDefaultContextMenusEnabled = false;
            set.AreBrowserAcceleratorKeysEnabled = false; set.IsStatusBarEnabled = false;
            set.IsPasswordAutosaveEnabled = false; set.IsGeneralAutofillEnabled = false;
            set.AreHostObjectsAllowed = false; set.IsWebMessageEnabled = false;
            set.IsSwipeNavigationEnabled = false;
            set.IsReputationCheckingRequired = false; // không gửi URL đến Microsoft Defender SmartScreen
            // Registered before Navigate, so every request, including the first document, raises
            // WebResourceRequested.
            co.AddWebResourceRequestedFilter(
                "*",
                Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All,
                Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestSourceKinds.All);
            co.WebResourceRequested += async (_, e) =>
            {
                // Allowed non-HTTPS requests return without a response and the browser loads them
                // itself. HTTPS and disallowed requests continue below.
                if (ChoPhep(e.Request.Uri) && Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? u)
                    && u.Scheme != "https") return; // chỉ HTTPS đi qua kênh ghim của launcher
                // The deferral keeps the request open across the await; disposing it completes the
                // request.
                using var hoan = e.GetDeferral();
                try
                {
                    if (!ChoPhep(e.Request.Uri)) throw new InvalidDataException("Trang không được phép.");
                    List<KeyValuePair<string, string>> tieuDe = [];
                    foreach (var kv in e.Request.Headers) tieuDe.Add(new(kv.Key, kv.Value));
                    // Headers and body are forwarded as received; closing the window cancels the
                    // call through _dong.
                    var tl = await _kenh.Gui(new Uri(e.Request.Uri), e.Request.Method, tieuDe,
                        e.Request.Content, _dong.Token);
                    // The response wraps tl.Than read-only; tl.TieuDe is passed as the raw header
                    // string.
                    if (!IsDisposed) e.Response = _env.CreateWebResourceResponse(
                        new MemoryStream(tl.Than, false), tl.Ma, tl.LyDo, tl.TieuDe);
                }
                catch (Exception)
                {
                    // Any failure is counted and answered with a 502 so the page does not hang: a
                    // disallowed URL, a channel error or a cancellation.
                    Chan();
                    if (!IsDisposed) e.Response = _env.CreateWebResourceResponse(
                        new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Khong tai duoc noi dung qua kenh an toan.")), 502,
                        "Blocked", "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
                }
            };
            // Top-level and frame navigations are checked separately, since each raises its own
            // event.
            co.NavigationStarting += (_, e) => { if (!ChoPhep(e.Uri)) { e.Cancel = true; Chan(); } };
            co.FrameNavigationStarting += (_, e) => { if (!ChoPhep(e.Uri)) { e.Cancel = true; Chan(); } };
            // No new window ever opens; an allowed target loads in this same view.
            co.NewWindowRequested += (_, e) =>
            { e.Handled = true; if (ChoPhep(e.Uri)) co.Navigate(e.Uri); else Chan(); };
            co.DownloadStarting += (_, e) => { e.Cancel = true; Chan(); };
            // Certificate errors are always cancelled, with no option to continue.
            co.ServerCertificateErrorDetected += (_, e) =>
            {
                e.Action = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorAction.Cancel;
                Chan();
            };
            // Every permission request is denied.
            co.PermissionRequested += (_, e) =>
                e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            co.DocumentTitleChanged += (_, _) =>
            { if (!string.IsNullOrWhiteSpace(co.DocumentTitle)) Text = co.DocumentTitle; };
            if (!_nguyenTrang)
            {
                // Registered before Navigate so the style also applies to the first document.
                await co.AddScriptToExecuteOnDocumentCreatedAsync(ScriptCss(CssTrang(_gd)));
                if (IsDisposed) return;
            }
            co.Navigate(_dau.AbsoluteUri);
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            Loi("Máy chưa có Microsoft Edge WebView2 Runtime — không xem được trang trong launcher. "
                + "Cài WebView2 Runtime (miễn phí, của Microsoft) rồi mở lại.");
        }
        catch (Exception ex) { Loi("Không mở được trang: " + ex.Message); }
    }
    /// <summary>
    /// Cancels in-flight channel requests before disposing the channel.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { _dong.Cancel(); _kenh?.Dispose(); base.OnFormClosed(e); }
    /// <summary>
    /// Replaces the web view with a centred message; does nothing once the form is disposed.
    /// </summary>
    private void Loi(string s)
    {
        if (IsDisposed) return;
        _web.Visible = false;
        Controls.Add(new Label { Dock = DockStyle.Fill, Text = s, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = _gd.Mau("loi", "chu"), Padding = new Padding(24) });
    }
}
