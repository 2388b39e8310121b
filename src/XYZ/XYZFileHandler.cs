/*
 * Reads space-, tab-, semicolon- or comma-separated text into 3D points, with no header check.
 * ParseFile guesses the separator from the first 500 characters, rewinds, and parses every
 * stepSize-th line. The first three fields become x, y and z, and a line is dropped if any of them
 * fails to parse. Points are appended to the caller's list, and the result is true only if that
 * list ends up non-empty.
 */
using Structs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace XYZ
{
  class XYZFileHandler
  {
    public static bool ParseFile(SharpShell.Helpers.ComStream stream, ref List<string> previewLines, ref List<Structs.Point3D> points)
    {
      using (StreamReader reader = new StreamReader(stream))
      {
        // One line is kept per started 5,000,000 bytes; a 7,000,000-byte stream gives floor(1.4)+1
        // = 2, so the 2nd, 4th, 6th lines and so on are parsed.
        long stepSize = (long)Math.Floor(reader.BaseStream.Length / 5e6) + 1;

        // Space
        char[] buffer = new char[500];
        // If the stream holds fewer than 500 characters, the rest of the buffer stays '\0', which
        // adds no separator to any count.
        reader.Read(buffer, 0, buffer.Length);
        string bufferString = new string(buffer);
        string[] spaceSplitArray = bufferString.Split(' ');
        string[] tabSplitArray = bufferString.Split('\t');
        string[] semiColonSplitArray = bufferString.Split(';');
        string[] commaSplitArray = bufferString.Split(',');

        char divider = ',';
        if ((spaceSplitArray.Length > tabSplitArray.Length) && (spaceSplitArray.Length > semiColonSplitArray.Length) && (spaceSplitArray.Length > commaSplitArray.Length))
          divider = ' ';
        else if ((tabSplitArray.Length > spaceSplitArray.Length) && (tabSplitArray.Length > semiColonSplitArray.Length) && (tabSplitArray.Length > commaSplitArray.Length))
          divider = '\t';
        else if ((semiColonSplitArray.Length > spaceSplitArray.Length) && (semiColonSplitArray.Length > tabSplitArray.Length) && (semiColonSplitArray.Length > commaSplitArray.Length))
          divider = ';';
        else if ((commaSplitArray.Length > tabSplitArray.Length) && (commaSplitArray.Length > semiColonSplitArray.Length) && (commaSplitArray.Length > spaceSplitArray.Length))
          divider = ',';

        // DiscardBufferedData is needed after moving the base stream, or ReadLine would return
        // text that was already buffered.
        reader.BaseStream.Position = 0;
        reader.DiscardBufferedData();
        string line;
        int originalLength = 0;
        int newLength = 0;
        int loopCounter = 0;
        while ((line = reader.ReadLine()) != null)
        {
          loopCounter++;
          if (loopCounter >= stepSize)
          {
            loopCounter = 0;
            line = line.Trim();
            if (line.Length == 0)
              continue;

            // Collapses runs of spaces so the split gives no empty fields: three spaces become two
            // on the first pass and one on the second, and the loop stops when a pass changes
            // nothing.
            if (divider == ' ')
            {
              // Read through all double occurances of " " in line (originally used regex but it is slow)
              do
              {
                originalLength = line.Length;
                line = line.Replace("  ", " "); // Double " " convert to single " " (if there are triple of quoble etc it will fall back to triple etc, therefore while loop)
                newLength = line.Length;
              } while (newLength < originalLength);
            }

            string[] data = line.Split(divider);
            // Dot decimals are read whatever the machine's culture; other numbers as the culture writes them
            if (data.Length >= 3 && (Single.TryParse(data[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || Single.TryParse(data[0], out x))
              && (Single.TryParse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) || Single.TryParse(data[1], out y))
              && (Single.TryParse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) || Single.TryParse(data[2], out z)))
            {
              Structs.Point3D point;
              point.x = x;
              point.y = y;
              point.z = z;
              points.Add(point);
            }
          }
        }
      }
      return (points.Count > 0);
    }
  }
}
