/*
 * Builds TrueMap (.tmd), binary and ASCII SDF, Digital Surf (.sur, .pro) and point-list files in
 * memory. Each file goes through Thumbnail, which makes Explorer's two calls, and the bitmap is
 * checked as a height map, a profile line or a point cloud. Malformed files are expected to give
 * null. The byte offsets in the builders are the layouts the handler is tested against.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SharpShell.Helpers;
using Xunit;

/// <summary>
/// Each test writes a small file, hands it to TM6ThumbnailHandler as Explorer does and reads the
/// bitmap. A 3 x 3 grid drawn 64 px wide shows samples 0, 1 and 3 at the pixels checked below.
/// </summary>
public class ThumbnailTests
{
    /// <summary>
    /// The marker is stored exactly in TMD files and as text in ASCII SDF, far outside the 0 to 9
    /// range of the real samples.
    /// </summary>
    private const float BAD_SAMPLE = -1e10f;
    /// <summary>
    /// Sample 0 is the lowest and sample 1 the highest, so the height-map check expects black at
    /// the first and (255, 240, 240) at the second.
    /// </summary>
    private static readonly double[] Grid = { 0, 9, 5, 5, 5, 5, 5, 5, 5 };
    private static readonly double[] GridWithBadSample = { 0, 9, 5, BAD_SAMPLE, 5, 5, 5, 5, 5 };
    private static readonly double[] Row = { 0, 1, 3, 2, 4 };

    private static Bitmap Thumbnail(string name, byte[] data)
    {
        // The GUID prefix keeps test files apart and the suffix keeps the extension, which the
        // tests show decides the parser. The file is deleted before drawing, so the handler has
        // only the in-memory bytes and the name.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
        File.WriteAllBytes(path, data);
        var handler = new TM6ThumbnailHandler();
        handler.Initialize(new ComStream(File.ReadAllBytes(path), Path.GetFileName(path)));
        File.Delete(path);
        return handler.GetThumbnail(64);
    }

    private static Bitmap Thumbnail(string name, string text)
    {
        return Thumbnail(name, Encoding.ASCII.GetBytes(text));
    }

    private static void AssertHeightMap(Bitmap bmp, bool badSample)
    {
        Assert.Equal(64, bmp.Width);
        // 64 px over 3 columns is about 21 px per cell, so x = 1 and x = 33 fall in columns 0 and
        // 1 of row 0, and y = 33 falls in row 1.
        Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1, 1).ToArgb());
        Assert.Equal(Color.FromArgb(255, 240, 240).ToArgb(), bmp.GetPixel(33, 1).ToArgb());
        if (badSample)
            Assert.Equal(Color.Yellow.ToArgb(), bmp.GetPixel(1, 33).ToArgb());
    }

    private static void AssertProfile(Bitmap bmp)
    {
        // A transparent corner shows that a profile leaves the background unpainted.
        Assert.Equal(0, bmp.GetPixel(0, 0).A);
        var line = (from x in Enumerable.Range(0, 64) from y in Enumerable.Range(0, 64)
                   let c = bmp.GetPixel(x, y) where c.A > 0 select c).ToList();
        // More than 64 lit pixels over 64 columns means the line has vertical runs or thickness,
        // not one dot per column.
        Assert.True(line.Count() > 64);
        Assert.All(line, c => Assert.True(c.R == 0 && c.G == 0 && c.B > 200));
    }

    private static void AssertPointCloud(Bitmap bmp)
    {
        // With x and y spanning 0 to 4 over 64 px, point (2, 1, 4) lands at (32, 16) with the
        // highest z, and (0, 0, 0) at the corner with the lowest.
        Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
        Assert.Equal(Color.FromArgb(255, 240, 240).ToArgb(), bmp.GetPixel(32, 16).ToArgb());
        Assert.Equal(0, bmp.GetPixel(10, 50).A);
    }

    private static byte[] Write(Action<BinaryWriter> write)
    {
        var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory))
            write(writer);
        return memory.ToArray();
    }

    private static byte[] Tmd(string header, bool v2, int columns, int rows, double[] values)
    {
        return Write(w =>
        {
            // The header text ends with CR LF, a NUL, a comment and another NUL before the binary
            // fields.
            w.Write(Encoding.ASCII.GetBytes(header + "\r\n\0comment\0"));
            w.Write(columns);
            w.Write(rows);
            w.Write(1f);
            w.Write(1f);
            // Only the v2 layout carries these two extra floats; the other headers go straight to
            // the samples.
            if (v2)
            {
                w.Write(0f);
                w.Write(0f);
            }
            foreach (var v in values)
                w.Write(v == BAD_SAMPLE ? BAD_SAMPLE : (float)v / 1000);
        });
    }

    private static byte[] SdfBinary(byte format, int columns, int rows, double[] values)
    {
        return Write(w =>
        {
            // Eight signature bytes padded with 34 spaces make a 42-byte text block ahead of the
            // ushort sizes.
            w.Write(Encoding.ASCII.GetBytes("bISO-1.0" + new string(' ', 34)));
            w.Write((ushort)columns);
            w.Write((ushort)rows);
            foreach (var d in new[] { 1e-6, 1e-6, 1, 1 })
                w.Write(d);
            // The format code sits in the middle of three bytes, and the switch below writes each
            // sample in the width that code names; Grid's 0 to 9 fits every type.
            w.Write(new byte[] { 0, format, 0 });
            foreach (var v in values)
            {
                switch (format)
                {
                    case 0: w.Write((byte)v); break;
                    case 1: w.Write((ushort)v); break;
                    case 3: w.Write((float)v); break;
                    case 4: w.Write((sbyte)v); break;
                    case 5: w.Write((short)v); break;
                    case 6: w.Write((int)v); break;
                    case 7: w.Write(v); break;
                }
            }
        });
    }

    private static string SdfAscii(int columns, int rows, double[] values)
    {
        // The 4.5 in the culture test is spliced in as text later, so it is never formatted by the
        // culture.
        return "aISO-1.0\nManufacID = test\nNumPoints = " + columns + "\nNumProfiles = " + rows +
            "\nXscale = 1e-6\nYscale = 1e-6\nZscale = 1e-6\nZresolution = -1\nCompression = 0\n" +
            "DataType = 7\nCheckType = 0\n*\n" + string.Join("\n", values) + "\n*\n";
    }

    private static byte[] Sur(string signature, short bits, int columns, int rows, double[] values,
        short format = 0, short objectType = 2)
    {
        // Samples are encoded first because the compressed variant must record their uncompressed
        // length.
        byte[] data = Write(w =>
        {
            foreach (var v in values)
            {
                if (bits == 16)
                    w.Write((short)v);
                else
                    w.Write((int)v);
            }
        });
        return Write(w =>
        {
            // Fields go at fixed offsets in a 512-byte header and unset bytes stay zero; only
            // signature, format, object type, bits and sizes vary between tests.
            var header = new byte[512];
            Encoding.ASCII.GetBytes(signature).CopyTo(header, 0);
            BitConverter.GetBytes(format).CopyTo(header, 12);
            BitConverter.GetBytes((short)1).CopyTo(header, 14);
            BitConverter.GetBytes(objectType).CopyTo(header, 18);
            BitConverter.GetBytes(bits).CopyTo(header, 98);
            BitConverter.GetBytes(-1000).CopyTo(header, 100);
            BitConverter.GetBytes(columns).CopyTo(header, 108);
            BitConverter.GetBytes(rows).CopyTo(header, 112);
            BitConverter.GetBytes(values.Length).CopyTo(header, 116);
            foreach (int offset in new[] { 120, 124, 128, 276, 280, 284 })
                BitConverter.GetBytes(1f).CopyTo(header, offset);
            w.Write(header);
            if (signature == "DSCOMPRESSED")
            {
                var zipped = new MemoryStream();
                // Disposing the deflater finishes the compressed stream before ToArray reads it.
                using (var deflater = new DeflaterOutputStream(zipped))
                    deflater.Write(data, 0, data.Length);
                byte[] zippedData = zipped.ToArray();
                // Three ints (1, raw length, compressed length) sit between the header and the
                // deflated samples.
                w.Write(1);
                w.Write(data.Length);
                w.Write(zippedData.Length);
                data = zippedData;
            }
            w.Write(data);
        });
    }

    [Theory]
    [InlineData("Binary TrueMap Data File", false)]
    [InlineData("Binary TrueMap Data File v2.0", true)]
    public void TmdIsDrawnAsHeightMapWithBadSamplesYellow(string header, bool v2)
    {
        AssertHeightMap(Thumbnail("surface.tmd", Tmd(header, v2, 3, 3, GridWithBadSample)), true);
    }

    [Fact]
    public void TmdWithOtherHeaderOrTooFewSamplesIsRefused()
    {
        Assert.Null(Thumbnail("other.tmd", Tmd("Binary TrueMop Data File v2.0", true, 3, 3, Grid)));
        // 3 x 4 announces 12 samples, but Grid has only 9.
        Assert.Null(Thumbnail("short.tmd", Tmd("Binary TrueMap Data File v2.0", true, 3, 4, Grid)));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    [InlineData(6)]
    [InlineData(7)]
    public void BinarySdfIsDrawnAsHeightMapForEachZDataFormat(byte format)
    {
        AssertHeightMap(Thumbnail("surface.sdf", SdfBinary(format, 3, 3, Grid)), false);
    }

    [Fact]
    public void AsciiSdfIsDrawnAsHeightMapWithBadSamplesYellow()
    {
        AssertHeightMap(Thumbnail("surface.sdf", SdfAscii(3, 3, GridWithBadSample)), true);
    }

    [Fact]
    public void SdfWithOneRowIsDrawnAsProfile()
    {
        AssertProfile(Thumbnail("row.sdf", SdfBinary(7, 5, 1, Row)));
        AssertProfile(Thumbnail("row.sdf", SdfAscii(5, 1, Row)));
    }

    [Theory]
    [InlineData("aISO-1.0", "cISO-1.0")]
    [InlineData("Yscale = 1e-6\n", "")]
    [InlineData("\n5\n*", "\n*")]
    public void SdfWithOtherFirstByteMissingKeyOrTooFewValuesIsRefused(string from, string to)
    {
        Assert.Null(Thumbnail("bad.sdf", SdfAscii(3, 3, Grid).Replace(from, to)));
    }

    [Theory]
    [InlineData("DIGITAL SURF", 16)]
    [InlineData("DIGITAL SURF", 32)]
    [InlineData("DSCOMPRESSED", 16)]
    [InlineData("DSCOMPRESSED", 32)]
    public void SurIsDrawnAsHeightMap(string signature, short bits)
    {
        AssertHeightMap(Thumbnail("surface.sur", Sur(signature, bits, 3, 3, Grid)), false);
    }

    [Fact]
    public void SurWithOtherSignatureFormatOrObjectTypeIsRefused()
    {
        Assert.Null(Thumbnail("bad.sur", Sur("DIGITAL SURX", 32, 3, 3, Grid)));
        // Format 1 and object type 3 are refused, while the defaults 0 and 2 are drawn.
        Assert.Null(Thumbnail("bad.sur", Sur("DIGITAL SURF", 32, 3, 3, Grid, format: 1)));
        Assert.Null(Thumbnail("bad.sur", Sur("DIGITAL SURF", 32, 3, 3, Grid, objectType: 3)));
    }

    [Fact]
    public void ProIsDrawnAsProfile()
    {
        AssertProfile(Thumbnail("profile.pro", Sur("DIGITAL SURF", 32, 5, 1, Row, objectType: 1)));
        AssertProfile(Thumbnail("gap.pro", Sur("DIGITAL SURF", 32, 5, 1, new double[] { 0, 1, -1002, 2, 4 }, objectType: 1)));
        Bitmap flat = Thumbnail("flat.pro", Sur("DIGITAL SURF", 32, 5, 1, new double[] { 3, 3, 3, 3, 3 }, objectType: 1));
        // All samples equal 3, so the range is zero, and the test expects the flat line along the
        // middle row at y = 32.
        Assert.All(Enumerable.Range(0, 64), x => Assert.Equal(Color.Blue.ToArgb(), flat.GetPixel(x, 32).ToArgb()));
    }

    [Theory]
    [InlineData("cloud.xyz", "0 0 0\n4  4 1\n2 1 4\n")]
    [InlineData("cloud.dat", "0\t0\t0\n4\t4\t1\n2\t1\t4\n")]
    [InlineData("cloud.dat", "0;0;0\n4;4;1\n2;1;4\n")]
    [InlineData("cloud.xyz", "0,0,0\n4,4,1\n2,1,4\n")]
    [InlineData("cloud.csv", "CaptureUI CSV\nx,y,z\n0,0,0\n4,4,1\n2,1,4\n")]
    public void PointListIsDrawnAsPointCloudColouredByZ(string name, string text)
    {
        AssertPointCloud(Thumbnail(name, text));
    }

    [Fact]
    public void DotDecimalsAreReadAlikeOnACommaDecimalMachine()
    {
        byte[] tmd = Tmd("Binary TrueMap Data File v1.0", false, 3, 3, GridWithBadSample);
        // 4.5 stays the lowest sample only if it is read as 4.5. Under the German rule the dot is
        // a group separator, so it would read as 45, above 9, and pixel (1, 1) would no longer be
        // black.
        string sdf = SdfAscii(3, 3, GridWithBadSample).Replace("*\n0\n", "*\n4.5\n");
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // In de-DE the comma is the decimal separator.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            AssertHeightMap(Thumbnail("surface.tmd", tmd), true);
            AssertHeightMap(Thumbnail("surface.sdf", sdf), true);
            AssertPointCloud(Thumbnail("cloud.xyz", "0 0 0\n4 4 1\n2.0 1.0 4\n"));
            AssertPointCloud(Thumbnail("cloud.csv", "CaptureUI CSV\nx,y,z\n0,0,0\n4,4,1\n2.0,1.0,4\n"));
        }
        finally
        {
            // Restoring the culture in finally keeps it from leaking into later tests on this
            // thread.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData("cloud.xyz", "x y z\n1 2\n")]
    [InlineData("cloud.csv", "x,y,z\n0,0,0\n4,4,1\n2,1,4\n")]
    [InlineData("cloud.txt", "0 0 0\n4 4 1\n2 1 4\n")]
    public void PointListWithoutPointsOrCaptureUILineOrWithOtherExtensionIsRefused(string name, string text)
    {
        // Cases in order: no line holds three values; a .csv without the CaptureUI CSV first line;
        // and a .txt extension.
        Assert.Null(Thumbnail(name, text));
    }

    [Fact]
    public void UpperCaseExtensionTakesTheSameParser()
    {
        // An upper-case extension must reach the same TMD parser as lower case.
        AssertHeightMap(Thumbnail("SURFACE.TMD", Tmd("Binary TrueMap Data File v2.0", true, 3, 3, Grid)), false);
    }
}
