// Stand-in for the maker's Dravario.Tiff TiffWriter: one multi-page TIFF written through BitMiracle.LibTiff.NET.
using BitMiracle.LibTiff.Classic;

namespace Dravario.Tiff;

/// <summary>Appends pages (uint32 grey, float32 grey, RGBA8) to one TIFF, rows top to bottom.</summary>
public sealed class TiffWriter : IDisposable
{
    private readonly BitMiracle.LibTiff.Classic.Tiff _tiff;
    private readonly string _software;
    private int _page;

    public TiffWriter(string path, string software)
    {
        _tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w") ?? throw new IOException("Cannot create TIFF: " + path);
        _software = software;
    }

    public void AddPageUInt32(int width, int height, uint[] data, string description)
        => AddPage(width, height, data, 1, 32, SampleFormat.UINT, description);

    public void AddPageFloat32(int width, int height, float[] data, string description)
        => AddPage(width, height, data, 1, 32, SampleFormat.IEEEFP, description);

    public void AddPageRgba8(int width, int height, byte[] rgba, string description)
        => AddPage(width, height, rgba, 4, 8, SampleFormat.UINT, description);

    private void AddPage(int width, int height, Array data, int samples, int bits, SampleFormat format, string description)
    {
        var t = _tiff;
        t.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
        t.SetField(TiffTag.IMAGEWIDTH, width);
        t.SetField(TiffTag.IMAGELENGTH, height);
        t.SetField(TiffTag.SAMPLESPERPIXEL, samples);
        t.SetField(TiffTag.BITSPERSAMPLE, bits);
        t.SetField(TiffTag.SAMPLEFORMAT, format);
        t.SetField(TiffTag.PHOTOMETRIC, samples == 4 ? Photometric.RGB : Photometric.MINISBLACK);
        if (samples == 4) t.SetField(TiffTag.EXTRASAMPLES, 1, new[] { (short)ExtraSample.UNASSALPHA });
        t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        t.SetField(TiffTag.COMPRESSION, Compression.NONE);
        t.SetField(TiffTag.ROWSPERSTRIP, height);
        t.SetField(TiffTag.PAGENUMBER, _page++, 0);   // total unknown while streaming: 0
        t.SetField(TiffTag.SOFTWARE, _software);
        t.SetField(TiffTag.IMAGEDESCRIPTION, description);
        int rowBytes = width * samples * bits / 8;
        var row = new byte[rowBytes];
        for (int y = 0; y < height; y++)
        {
            Buffer.BlockCopy(data, y * rowBytes, row, 0, rowBytes);
            t.WriteScanline(row, y);
        }
        t.WriteDirectory();
    }

    public void Dispose() => _tiff.Dispose();
}
