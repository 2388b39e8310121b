/*
 * Reads a height map stored as a 512-byte binary header, then an optional comment and private
 * zone, then the samples, which are either raw or split into compressed blocks. ParseFile checks
 * the header's keyword, format, object count and subtype. It derives a micrometre scale for each
 * axis from the stored length unit, spacing and unit ratio, and reports grid size and extents.
 * Samples are 16-bit when the data type field is 16 and 32-bit otherwise; each is scaled into
 * zValues unless it equals zMin - 2, which becomes BAD_SAMPLE. Any exception, including running
 * out of data, yields false with its message in previewLines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using ICSharpCode.SharpZipLib; 
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using SharpShell.Helpers;

namespace SUR
{
  class SURFileHandler
  {
    const float BAD_SAMPLE = (float)-1e10;

    /// <summary>
    /// One table entry per compressed block, read as two consecutive 32-bit values; only the zipped
    /// length is used, to size each block's read.
    /// </summary>
    private struct surf_compressed_data_toc
    {
      public UInt32 raw_data_length;
      public UInt32 zipped_data_length;
    }

    private static byte[] Decompress(byte[] data)
    {
      return Decompress(data, long.MaxValue);
    }

    /// <summary>
    /// Inflates data in 80 KB chunks, never producing more than maxLength bytes. With maxLength
    /// 100000 it reads 81920 and then at most 18080; with maxLength 0 or less it returns an empty
    /// array without reading.
    /// </summary>
    private static byte[] Decompress(byte[] data, long maxLength)
    {
      MemoryStream output = new MemoryStream();
      using (MemoryStream stream = new MemoryStream(data))
      {
        using (InflaterInputStream dstream = new InflaterInputStream(stream))
        {
          byte[] buffer = new byte[81920];
          long remaining = maxLength;
          int read;
          while (remaining > 0 && (read = dstream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) > 0)
          {
            output.Write(buffer, 0, read);
            remaining -= read;
          }
          output.Position = 0;
          return output.ToArray();
        }
      }
    }

    public static bool ParseFile(ComStream stream, ref List<string> previewLines, ref List<float> zValues, ref float lengthX, ref float lengthY, ref int columns, ref int rows)
    {
      try
      {
        bool compressed = false;
        using (var reader = new BinaryReader(stream))
        {
          byte[] header = reader.ReadBytes(512);

          string keyword = Encoding.Default.GetString(header, 0, 12);
          // The first 12 bytes pick the layout: one keyword means compressed samples, the other
          // plain samples, and anything else rejects the stream.
          if (keyword == "DSCOMPRESSED")
            compressed = true;
          else if (keyword != "DIGITAL SURF")
            return false;

          Int16 format = BitConverter.ToInt16(header, 12);
          if (format != 0)
            return false;

          UInt16 numObjects = BitConverter.ToUInt16(header, 14);
          if (numObjects < 1)
            return false;

          Int16 objType = BitConverter.ToInt16(header, 16);
          Int16 objSubType = BitConverter.ToInt16(header, 18);
          if (!(objSubType == 1 || objSubType == 2 || objSubType == 4 || objSubType == 5 || objSubType == 13 || objSubType == 16))
            return false;

          // All header fields come from fixed byte offsets within the 512 bytes read above.
          Int16 privateLength = BitConverter.ToInt16(header, 86);
          Int16 dataType = BitConverter.ToInt16(header, 98);
          Int32 zMin = BitConverter.ToInt32(header, 100);
          Int32 zMax = BitConverter.ToInt32(header, 104);
          Int32 numCols = BitConverter.ToInt32(header, 108);
          Int32 numRows = BitConverter.ToInt32(header, 112);
          Int32 numPoints = BitConverter.ToInt32(header, 116);
          float xSpacing = BitConverter.ToSingle(header, 120);
          float ySpacing = BitConverter.ToSingle(header, 124);
          float zSpacing = BitConverter.ToSingle(header, 128);
          string xAxisName = Encoding.Default.GetString(header, 132, 16);
          string yAxisName = Encoding.Default.GetString(header, 148, 16);
          string zAxisName = Encoding.Default.GetString(header, 164, 16);
          string xStepUnit = Encoding.Default.GetString(header, 180, 16);
          string yStepUnit = Encoding.Default.GetString(header, 196, 16);
          string zStepUnit = Encoding.Default.GetString(header, 212, 16);
          string xLengthUnit = Encoding.Default.GetString(header, 228, 16);
          string yLengthUnit = Encoding.Default.GetString(header, 244, 16);
          string zLengthUnit = Encoding.Default.GetString(header, 260, 16);
          float xUnitRatio = BitConverter.ToSingle(header, 276);
          float yUnitRatio = BitConverter.ToSingle(header, 280);
          float zUnitRatio = BitConverter.ToSingle(header, 284);
          UInt32 compressedDataSize = BitConverter.ToUInt32(header, 324);
          Int16 commentSize = BitConverter.ToInt16(header, 334);
          Int16 privateSize = BitConverter.ToInt16(header, 336);

          // Unit names sit in 16-byte fields, so surrounding whitespace is trimmed before they are
          // compared.
          xLengthUnit = xLengthUnit.Trim();
          yLengthUnit = yLengthUnit.Trim();
          zLengthUnit = zLengthUnit.Trim();

          // Each axis scale turns one stored step into micrometres: the unit factor times spacing
          // over unit ratio, where an unrecognised unit keeps factor 1. For example, unit mm with
          // spacing 0.002 and ratio 1 gives 2 per step, so 501 columns give lengthX = 500 * 2 =
          // 1000.
          float xScale = 1;
          if (xLengthUnit == "mm")
            xScale = 1000;
          else if (xLengthUnit == "um" || xLengthUnit == "µm" || xLengthUnit == "æm")
            xScale = 1;
          else if (xLengthUnit == "nm")
            xScale = 1e-3f;
          else if (xLengthUnit == "pm")
            xScale = 1e-6f;

          xScale *= (xSpacing / xUnitRatio);

          float yScale = 1;
          if (yLengthUnit == "mm")
            yScale = 1000;
          else if (yLengthUnit == "um" || yLengthUnit == "µm" || yLengthUnit == "æm")
            yScale = 1;
          else if (yLengthUnit == "nm")
            yScale = 1e-3f;
          else if (yLengthUnit == "pm")
            yScale = 1e-6f;

          yScale *= (ySpacing / yUnitRatio);


          float zScale = 1;
          if (zLengthUnit == "mm")
            zScale = 1000;
          else if (zLengthUnit == "um" || zLengthUnit == "µm" || zLengthUnit == "æm")
            zScale = 1;
          else if (zLengthUnit == "nm")
            zScale = 1e-3f;
          else if (zLengthUnit == "pm")
            zScale = 1e-6f;

          zScale *= (zSpacing / zUnitRatio);

          lengthX = (numCols - 1) * xScale;
          lengthY = (numRows - 1) * yScale;
          columns = numCols;
          rows = numRows;

          // Samples begin after the header and after the comment and private zones whose sizes the
          // header gives.
          reader.BaseStream.Position = (512 + commentSize + privateSize);

          if (compressed)
          {
            UInt32 numSubfiles = reader.ReadUInt32();

            List<surf_compressed_data_toc> tocDatas = new List<surf_compressed_data_toc>();

            for (int i = 0; i < numSubfiles; i++)
            {
              surf_compressed_data_toc tocData;
              tocData.raw_data_length = reader.ReadUInt32();
              tocData.zipped_data_length = reader.ReadUInt32();
              tocDatas.Add(tocData);
            }

            // Total sample bytes wanted, with a negative count treated as 0. For example, 1000
            // 16-bit points need 2000 bytes; if the first block inflates to 1500, the next is
            // capped at 500, and any later block is still read but adds nothing.
            long neededBytes = Math.Max(0L, numPoints) * (dataType == 16 ? 2L : 4L);
            MemoryStream deflatedStream = new MemoryStream();
            foreach (var tocData in tocDatas)
            {
              byte[] zippedData = reader.ReadBytes((int)tocData.zipped_data_length);
              byte[] block = Decompress(zippedData, neededBytes - deflatedStream.Length);
              deflatedStream.Write(block, 0, block.Length);
            }
            // If the blocks inflate to fewer bytes than the points need, BitConverter throws and
            // the catch returns false.
            byte[] deflated = deflatedStream.ToArray();

            if (dataType == 16)
            {
              for (int i = 0; i < numPoints; i++)
              {
                Int16 val = BitConverter.ToInt16(deflated, i * 2);
                // The comparison promotes the sample to int, so zMin - 2 is matched exactly for
                // both sample widths.
                zValues.Add(val == (zMin - 2) ? BAD_SAMPLE : val * zScale);
              }
            }
            else
            {
              for (int i = 0; i < numPoints; i++)
              {
                Int32 val = BitConverter.ToInt32(deflated, i * 4);
                zValues.Add(val == (zMin - 2) ? BAD_SAMPLE : val * zScale);
              }
            }
          }
          else
          {
            // Uncompressed samples are read straight from the stream; a short stream throws
            // EndOfStreamException.
            if (dataType == 16)
            {
              for (int i = 0; i < numPoints; i++)
              {
                Int16 val = reader.ReadInt16();
                zValues.Add(val == (zMin - 2) ? BAD_SAMPLE : val * zScale);
              }
            }
            else
            {
              for (int i = 0; i < numPoints; i++)
              {
                Int32 val = reader.ReadInt32();
                zValues.Add(val == (zMin - 2) ? BAD_SAMPLE : val * zScale);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        previewLines.Add("Error: " + e.Message);
        return false;
      }

      return true;
    }
  }
}
