// Tương thích net48/Mono: BrotliEncoder và BrotliStream của .NET 5+, dựng trên BrotliSharpLib.
using System.Buffers;
using System.IO.Compression;

namespace SolleRia.TuongThich;

/// <summary>Nén cả khối một lần ở lần gọi cuối, rồi trả dần ra theo chỗ của đích.</summary>
public struct BrotliEncoder : IDisposable
{
    readonly int _chatLuong, _cuaSo;
    byte[] _ra; int _daTra;

    public BrotliEncoder(int quality, int window) { _chatLuong = quality; _cuaSo = window; _ra = null; _daTra = 0; }

    public OperationStatus Compress(ReadOnlySpan<byte> source, Span<byte> destination, out int bytesConsumed, out int bytesWritten, bool isFinalBlock)
    {
        if (!isFinalBlock) throw new NotSupportedException("Chỉ nén cả khối (isFinalBlock).");
        bytesConsumed = 0;
        if (_ra == null)
        {
            var vao = source.ToArray();
            _ra = BrotliSharpLib.Brotli.CompressBuffer(vao, 0, vao.Length, _chatLuong, _cuaSo);
            bytesConsumed = vao.Length;
        }
        bytesWritten = Math.Min(destination.Length, _ra.Length - _daTra);
        _ra.AsSpan(_daTra, bytesWritten).CopyTo(destination);
        _daTra += bytesWritten;
        return _daTra < _ra.Length ? OperationStatus.DestinationTooSmall : OperationStatus.Done;
    }

    public void Dispose() { _ra = null; }
}

public sealed class BrotliStream(Stream s, CompressionMode cach) : BrotliSharpLib.BrotliStream(s, cach);
