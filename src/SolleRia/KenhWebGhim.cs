/*
 * Sends HTTPS requests only to the host given at construction and returns the response as a
 * status, CRLF-joined header text and a buffered body. Gui rejects other URLs and methods, filters
 * the caller's headers and adds cookies from a container kept for the instance's lifetime. It then
 * reads the response under a 30-second and size cap, storing each Set-Cookie so later calls resend
 * it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
namespace SolleRia;

/// <summary>Kênh HTTPS chỉ nói với máy chủ đã xác minh; JS không thể yêu cầu tới máy chủ tùy ý.</summary>
public sealed class KenhWebGhim : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _may;
    private readonly CookieContainer _cookies = new();
    public KenhWebGhim(ChungChiGhim ghim, string may) { _http = KenhVa.TaoHttp(ghim, null); _may = may; }
    public async Task<TraLoi> Gui(Uri u, string cach, IEnumerable<KeyValuePair<string, string>> tieuDe, Stream? than, CancellationToken ct)
    {
        // The host match ignores case, and any URL carrying user info before the host is refused
        // as well.
        if (u == null || u.Scheme != "https" || !string.Equals(u.Host, _may, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(u.UserInfo)) throw new InvalidDataException("Trang ngoài máy chủ đã xác minh.");
        string[] cachCho = ["GET", "HEAD", "POST", "PUT", "DELETE", "PATCH", "OPTIONS"];
        if (!cachCho.Contains(cach)) throw new InvalidDataException("Phương thức web không được phép.");
        using var gio = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 30-second budget covers reading the request body, sending and reading the whole
        // response, on top of whatever the caller's token cancels.
        gio.CancelAfter(TimeSpan.FromSeconds(30));
        using var req = new HttpRequestMessage(new HttpMethod(cach), u);
        if (than != null) req.Content = new ByteArrayContent(await TaiCoGioiHan.Doc(than, 1048576, gio.Token).ConfigureAwait(false));
        bool coCookie = false;
        foreach (var h in tieuDe)
        {
            string[] cam = ["Host", "Connection", "Content-Length", "Transfer-Encoding", "Accept-Encoding", "Proxy-Authorization", "Proxy-Connection", "Upgrade"];
            // Hop-by-hop, framing and proxy headers are dropped so the caller cannot override what
            // HttpClient manages itself.
            if (cam.Contains(h.Key, StringComparer.OrdinalIgnoreCase) || h.Key.StartsWith("Sec-WebSocket-", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(h.Key, "Cookie", StringComparison.OrdinalIgnoreCase)) coCookie = true;
            // Headers the request collection refuses, such as Content-Type, go to the content
            // headers instead; with no body they are silently dropped.
            if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && req.Content != null) _ = req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }
        // A Cookie header from the caller wins outright, and the container is consulted only when
        // none was supplied.
        if (!coCookie) { string ck = _cookies.GetCookieHeader(u); if (ck.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", ck); }
        // Returning once headers arrive lets the declared length be checked before any body bytes
        // are buffered.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, gio.Token).ConfigureAwait(false);
        if (res.Content.Headers.ContentLength > 16 * 1024 * 1024) throw new InvalidDataException("Nội dung web quá lớn.");
        // Dạng nén sẽ làm trình duyệt hiểu sai đầu vào.
        if (res.Content.Headers.ContentEncoding.Count > 0) throw new InvalidDataException("Kiểu nén trang web không được phép.");
        byte[] body;
        using (var s = await res.Content.ReadAsStreamAsync(gio.Token).ConfigureAwait(false)) body = await TaiCoGioiHan.Doc(s, 16 * 1024 * 1024, gio.Token).ConfigureAwait(false);
        var da = new List<string>();
        foreach (var hv in res.Headers.Concat(res.Content.Headers))
        {
            string[] cam = ["Connection", "Transfer-Encoding", "Content-Length", "Content-Encoding"];
            if (cam.Contains(hv.Key, StringComparer.OrdinalIgnoreCase)) continue;
            foreach (var v in hv.Value)
            {
                // Header lines are later joined with CRLF, so a value holding CR or LF would split
                // into an extra header line.
                if (v.Contains('\r') || v.Contains('\n')) throw new InvalidDataException("Tiêu đề web không hợp lệ.");
                da.Add(hv.Key + ": " + v);
                if (string.Equals(hv.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) _cookies.SetCookies(u, v);
            }
        }
        // The original length and encoding headers were skipped above, so the length is restated
        // from the bytes actually buffered.
        da.Add("Content-Length: " + body.Length);
        da.Add("Cache-Control: no-store"); // dữ liệu phiên không bao giờ được cache
        return new TraLoi { Ma = (int)res.StatusCode, LyDo = res.ReasonPhrase ?? "Response", TieuDe = string.Join("\r\n", da), Than = body };
    }
    public void Dispose() => _http.Dispose();
    public sealed class TraLoi { public int Ma; public string LyDo; public string TieuDe; public byte[] Than; }
}
