/*
 * Reads a surface height map in one of two layouts chosen by the first byte: 'b' for a binary
 * header followed by raw samples, otherwise ('a') a keyword header followed by text samples.
 * ParseSDFFile sets the grid size and the X and Y extents in micrometres, and appends one height
 * per sample to zValues. It returns false on an unrecognised first byte, an unsupported data
 * format, a missing header key, short data or any exception; an exception's message also goes to
 * previewLines. Both readers wrap the same stream and are closed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;

using SharpShell.Helpers;

namespace SDF
{
  class SDFFileHandler
  {
    /// <summary>
    /// Marker for an invalid sample; text samples equal to it are passed on unscaled so callers can
    /// still recognise them.
    /// </summary>
    const float BAD_SAMPLE = (float)-1e10;
    const float METER_TO_MICRON = 1e6f;

    public static bool ParseSDFFile(ComStream stream, ref List<string> previewLines, ref List<float> zValues, ref float lengthX, ref float lengthY, ref int columns, ref int rows)
    {
      StreamReader reader = null;
      BinaryReader br = null;
      try
      {
        br = new BinaryReader(stream);
        previewLines.Add("Binary");

        var firstByte = br.ReadByte();
        previewLines.Add("firstByte = " + firstByte.ToString());

        if ( (firstByte != 97) && (firstByte != 98) ) // 'a' or 'b' respectively
        {
          return false; // Not an SDF file
        }

        if (firstByte == 98) // 'b' --> Binary delivery format
        {
          // The binary header is read as a fixed 81-byte record: an 8-byte identifier, 34 skipped
          // bytes, two 16-bit counts, four doubles and three single bytes.
          br.BaseStream.Position = 0;
          var headerData = br.ReadBytes(8);
          var header = System.Text.Encoding.Default.GetString(headerData, 0, 8);
          previewLines.Add(header);

          if (header[0] != 'b') // Not an SDF file
            return false;

          br.ReadBytes(10); // ManufacID
          br.ReadBytes(12); // CreateDate
          br.ReadBytes(12); // ModDate
          ushort numPoints = br.ReadUInt16();
          previewLines.Add("numPoints = " + numPoints.ToString());
          ushort numProfiles = br.ReadUInt16();
          previewLines.Add("numProfiles = " + numProfiles.ToString());
          double XResolutionmeters = br.ReadDouble();
          double YResolutionmeters = br.ReadDouble();
          br.ReadDouble(); // Zscale
          br.ReadDouble(); // Zresolution
          br.ReadByte(); // Compression
          byte ZDataFormat = br.ReadByte();
          br.ReadByte(); // CheckType

          columns = numPoints;
          rows = numProfiles;
          long numPts = (long)rows * columns;
          // The extent spans the gaps between samples, in micrometres: 1001 points at 1e-6 m
          // spacing give 1000 * 1e-6 * 1e6 = 1000.
          lengthX = (columns - 1) * (float)XResolutionmeters * METER_TO_MICRON;
          lengthY = (rows - 1) * (float)YResolutionmeters * METER_TO_MICRON;

          // Exactly rows * columns samples follow, all in the one format named by ZDataFormat, and
          // each is stored as a float as read, with no Z scaling. A stream that ends early makes a
          // read throw, which the catch turns into false.
          if (ZDataFormat == 0) //  unsigned char  8 bits unsigned integer (byte)
          {
            for (int i = 0; i < numPts; i++)
            {
              byte val = br.ReadByte();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 1) //  unsigned short 16 bits unsigned integer
          {
            for (int i = 0; i < numPts; i++)
            {
              UInt16 val = br.ReadUInt16();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 3) //  float 32 bits single-precision float
          {
            for (int i = 0; i < numPts; i++)
            {
              float val = br.ReadSingle();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 4) //  char 8 bits signed integer (byte)
          {
            for (int i = 0; i < numPts; i++)
            {
              SByte val = (SByte)br.ReadByte();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 5) //  short 16 bits signed integer
          {
            for (int i = 0; i < numPts; i++)
            {
              Int16 val = br.ReadInt16();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 6) //  long 32 bits signed integer
          {
            for (int i = 0; i < numPts; i++)
            {
              Int32 val = br.ReadInt32();
              zValues.Add(val);
            }
          }
          else if (ZDataFormat == 7) //  double 64 bits double-precision float
          {
            for (int i = 0; i < numPts; i++)
            {
              double val = br.ReadDouble();
              zValues.Add((float)val);
            }
          }
          else // Not supported
          {
            // Bit
            // Simple Z Data Format (CheckType = SDF_BIT_BINARY = 102)
            // 1 bit per pixel “1” : material “0” : void
            return false;
          }

          return true;
        }

        // ASCII file format

        previewLines.Add("ASCII");

        reader = new StreamReader(stream);

        // The first line read here is taken but not checked for any key.
        var headerStr = reader.ReadLine();

        // The -999 values mark keys not yet seen; the check after the loop rejects the file unless
        // numpoints, numprofiles and the three scales were all found.
        float xResolutionmeters = -999.999f;
        float yResolutionmeters = -999.999f;
        float zResolutionmeters = -999.999f;

        columns = -999;
        rows = -999;

        // Data Format
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          // Turning '=' and whitespace into spaces and lowering case lets each key be found
          // anywhere in the line, with its value taken as the text after the first space. For
          // example, "NumPoints = 256" becomes "numpoints   256", whose tail trims to "256".
          line = line.Replace("=", " ");
          line = line.Replace("\r", " ");
          line = line.Replace("\n", " ");
          line = line.Replace("\t", " ");
          line = line.ToLower();

          if (line.Contains("numpoints"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            // A value that is not an integer makes int.Parse throw, which the outer catch reports
            // as a failed parse.
            columns = int.Parse(line);
          }
          else if (line.Contains("numprofiles"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            rows = int.Parse(line);
          }
          else if (line.Contains("xscale"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            xResolutionmeters = float.Parse(line, CultureInfo.InvariantCulture);
          }
          else if (line.Contains("yscale"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            yResolutionmeters = float.Parse(line, CultureInfo.InvariantCulture);
          }
          else if (line.Contains("zscale"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            zResolutionmeters = float.Parse(line, CultureInfo.InvariantCulture);
          }
          else if (line.Contains("zresolution"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            float zResolution = float.Parse(line);
          }
          else if (line.Contains("compression"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            if (line != "null")
            {
              int compression = int.Parse(line);
            }
          }
          else if (line.Contains("datatype"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            int dataType = int.Parse(line);
            //  Binary Binary data format (only valid for “SDF_BINARY” Check type)
          }
          else if (line.Contains("checktype"))
          {
            int l = line.IndexOf(' ');
            line = line.Substring(l + 1);
            line = line.Trim();
            int checkType = int.Parse(line);
            // SimpleDataFormat = 100, CompressedDataFormat = 101, ByteSwappingDataFormat = 102, BinaryDataFormat = 103,  SimpleCompressedDataFormat = 104
          }
          else if (line.Contains("*"))
          {
            break; // done
          }
        }


        if (columns == -999 || rows == -999 || xResolutionmeters == -999.999f || yResolutionmeters == -999.999f || zResolutionmeters == -999.999f)
          return false;

        lengthX = (columns - 1) * xResolutionmeters * METER_TO_MICRON;
        lengthY = (rows - 1) * yResolutionmeters * METER_TO_MICRON;

        // Read Data
        string data = reader.ReadToEnd();
        // Samples may be separated by line feeds, carriage returns or spaces, and each split is
        // tried in turn until one yields at least rows * columns pieces. For example, a 3 x 2 grid
        // written on a single line gives too few pieces for line feed and carriage return, but
        // enough for space.
        string[] strData = data.Split('\n');

        if(strData.Length < ((long)columns * rows))
        {
          strData = data.Split('\r');

          if (strData.Length < ((long)columns * rows))
          {
            strData = data.Split(' ');

            if (strData.Length < ((long)columns * rows)) // Give up
              return false;
          }
        }

        foreach (var line2 in strData)
        {
          line = line2.Replace('\r', ' ');
          line = line.Replace('\n', ' ');
          line = line.Trim();

          if (line.Length == 0 || line.Contains("*"))
            continue;

          float value;
          // Values are parsed with invariant culture, so dots are decimals and commas are group
          // separators; pieces that fail to parse are skipped rather than failing the file.
          if (float.TryParse(line, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
          {
            // The marker is kept as is; other samples are in Z scale units and become micrometres,
            // e.g. 2 with zscale 1e-9 gives 2 * 1e-9 * 1e6 = 0.002.
            if (value == BAD_SAMPLE)
              zValues.Add(BAD_SAMPLE);
            else
              zValues.Add(value * zResolutionmeters * METER_TO_MICRON);
          }
        }

        // More values than the grid holds are accepted, and all of them are appended.
        if (zValues.Count < ((long)columns * rows)) // The '*' end marker and blank lines are no values
          return false;
      }
      catch (Exception e)
      {
        previewLines.Add(e.Message);
        return false;
      }
      finally
      {
        // Disposing either reader also closes the shared stream.
        if (reader != null) reader.Close();
        if (br != null) br.Close();
      }

      return true;
    }

  }
}
