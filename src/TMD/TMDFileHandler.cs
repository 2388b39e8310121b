/*
 * Reads a binary height map whose text header names it a TrueMap data file, returning grid size, X
 * and Y extents, and heights in micrometres. ParseFile checks the first 80 characters and extracts
 * an optional version number. ParseBinaryFile then rewinds, skips two null-terminated strings,
 * reads the dimensions and lengths, and reads rows * columns floats. Any exception or failed check
 * gives false.
 */
using SharpShell.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TMD
{
  class TMDFileHandler
  {
    const float MM_TO_MICRON = 1000.0f;
    const float BAD_SAMPLE = -1e10f;

    public static bool ParseFile(ComStream stream, ref List<string> previewLines, ref List<float> zValues, ref float lengthX, ref float lengthY, ref int columns, ref int rows)
    {
      double version = 1.0;

      try
      {
        using (var reader = new BinaryReader(stream))
        {
          char[] header = new char[80];
          reader.Read(header, 0, header.Length);
          string headerString = new string(header);
          headerString = headerString.ToLower();

          if (!headerString.Contains("binary truemap data file"))
          {
            return false;
          }

          string versionStr = "binary truemap data file v";
          if (headerString.Contains(versionStr))
          {
            // Takes the five characters after the version prefix, which assumes the header text
            // starts at index 0. For example, "v2.0" followed by CR LF yields "2.0" plus two
            // spaces, which parses as 2.0.
            string vString = headerString.Substring(versionStr.Length, 5);
            vString = vString.Replace('\r', ' ');
            vString = vString.Replace('\n', ' ');

            version = Double.Parse(vString, CultureInfo.InvariantCulture);
          }

          return ParseBinaryFile(reader, ref previewLines, version, ref columns, ref rows, ref lengthX, ref lengthY, ref zValues);
        }
      }
      catch (Exception) // If anything goes wrong, then it looks like the file can't be read in
      {
        return false;
      }
    }

    private static bool ParseBinaryFile(BinaryReader reader, ref List<string> previewLines, double fileVersion, ref int columns, ref int rows, ref float lengthX, ref float lengthY, ref List<float> zValues)
    {
      reader.BaseStream.Seek(0, SeekOrigin.Begin);

      try
      {
        // Skips one null-terminated string; if the end of the stream comes before a null, no data
        // is left and the check below fails.
        do { }
        while ((reader.ReadChar() != '\0') && (reader.BaseStream.Position < reader.BaseStream.Length));
      }
      catch (Exception) // If anything goes wrong, then it looks like the file can't be read in
      {
        return false;
      }

      if (reader.BaseStream.Position >= reader.BaseStream.Length)
        return false;

      try
      {
        do { }
        while ((reader.ReadChar() != '\0') && (reader.BaseStream.Position < reader.BaseStream.Length));
      }
      catch (Exception) // If anything goes wrong, then it looks like the file can't be read in
      {
        return false;
      }

      if (reader.BaseStream.Position >= reader.BaseStream.Length)
        return false;

      columns = reader.ReadInt32();
      rows = reader.ReadInt32();

      if (columns <= 1 || rows <= 1)
        return false;

      lengthX = reader.ReadSingle() * MM_TO_MICRON; // mm --> um
      lengthY = reader.ReadSingle() * MM_TO_MICRON; // mm --> um

      if (lengthX <= 0 || lengthY <= 0)
        return false;

      // Versions above 1.0 store two more floats after the lengths; both are read and skipped.
      if(fileVersion > 1.0)
      {
        reader.ReadSingle();
        reader.ReadSingle();
      }

      long numPts = (long)rows * columns;
      // Rejects a grid larger than the remaining bytes allow; e.g. 100 x 50 needs 20000 bytes of
      // floats.
      if (numPts > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(float))
        return false;

      for (long r = 0; r < numPts; r++)
      {
        float z = reader.ReadSingle();
        // The bad-sample marker is kept as is so it stays recognisable; other heights go from
        // millimetres to micrometres.
        if (z == BAD_SAMPLE)
          zValues.Add(BAD_SAMPLE);
        else
          zValues.Add(z * MM_TO_MICRON); // mm --> um
      }

      return true;
    }
  }
}
