/*
 * A login dialog that sends the account name and password to the server through the QuaTang
 * object. On success it clears the password box, saves the account name only if "remember" is
 * ticked, and closes with OK. The _dangGui flag marks a request in flight; the FormClosing handler
 * reads it to block closing until the request ends.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolleRia;

// Hộp thoại đăng nhập tài khoản game. Launcher KHÔNG lưu mật khẩu — chỉ gửi
// tới máy chủ để đăng nhập.
public sealed class DangNhapForm : HopThoaiLC {
    private readonly QuaTang _q;
    private readonly TrangThaiCai _tt;
    private readonly TextBox _tk, _mk;
    private readonly CheckBox _nho;
    private readonly Label _bao;
    private readonly Button _nutDangNhap, _nutThoi;
    /// <summary>
    /// Set only while the login request is running; while it is true, the FormClosing handler
    /// cancels every close attempt.
    /// </summary>
    private bool _dangGui;

    public DangNhapForm(GoiGiaoDien gd, QuaTang q, TrangThaiCai tt)
        : base(gd, "Đăng nhập để vào game", new Size(440, 250)) {
        _q = q; _tt = tt;

        var than = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        _bao = new Label {
            Dock = DockStyle.Bottom, Height = P(40),
            ForeColor = gd.Mau("loi", "chu"), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
        };

        var giaiThich = TaoNhan("Máy này cần đăng nhập tài khoản game một lần để vào game. " +
                                "Mật khẩu chỉ gửi qua HTTPS tới máy chủ, launcher không lưu.", phu: true);
        giaiThich.AutoSize = false;
        giaiThich.Size = new Size(P(400), P(40));
        giaiThich.Location = new Point(0, 0);

        var nhanTk = TaoNhan("Tài khoản", phu: false);
        nhanTk.Location = new Point(0, P(52));
        _tk = TaoO(matKhau: false);
        _tk.Location = new Point(P(110), P(48));
        _tk.Width = P(290);
        // A saved account name is filled in, and null becomes an empty box.
        _tk.Text = tt.TaiKhoan ?? "";

        var nhanMk = TaoNhan("Mật khẩu", phu: false);
        nhanMk.Location = new Point(0, P(90));
        _mk = TaoO(matKhau: true);
        _mk.Location = new Point(P(110), P(86));
        _mk.Width = P(290);

        _nho = new CheckBox {
            Text = "Nhớ tài khoản (không nhớ mật khẩu)", AutoSize = true,
            ForeColor = gd.Mau("chu_hop", "chu"), FlatStyle = FlatStyle.Flat,
        };
        _nho.Location = new Point(P(110), P(120));
        // Remember starts ticked only when an account name was saved earlier.
        _nho.Checked = !string.IsNullOrEmpty(tt.TaiKhoan);
        _nho.FlatAppearance.BorderColor = gd.Mau("vien_hop", "chu");
        _nho.FlatAppearance.CheckedBackColor = gd.Mau("nhan", "chu");

        _nutDangNhap = TaoNut("Đăng nhập", chinh: true, rong: 130);
        _nutDangNhap.Location = new Point(P(270), P(156));
        // Errors are caught inside DangNhap, so the async event handler does not pass exceptions
        // on.
        _nutDangNhap.Click += async (s, e) => await DangNhap();

        _nutThoi = TaoNut("Thôi", chinh: false, rong: 90);
        _nutThoi.Location = new Point(P(170), P(156));
        _nutThoi.DialogResult = DialogResult.Cancel;

        than.Controls.AddRange(new Control[] { giaiThich, nhanTk, _tk, nhanMk, _mk, _nho, _nutThoi, _nutDangNhap });
        Than.Controls.Add(than);
        Than.Controls.Add(_bao);

        AcceptButton = _nutDangNhap;
        CancelButton = _nutThoi;
        // With a prefilled account name, focus goes to the password box; otherwise it goes to the
        // account box.
        Shown += (s, e) => (_tk.Text.Length > 0 ? _mk : _tk).Focus();
        FormClosing += (s, e) => { if (_dangGui) e.Cancel = true; };
    }

    private async Task DangNhap() {
        string tk = _tk.Text.Trim();
        // The account name is trimmed but the password is sent as typed; if either is empty, only
        // a message is shown and no request is made.
        if (tk.Length == 0 || _mk.Text.Length == 0) { _bao.Text = "Nhập tài khoản và mật khẩu."; return; }

        UseWaitCursor = true; _dangGui = true;
        // Disabling the inputs and buttons prevents a second submit or edits while the request is
        // pending.
        foreach (var o in new Control[] { _nutDangNhap, _nutThoi, _tk, _mk }) o.Enabled = false;
        _bao.ForeColor = Gd.Mau("chu_mo", "chu"); _bao.Text = "Đang đăng nhập…";

        bool xong = false;
        try {
            // The request cannot be cancelled, so closing stays blocked until it finishes.
            await _q.DangNhap(tk, _mk.Text, CancellationToken.None);
            _mk.Text = ""; // không giữ mật khẩu trong bộ nhớ giao diện
            // Chỉ lưu tên tài khoản khi người dùng chọn nhớ; mật khẩu không bao giờ lưu.
            _tt.TaiKhoan = _nho.Checked ? tk : null;
            try { _tt.Luu(); } catch (Exception) { /* lưu tên là tiện ích, không để hỏng đăng nhập */ }
            xong = true;
        } catch (LoiApi e) {
            _bao.ForeColor = Gd.Mau("loi", "chu"); _bao.Text = e.Message;
        } catch (Exception) {
            _bao.ForeColor = Gd.Mau("loi", "chu"); _bao.Text = "Không kết nối được máy chủ, thử lại sau ít phút.";
        } finally {
            // This runs on success too, so the controls are re-enabled before the dialog closes.
            _dangGui = false; UseWaitCursor = false;
            foreach (var o in new Control[] { _nutDangNhap, _nutThoi, _tk, _mk }) o.Enabled = true;
        }
        // Closing happens after the finally block has cleared _dangGui; calling Close inside the
        // try would be cancelled by the FormClosing handler.
        if (xong) { DialogResult = DialogResult.OK; Close(); }
    }
}
