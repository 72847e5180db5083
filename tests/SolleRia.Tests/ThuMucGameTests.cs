/*
 * Covers ThuMucGame's static helpers. DuongAnToan joins a relative path to a root and returns null
 * when the result would leave that root. TaiVaoDuoc, LaGoc and Tim decide whether a folder can
 * take a download, is a game root, or can be found from an argument or the exe folder.
 */
namespace SolleRia.Tests;

public class ThuMucGameTests
{
    [Fact]
    public void DuongAnToan_ChanDuongRaNgoai()
    {
        var goc = TroGiup.ThuMucTam();
        Assert.Equal(Path.Combine(goc, "element", "a.pck"), ThuMucGame.DuongAnToan(goc, "element\\a.pck"));
        // Mixed separators and .. inside the root are resolved, so x/../b becomes b, and a
        // trailing slash on the root is accepted.
        Assert.Equal(Path.Combine(goc, "b"), ThuMucGame.DuongAnToan(goc + "/", "x/../b"));
        Assert.Null(ThuMucGame.DuongAnToan(goc, "../ngoai"));
        Assert.Null(ThuMucGame.DuongAnToan(goc, "element\\..\\..\\ngoai"));
        // Rooted paths, empty paths and . all give null; . would name the root itself.
        Assert.Null(ThuMucGame.DuongAnToan(goc, "/etc/passwd"));
        Assert.Null(ThuMucGame.DuongAnToan(goc, ""));
        Assert.Null(ThuMucGame.DuongAnToan(goc, "."));
        // Climbing from goc2 into its sibling goc leaves goc2, so the result is null.
        Assert.Null(ThuMucGame.DuongAnToan(goc + "2", "../" + Path.GetFileName(goc) + "/x"));
    }

    /// <summary>Gốc game, thư mục tải vào được, và tìm gốc theo tham số / thư mục exe / thư mục cha.</summary>
    [Fact]
    public void LaGoc_TaiVaoDuoc_Tim()
    {
        var goc = TroGiup.ThuMucTam();
        // An empty folder can be downloaded into.
        Assert.True(ThuMucGame.TaiVaoDuoc(goc));                    // trống
        var exe = Path.Combine(goc, "Launcher.exe");
        File.WriteAllText(exe, "");
        Directory.CreateDirectory(Path.Combine(goc, "launcher"));
        // The exe and the launcher folder are allowed only when that exe path is passed.
        Assert.True(ThuMucGame.TaiVaoDuoc(goc, exe));
        Assert.False(ThuMucGame.TaiVaoDuoc(goc));                   // exe khác tên thì là tệp lạ
        Directory.CreateDirectory(Path.Combine(goc, "element"));
        // An element folder without the client exe blocks the download and is not yet a root.
        Assert.False(ThuMucGame.TaiVaoDuoc(goc, exe));
        Assert.False(ThuMucGame.LaGoc(goc));
        var g = new ThuMucGame(goc);
        Directory.CreateDirectory(g.DuLieu);
        // An empty TepCaiDo under DuLieu marks an unfinished download, which allows the folder
        // again.
        File.WriteAllText(g.TepCaiDo, "");
        Assert.True(ThuMucGame.TaiVaoDuoc(goc, exe));               // đang tải dở
        // A folder that doesn't exist can't be downloaded into.
        Assert.False(ThuMucGame.TaiVaoDuoc(Path.Combine(goc, "khong-co")));

        File.WriteAllText(Path.Combine(goc, "element", "elementclient.exe"), "");
        // element/elementclient.exe is what makes goc a root.
        Assert.True(ThuMucGame.LaGoc(goc));
        var con = Path.Combine(goc, "launcher");
        Assert.Equal(goc, ThuMucGame.Tim(null, con + "/"));          // thư mục cha của exe
        // A root passed as the argument is used before the exe folder is looked at.
        Assert.Equal(goc, ThuMucGame.Tim(goc, TroGiup.ThuMucTam()));
        // Neither a non-root argument nor an exe folder without a root parent gives a result.
        Assert.Null(ThuMucGame.Tim(TroGiup.ThuMucTam(), TroGiup.ThuMucTam()));
    }
}
