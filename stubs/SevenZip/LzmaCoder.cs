// Замена LZMA SDK (SevenZip.Compression.LZMA): пакет SDK не раздаётся, поэтому здесь только те члены
// Decoder и Encoder, которые вызывает LangModel. Сжатие и распаковку выполняет SharpCompress (LzmaStream).
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA;

/// <summary>
/// Распаковщик LZMA: свойства (5 байт) задаются заранее, затем поток распаковывается целиком
/// </summary>
public class Decoder
{
    private byte[] _properties = [];

    public void SetDecoderProperties(byte[] properties) => _properties = properties;

    public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object? progress)
    {
        using var lzma = new LzmaStream(_properties, inStream, inSize, outSize);
        lzma.CopyTo(outStream);
    }
}

/// <summary>
/// Упаковщик LZMA: свойства (5 байт) записываются до сжатых данных
/// </summary>
public class Encoder
{
    private readonly MemoryStream _packed = new();
    private readonly LzmaStream _lzma;

    public Encoder() => _lzma = new LzmaStream(LzmaEncoderProperties.Default, false, _packed);

    public void WriteCoderProperties(Stream outStream) => outStream.Write(_lzma.Properties);

    public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object? progress)
    {
        inStream.CopyTo(_lzma);
        _lzma.Dispose();
        outStream.Write(_packed.ToArray());
    }
}
