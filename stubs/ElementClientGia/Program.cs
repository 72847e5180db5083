// CLIENT GAME GIẢ (stand-in) thay cho element\elementclient.exe: không chạy game, chỉ ghi một dòng
// "thư mục làm việc | tham số" vào elementclient-chay.txt cạnh chính nó rồi thoát.
using System;
using System.IO;

static class ElementClientGia
{
    static int Main(string[] args)
    {
        var tep = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elementclient-chay.txt");
        File.AppendAllText(tep, Environment.CurrentDirectory + " | " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
