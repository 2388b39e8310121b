/*
 * Renders a square thumbnail bitmap for surface, profile and point-cloud measurement files,
 * picking a parser and a renderer from the file extension. GetThumbnailImage hands the selected
 * stream to a format parser, which fills shared lists by ref, and then passes those lists to one
 * of three renderers: a height map, a line profile or a scatter of points. Heights are coloured
 * through a 256-entry lookup table that the constructor builds, so InitializeLUT must run before
 * any rendering. FormatPrefix turns lengths and ranges into text with a metric prefix for the
 * preview lines.
 */
using SharpShell.Attributes;
using SharpShell.SharpThumbnailHandler;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using static System.Math;
using SDF;

/// <summary>
/// TM6ThumbnailHandler is a thumbnail handler for surface, profile and point cloud files.
/// </summary>
/// 
[ComVisible(true)]
[COMServerAssociation(AssociationType.FileExtension, ".tmd")]
[COMServerAssociation(AssociationType.FileExtension, ".sur")]
[COMServerAssociation(AssociationType.FileExtension, ".pro")]
[COMServerAssociation(AssociationType.FileExtension, ".sdf")]
[COMServerAssociation(AssociationType.FileExtension, ".xyz")]
[COMServerAssociation(AssociationType.FileExtension, ".csv")]
[COMServerAssociation(AssociationType.FileExtension, ".dat")]
public class TM6ThumbnailHandler : SharpThumbnailHandler
{
    #region SharpThumbnailHandler overrides

    /// <summary>
    /// GetThumbnailImage is the method that will be called by Windows Explorer when a thumbnail
    /// is needed. It parses the selected file and renders the matching image.
    /// </summary>
    /// <param name="width">
    /// A UINT value that specifies the maximum width, in pixels, of the image to be returned.
    /// If the image is height-dominant, then the value represents its maximum height.
    /// </param>
    /// <returns>
    /// A System.Drawing.Bitmap object that represents the bitmap that the thumbnail handler generated.
    /// </returns>
    protected override System.Drawing.Bitmap GetThumbnailImage(uint width)
    {
        // These locals are out-parameters for the parsers; they start empty or zero and are filled
        // only by the parser that matches the extension.
        List<string> previewLines = new List<string>();
        List<float> zValues = new List<float>();
        List<Structs.Point3D> points = new List<Structs.Point3D>();
        int columns = 0;
        int rows = 0;
        float lengthX = 0f;
        float lengthY = 0f;

        // get the filename of the selected item
        string filename = SelectedItemStream.Name;

        // Lowercasing makes the extension comparisons below case-insensitive, so ".TMD" and ".tmd"
        // take the same branch.
        filename = filename.ToLower();

        // Each branch returns either null, when parsing fails, or the rendered bitmap, so no
        // branch falls through to the next.
        if (Path.GetExtension(filename) == ".tmd")
        {
            // On success the parser fills the grid of heights, the physical lengths and the grid
            // size used by the height-map renderer.
            if (!TMD.TMDFileHandler.ParseFile(SelectedItemStream, ref previewLines, ref zValues, ref lengthX, ref lengthY,
                ref columns, ref rows))
            {
                return null;
            }

            return CreateThumbnailHeightMapImage(previewLines, zValues, width, lengthX, lengthY, columns, rows);
        }
        else if (Path.GetExtension(filename) == ".sdf")
        {
            if (!SDFFileHandler.ParseSDFFile(SelectedItemStream, ref previewLines, ref zValues, ref lengthX, ref lengthY,
                ref columns, ref rows))
            {
                return null;
            }

            // An SDF file with a single row is a line of samples, not a surface, so it is drawn as
            // a profile; any other row count is drawn as a height map.
            if (rows == 1)
            {
                return CreateThumbnailProfileImage(previewLines, zValues, width, lengthX, lengthY, columns, rows);
            }
            else
            {
                return CreateThumbnailHeightMapImage(previewLines, zValues, width, lengthX, lengthY, columns, rows);
            }
        }
        else if (Path.GetExtension(filename) == ".sur")
        {
            if (!SUR.SURFileHandler.ParseFile(SelectedItemStream, ref previewLines, ref zValues, ref lengthX, ref lengthY,
                ref columns, ref rows))
            {
                return null;
            }

            return CreateThumbnailHeightMapImage(previewLines, zValues, width, lengthX, lengthY, columns, rows);
        }
        else if (Path.GetExtension(filename) == ".pro")
        {
            // Profile files go through the same parser as surface files; only the renderer
            // differs, and it reads just the first columns values.
            if (!SUR.SURFileHandler.ParseFile(SelectedItemStream, ref previewLines, ref zValues, ref lengthX, ref lengthY,
                ref columns, ref rows))
            {
                return null;
            }

            return CreateThumbnailProfileImage(previewLines, zValues, width, lengthX, lengthY, columns, rows);
        }
        else if (Path.GetExtension(filename) == ".xyz" || Path.GetExtension(filename) == ".dat")
        {
            // Point-cloud formats fill points instead of zValues, and the grid sizes and lengths
            // stay unused.
            if (!XYZ.XYZFileHandler.ParseFile(SelectedItemStream, ref previewLines, ref points))
            {
                return null;
            }

            return CreateThumbnailPointCloudImage(previewLines, points, width);
        }
        else if (Path.GetExtension(filename) == ".csv")
        {
            if (!CSV.CSVFileHandler.ParseFile(SelectedItemStream, ref previewLines, ref points))
            {
                return null;
            }

            return CreateThumbnailPointCloudImage(previewLines, points, width);
        }
        else
        {
            // An unrecognised extension yields null, so no thumbnail is produced.
            return null;
        }
    }

    /// <summary>
    /// Scales every point's x and y into a box that keeps the cloud's aspect ratio inside a
    /// width-by-width bitmap and colours each one-pixel dot by its z through the lookup table.
    /// </summary>
    private Bitmap CreateThumbnailPointCloudImage(List<string> previewLines, List<Structs.Point3D> points, uint width)
    {
        // The bitmap is always square; width is both its width and height, whatever the aspect
        // ratio of the data.
        Bitmap bmp = new Bitmap((int)width, (int)width, PixelFormat.Format32bppArgb);

        // Draw the image using GDI+.
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Fill the background.
            System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(0, Color.White));
            // The fill colour has alpha zero, so any pixel not painted later stays transparent in
            // the thumbnail.
            Rectangle rect = new Rectangle(0, 0, (int)width, (int)width);
            g.FillRectangle(brush, rect);
            brush.Dispose();

            // Calculate coordinate bounds
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;

            // A single pass finds the bounding box on all three axes; with an empty list the
            // bounds keep their float extremes, and drawing below is skipped.
            foreach (var point in points)
            {
                minX = Math.Min(minX, point.x);
                maxX = Math.Max(maxX, point.x);
                minY = Math.Min(minY, point.y);
                maxY = Math.Max(maxY, point.y);
                minZ = Math.Min(minZ, point.z);
                maxZ = Math.Max(maxZ, point.z);
            }

            float rangeX = maxX - minX;
            float rangeY = maxY - minY;
            float rangeZ = maxZ - minZ;
            // A zero span on an axis falls back to 1 so the scaling below never divides by zero;
            // every point then lands at the start of that axis.
            float invRangeX = (rangeX == 0) ? 1.0f : 1.0f / rangeX;
            float invRangeY = (rangeY == 0) ? 1.0f : 1.0f / rangeY;

            // The preview text holds the point count and the span on each axis, written with three
            // decimals.
            previewLines.Add($"{points.Count} points");
            previewLines.Add($"X: {rangeX.ToString("f3")}");
            previewLines.Add($"Y: {rangeY.ToString("f3")}");
            previewLines.Add($"Z: {rangeZ.ToString("f3")}");

            if (points.Count > 0)
            {
                uint sizeX, sizeY;
                uint offX = 0;
                uint offY = 0;

                // The longer axis takes the full width and the other shrinks by the ratio, then is
                // centred. Example: width 256, rangeX 20, rangeY 10 give ratio 2, sizeX 256, sizeY
                // 128 and offY (256 - 128) / 2 = 64.
                float ratio = rangeX / rangeY;
                if (ratio > 1.0)
                {
                    sizeX = width;
                    sizeY = (uint)(width / ratio);
                    offY = (sizeX - sizeY) / 2;
                }
                else
                {
                    sizeX = (uint)(width * ratio);
                    sizeY = width;
                    offX = (sizeY - sizeX) / 2;
                }

                SolidBrush cellBrush = new SolidBrush(Color.Yellow);
                foreach (var point in points)
                {
                    // Calculate grid position
                    int posX = (int)((point.x - minX) * invRangeX * sizeX + offX);
                    // Positions are linear in the data: the minimum maps to the offset and the
                    // maximum to offset plus size on each axis.
                    int posY = (int)((point.y - minY) * invRangeY * sizeY + offY);

                    // Get color from LUT
                    byte index = (byte)(((point.z - minZ) / (maxZ - minZ)) * 255);
                    // The index is linear in z: minZ gives 0, maxZ gives 255 and the midpoint
                    // gives 127 after the byte cast truncates.
                    cellBrush.Color = GetColorFromLUT(index);

                    g.FillRectangle(cellBrush, posX, posY, 1, 1);
                }
                cellBrush.Dispose();
            }
        }

        return bmp;
    }

    /// <summary>
    /// Draws the first columns samples as an anti-aliased line across the full width, centred
    /// vertically on the mid-height of the data and scaled so the height span fills a quarter of
    /// the image.
    /// </summary>
    private Bitmap CreateThumbnailProfileImage(List<string> previewLines, List<float> zValues,
        uint width, float lengthX, float lengthY, int columns, int rows)
    {
        // The header must not announce more points than were read
        if (columns < 0 || columns > zValues.Count)
        {
            // Returning null here happens before any bitmap is created, so nothing is allocated
            // for a rejected header.
            return null;
        }

        // The bitmap is square like the other renderers, and its background is filled transparent
        // below.
        Bitmap bmp = new Bitmap((int)width, (int)width, PixelFormat.Format32bppArgb);

        // Draw the image using GDI+.
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Fill the background.
            System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(0, Color.White));
            Rectangle rect = new Rectangle(0, 0, (int)width, (int)width);
            g.FillRectangle(brush, rect);
            brush.Dispose();

            // Calculate height bounds
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (var value in zValues)
            {
                // Samples equal to BAD_SAMPLE are left out of the bounds so the sentinel does not
                // stretch the height scale.
                if (value != BAD_SAMPLE)
                {
                    minZ = Math.Min(minZ, value);
                    maxZ = Math.Max(maxZ, value);
                }
            }

            // The mid-height of the data maps to the vertical centre of the image, so the line is
            // centred whatever its absolute level.
            float avgZ = (minZ + maxZ) / 2.0f;
            // Pixels per height unit. Example: width 256 and a span of 2 give
            // 256 / 4 / 2 = 32 px per unit, so the whole span covers 64 px. A flat profile has no
            // span; it falls back to 1 so the line stays finite on the centre line.
            float scaleZ = (maxZ == minZ) ? 1.0f : width / 4f / (maxZ - minZ);

            // The preview text gives the point count, the profile length and the height span, the
            // last two formatted by FormatPrefix.
            previewLines.Add($"{columns} points");
            previewLines.Add($"X: {FormatPrefix(lengthX)}");
            previewLines.Add($"Z: {FormatPrefix(maxZ - minZ)}");

            // Draw the profile as a line plot
            PointF[] points = new PointF[columns];
            // Bad samples get no point, so the line joins the samples on either side of a gap.
            int count = 0;
            // Samples above the mid-height are drawn above this centre line, because the image's y
            // axis grows downward and the deviation is subtracted.
            int yCenter = (int)width / 2;
            for (int i = 0; i < columns; i++)
            {
                if (zValues[i] != BAD_SAMPLE)
                {
                    // Horizontal position is spread by sample index over the full width. Example:
                    // columns 5 and width 256 put sample 2 at 2 / 4 * 255 = 127.5.
                    points[count].X = i / (float)(columns - 1) * (width - 1);
                    // Example with width 256, span 2 and avgZ 0: a sample at 1 gives Y = 128 - 1 *
                    // 32 = 96, so it sits 32 px above the centre.
                    points[count].Y = yCenter - ((zValues[i] - avgZ) * scaleZ);
                    count++;
                }
            }
            // Trimming to count keeps the unused slots left by skipped bad samples out of the
            // drawn line.
            Array.Resize(ref points, count);

            // Draw the profile
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // DrawLines needs at least two points, so a profile with zero or one valid sample
            // leaves only the transparent background.
            if (count > 1)
            {
                using (Pen pen = new Pen(Color.Blue))
                    g.DrawLines(pen, points);
            }
        }

        return bmp;
    }

    /// <summary>
    /// Paints the grid of heights as coloured rectangles placed in a box that keeps the physical
    /// X/Y aspect ratio, sampling only a subset of rows and columns when the grid has more cells
    /// than the image has pixels.
    /// </summary>
    private Bitmap CreateThumbnailHeightMapImage(List<string> previewLines, List<float> zValues,
        uint width, float lengthX, float lengthY, int columns, int rows)
    {
        Bitmap bmp = new Bitmap((int)width, (int)width, PixelFormat.Format32bppArgb);

        // Draw the image using GDI+.
        using (Graphics g = Graphics.FromImage(bmp))
        {
            // Fill the background.
            System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.FromArgb(0, Color.White));
            Rectangle rect = new Rectangle(0, 0, (int)width, (int)width);
            g.FillRectangle(brush, rect);
            brush.Dispose();

            // Calculate height bounds
            float minValue = float.MaxValue;
            float maxValue = float.MinValue;

            foreach (var value in zValues)
            {
                // The bounds skip BAD_SAMPLE so colour scaling uses only real heights; those cells
                // are painted yellow below instead.
                if (value != BAD_SAMPLE)
                {
                    minValue = Math.Min(minValue, value);
                    maxValue = Math.Max(maxValue, value);
                }
            }

            // These preview lines are always added, even when the grid check below fails and no
            // cells are drawn.
            previewLines.Add($"{columns} cols x {rows} rows");
            previewLines.Add($"X: {FormatPrefix(lengthX)}");
            previewLines.Add($"Y: {FormatPrefix(lengthY)}");

            // The product is taken as long so a huge rows times columns cannot overflow int and
            // slip past the check; passing it guarantees every index i * columns + j in the loops
            // is inside zValues.
            if (zValues.Count > 0 && (long)rows * columns <= zValues.Count)
            {
                float rangeValue = maxValue - minValue;
                previewLines.Add($"Z: {FormatPrefix(rangeValue)}");

                // Calculate drawing size and offsets
                uint sizeX, sizeY;
                uint offX = 0;
                uint offY = 0;

                // The aspect ratio comes from the physical lengths, not the grid counts, so a grid
                // with unequal spacing on X and Y is still drawn with its true shape; the wider
                // side fills the width and the other is centred.
                float ratio = lengthX / lengthY;
                if (ratio > 1.0)
                {
                    sizeX = width;
                    sizeY = (uint)(width / ratio);
                    offY = (sizeX - sizeY) / 2;
                }
                else
                {
                    sizeX = (uint)(width * ratio);
                    sizeY = width;
                    offX = (sizeY - sizeX) / 2;
                }

                // Size of a single painted cell
                uint cellWidth = Math.Max((uint)(sizeX / (float)columns) + 1, 1);
                // Each cell is one pixel larger than its share of the box so truncation leaves no
                // gaps between neighbours. Example: sizeX 256 and 100 columns give 2.56, truncated
                // to 2, plus 1, so 3 px.
                uint cellHeight = Math.Max((uint)(sizeY / (float)rows) + 1, 1);

                // Calculate skipping pixels for better performance on huge files
                int skippingX = Math.Max((int)(columns / (float)sizeX), 1);
                // When there are more samples than pixels only every n-th is drawn. Example: 1000
                // columns over sizeX 256 give 3.9, truncated to 3, so every third column is
                // painted; with fewer samples than pixels the step stays 1.
                int skippingY = Math.Max((int)(rows / (float)sizeY), 1);

                // Allocate a brush for painting cells
                SolidBrush cellBrush = new SolidBrush(Color.Yellow);

                // The rows loop is the outer one and the index uses row-major order, so zValues is
                // expected to hold the row of each sample times columns plus its column.
                for (int i = 0; i < rows; i += skippingY)
                {
                    // Convert row index to pixel position
                    int cellY = (int)((i / (float)Math.Max(rows - 1, 1) * sizeY) + offY);

                    // Row and column positions divide by count minus one, so the first cell starts
                    // at the offset and the last at offset plus size; Max(..., 1) keeps a single
                    // row or column from dividing by zero.
                    for (int j = 0; j < columns; j += skippingX)
                    {
                        // Convert column index to pixel position
                        int cellX = (int)((j / (float)Math.Max(columns - 1, 1) * sizeX) + offX);
                        // The index stays below rows * columns, which the check above bounds by
                        // zValues.Count.
                        int valueIndex = i * columns + j;
                        float value = zValues[valueIndex];
                        // Cells with no valid height are painted a fixed yellow instead of a
                        // colour from the table.
                        if (value == BAD_SAMPLE)
                        {
                            cellBrush.Color = Color.Yellow;
                        }
                        else
                        {
                            // Convert value in 0..255 range
                            byte index = (byte)(((value - minValue) / (maxValue - minValue)) * 255);
                            // The height is rescaled to a byte so the minimum valid height picks
                            // the first table entry and the maximum picks entry 255.
                            cellBrush.Color = GetColorFromLUT(index);
                        }

                        // Fill current rectangle
                        g.FillRectangle(cellBrush, cellX, cellY, cellWidth, cellHeight);
                    }
                }

                // Cleanup
                cellBrush.Dispose();
            }
        }

        return bmp;
    }
    #endregion

    /// <summary>
    /// Builds the colour table that GetColorFromLUT reads; it adds exactly 256 opaque colours, one
    /// for each possible byte index, so any byte looks up an entry.
    /// </summary>
    private void InitializeLUT()
    {
        lut = new List<Color>(256);
        lut.Add(Color.FromArgb(255, 0, 0, 0));
        lut.Add(Color.FromArgb(255, 0, 0, 10));
        lut.Add(Color.FromArgb(255, 0, 0, 21));
        lut.Add(Color.FromArgb(255, 0, 0, 31));
        lut.Add(Color.FromArgb(255, 0, 0, 42));
        lut.Add(Color.FromArgb(255, 0, 0, 53));
        lut.Add(Color.FromArgb(255, 0, 0, 63));
        lut.Add(Color.FromArgb(255, 0, 0, 74));
        lut.Add(Color.FromArgb(255, 0, 0, 85));
        lut.Add(Color.FromArgb(255, 0, 0, 95));
        lut.Add(Color.FromArgb(255, 0, 0, 106));
        lut.Add(Color.FromArgb(255, 0, 0, 116));
        lut.Add(Color.FromArgb(255, 0, 0, 127));
        lut.Add(Color.FromArgb(255, 0, 0, 138));
        lut.Add(Color.FromArgb(255, 0, 0, 138));
        lut.Add(Color.FromArgb(255, 0, 0, 148));
        lut.Add(Color.FromArgb(255, 0, 0, 159));
        lut.Add(Color.FromArgb(255, 0, 0, 170));
        lut.Add(Color.FromArgb(255, 0, 0, 180));
        lut.Add(Color.FromArgb(255, 0, 0, 191));
        lut.Add(Color.FromArgb(255, 0, 0, 201));
        lut.Add(Color.FromArgb(255, 0, 0, 212));
        lut.Add(Color.FromArgb(255, 0, 0, 223));
        lut.Add(Color.FromArgb(255, 0, 0, 233));
        lut.Add(Color.FromArgb(255, 0, 0, 244));
        lut.Add(Color.FromArgb(255, 0, 0, 255));
        lut.Add(Color.FromArgb(255, 0, 5, 255));
        lut.Add(Color.FromArgb(255, 0, 10, 255));
        lut.Add(Color.FromArgb(255, 0, 15, 255));
        lut.Add(Color.FromArgb(255, 0, 20, 255));
        lut.Add(Color.FromArgb(255, 0, 26, 255));
        lut.Add(Color.FromArgb(255, 0, 31, 255));
        lut.Add(Color.FromArgb(255, 0, 36, 255));
        lut.Add(Color.FromArgb(255, 0, 41, 255));
        lut.Add(Color.FromArgb(255, 0, 46, 255));
        lut.Add(Color.FromArgb(255, 0, 52, 255));
        lut.Add(Color.FromArgb(255, 0, 57, 255));
        lut.Add(Color.FromArgb(255, 0, 62, 255));
        lut.Add(Color.FromArgb(255, 0, 67, 255));
        lut.Add(Color.FromArgb(255, 0, 72, 255));
        lut.Add(Color.FromArgb(255, 0, 78, 255));
        lut.Add(Color.FromArgb(255, 0, 83, 255));
        lut.Add(Color.FromArgb(255, 0, 88, 255));
        lut.Add(Color.FromArgb(255, 0, 88, 255));
        lut.Add(Color.FromArgb(255, 0, 93, 255));
        lut.Add(Color.FromArgb(255, 0, 98, 255));
        lut.Add(Color.FromArgb(255, 0, 104, 255));
        lut.Add(Color.FromArgb(255, 0, 109, 255));
        lut.Add(Color.FromArgb(255, 0, 114, 255));
        lut.Add(Color.FromArgb(255, 0, 119, 255));
        lut.Add(Color.FromArgb(255, 0, 124, 255));
        lut.Add(Color.FromArgb(255, 0, 130, 255));
        lut.Add(Color.FromArgb(255, 0, 135, 255));
        lut.Add(Color.FromArgb(255, 0, 140, 255));
        lut.Add(Color.FromArgb(255, 0, 145, 255));
        lut.Add(Color.FromArgb(255, 0, 150, 255));
        lut.Add(Color.FromArgb(255, 0, 156, 255));
        lut.Add(Color.FromArgb(255, 0, 161, 255));
        lut.Add(Color.FromArgb(255, 0, 166, 255));
        lut.Add(Color.FromArgb(255, 0, 171, 255));
        lut.Add(Color.FromArgb(255, 0, 176, 255));
        lut.Add(Color.FromArgb(255, 0, 182, 255));
        lut.Add(Color.FromArgb(255, 0, 187, 255));
        lut.Add(Color.FromArgb(255, 0, 192, 255));
        lut.Add(Color.FromArgb(255, 0, 202, 255));
        lut.Add(Color.FromArgb(255, 0, 208, 255));
        lut.Add(Color.FromArgb(255, 0, 213, 255));
        lut.Add(Color.FromArgb(255, 0, 218, 255));
        lut.Add(Color.FromArgb(255, 0, 223, 255));
        lut.Add(Color.FromArgb(255, 0, 228, 255));
        lut.Add(Color.FromArgb(255, 0, 234, 255));
        lut.Add(Color.FromArgb(255, 0, 234, 255));
        lut.Add(Color.FromArgb(255, 0, 239, 255));
        lut.Add(Color.FromArgb(255, 0, 244, 255));
        lut.Add(Color.FromArgb(255, 0, 249, 255));
        lut.Add(Color.FromArgb(255, 0, 255, 255));
        lut.Add(Color.FromArgb(255, 0, 255, 249));
        lut.Add(Color.FromArgb(255, 0, 255, 244));
        lut.Add(Color.FromArgb(255, 0, 255, 239));
        lut.Add(Color.FromArgb(255, 0, 255, 234));
        lut.Add(Color.FromArgb(255, 0, 255, 229));
        lut.Add(Color.FromArgb(255, 0, 255, 224));
        lut.Add(Color.FromArgb(255, 0, 255, 219));
        lut.Add(Color.FromArgb(255, 0, 255, 214));
        lut.Add(Color.FromArgb(255, 0, 255, 209));
        lut.Add(Color.FromArgb(255, 0, 255, 204));
        lut.Add(Color.FromArgb(255, 0, 255, 199));
        lut.Add(Color.FromArgb(255, 0, 255, 194));
        lut.Add(Color.FromArgb(255, 0, 255, 188));
        lut.Add(Color.FromArgb(255, 0, 255, 183));
        lut.Add(Color.FromArgb(255, 0, 255, 178));
        lut.Add(Color.FromArgb(255, 0, 255, 173));
        lut.Add(Color.FromArgb(255, 0, 255, 168));
        lut.Add(Color.FromArgb(255, 0, 255, 163));
        lut.Add(Color.FromArgb(255, 0, 255, 158));
        lut.Add(Color.FromArgb(255, 0, 255, 153));
        lut.Add(Color.FromArgb(255, 0, 255, 148));
        lut.Add(Color.FromArgb(255, 0, 255, 143));
        lut.Add(Color.FromArgb(255, 0, 255, 138));
        lut.Add(Color.FromArgb(255, 0, 255, 133));
        lut.Add(Color.FromArgb(255, 0, 255, 133));
        lut.Add(Color.FromArgb(255, 0, 255, 128));
        lut.Add(Color.FromArgb(255, 7, 255, 122));
        lut.Add(Color.FromArgb(255, 15, 255, 117));
        lut.Add(Color.FromArgb(255, 23, 255, 112));
        lut.Add(Color.FromArgb(255, 31, 255, 106));
        lut.Add(Color.FromArgb(255, 39, 255, 101));
        lut.Add(Color.FromArgb(255, 47, 255, 96));
        lut.Add(Color.FromArgb(255, 55, 255, 90));
        lut.Add(Color.FromArgb(255, 63, 255, 85));
        lut.Add(Color.FromArgb(255, 71, 255, 80));
        lut.Add(Color.FromArgb(255, 79, 255, 74));
        lut.Add(Color.FromArgb(255, 87, 255, 69));
        lut.Add(Color.FromArgb(255, 95, 255, 64));
        lut.Add(Color.FromArgb(255, 103, 255, 58));
        lut.Add(Color.FromArgb(255, 111, 255, 53));
        lut.Add(Color.FromArgb(255, 119, 255, 48));
        lut.Add(Color.FromArgb(255, 127, 255, 42));
        lut.Add(Color.FromArgb(255, 135, 255, 37));
        lut.Add(Color.FromArgb(255, 143, 255, 32));
        lut.Add(Color.FromArgb(255, 151, 255, 26));
        lut.Add(Color.FromArgb(255, 159, 255, 21));
        lut.Add(Color.FromArgb(255, 167, 255, 16));
        lut.Add(Color.FromArgb(255, 175, 255, 10));
        lut.Add(Color.FromArgb(255, 183, 255, 5));
        lut.Add(Color.FromArgb(255, 191, 255, 0));
        lut.Add(Color.FromArgb(255, 193, 255, 0));
        lut.Add(Color.FromArgb(255, 196, 255, 0));
        lut.Add(Color.FromArgb(255, 196, 255, 0));
        lut.Add(Color.FromArgb(255, 198, 255, 0));
        lut.Add(Color.FromArgb(255, 201, 255, 0));
        lut.Add(Color.FromArgb(255, 203, 255, 0));
        lut.Add(Color.FromArgb(255, 206, 255, 0));
        lut.Add(Color.FromArgb(255, 208, 255, 0));
        lut.Add(Color.FromArgb(255, 211, 255, 0));
        lut.Add(Color.FromArgb(255, 214, 255, 0));
        lut.Add(Color.FromArgb(255, 216, 255, 0));
        lut.Add(Color.FromArgb(255, 219, 255, 0));
        lut.Add(Color.FromArgb(255, 221, 255, 0));
        lut.Add(Color.FromArgb(255, 224, 255, 0));
        lut.Add(Color.FromArgb(255, 226, 255, 0));
        lut.Add(Color.FromArgb(255, 229, 255, 0));
        lut.Add(Color.FromArgb(255, 231, 255, 0));
        lut.Add(Color.FromArgb(255, 234, 255, 0));
        lut.Add(Color.FromArgb(255, 237, 255, 0));
        lut.Add(Color.FromArgb(255, 239, 255, 0));
        lut.Add(Color.FromArgb(255, 242, 255, 0));
        lut.Add(Color.FromArgb(255, 244, 255, 0));
        lut.Add(Color.FromArgb(255, 247, 255, 0));
        lut.Add(Color.FromArgb(255, 249, 255, 0));
        lut.Add(Color.FromArgb(255, 252, 255, 0));
        lut.Add(Color.FromArgb(255, 255, 255, 0));
        lut.Add(Color.FromArgb(255, 255, 251, 0));
        lut.Add(Color.FromArgb(255, 255, 247, 0));
        lut.Add(Color.FromArgb(255, 255, 243, 0));
        lut.Add(Color.FromArgb(255, 255, 239, 0));
        lut.Add(Color.FromArgb(255, 255, 235, 0));
        lut.Add(Color.FromArgb(255, 255, 235, 0));
        lut.Add(Color.FromArgb(255, 255, 231, 0));
        lut.Add(Color.FromArgb(255, 255, 227, 0));
        lut.Add(Color.FromArgb(255, 255, 223, 0));
        lut.Add(Color.FromArgb(255, 255, 219, 0));
        lut.Add(Color.FromArgb(255, 255, 216, 0));
        lut.Add(Color.FromArgb(255, 255, 212, 0));
        lut.Add(Color.FromArgb(255, 255, 208, 0));
        lut.Add(Color.FromArgb(255, 255, 204, 0));
        lut.Add(Color.FromArgb(255, 255, 200, 0));
        lut.Add(Color.FromArgb(255, 255, 196, 0));
        lut.Add(Color.FromArgb(255, 255, 192, 0));
        lut.Add(Color.FromArgb(255, 255, 188, 0));
        lut.Add(Color.FromArgb(255, 255, 184, 0));
        lut.Add(Color.FromArgb(255, 255, 180, 0));
        lut.Add(Color.FromArgb(255, 255, 177, 0));
        lut.Add(Color.FromArgb(255, 255, 173, 0));
        lut.Add(Color.FromArgb(255, 255, 169, 0));
        lut.Add(Color.FromArgb(255, 255, 165, 0));
        lut.Add(Color.FromArgb(255, 255, 161, 0));
        lut.Add(Color.FromArgb(255, 255, 157, 0));
        lut.Add(Color.FromArgb(255, 255, 153, 0));
        lut.Add(Color.FromArgb(255, 255, 149, 0));
        lut.Add(Color.FromArgb(255, 255, 145, 0));
        lut.Add(Color.FromArgb(255, 255, 141, 0));
        lut.Add(Color.FromArgb(255, 255, 138, 0));
        lut.Add(Color.FromArgb(255, 255, 134, 0));
        lut.Add(Color.FromArgb(255, 255, 130, 0));
        lut.Add(Color.FromArgb(255, 255, 126, 0));
        lut.Add(Color.FromArgb(255, 255, 126, 0));
        lut.Add(Color.FromArgb(255, 255, 122, 0));
        lut.Add(Color.FromArgb(255, 255, 118, 0));
        lut.Add(Color.FromArgb(255, 255, 114, 0));
        lut.Add(Color.FromArgb(255, 255, 110, 0));
        lut.Add(Color.FromArgb(255, 255, 106, 0));
        lut.Add(Color.FromArgb(255, 255, 99, 0));
        lut.Add(Color.FromArgb(255, 255, 95, 0));
        lut.Add(Color.FromArgb(255, 255, 91, 0));
        lut.Add(Color.FromArgb(255, 255, 87, 0));
        lut.Add(Color.FromArgb(255, 255, 83, 0));
        lut.Add(Color.FromArgb(255, 255, 79, 0));
        lut.Add(Color.FromArgb(255, 255, 75, 0));
        lut.Add(Color.FromArgb(255, 255, 71, 0));
        lut.Add(Color.FromArgb(255, 255, 67, 0));
        lut.Add(Color.FromArgb(255, 255, 64, 0));
        lut.Add(Color.FromArgb(255, 255, 69, 7));
        lut.Add(Color.FromArgb(255, 255, 74, 15));
        lut.Add(Color.FromArgb(255, 255, 79, 23));
        lut.Add(Color.FromArgb(255, 255, 85, 31));
        lut.Add(Color.FromArgb(255, 255, 90, 39));
        lut.Add(Color.FromArgb(255, 255, 95, 47));
        lut.Add(Color.FromArgb(255, 255, 101, 55));
        lut.Add(Color.FromArgb(255, 255, 106, 63));
        lut.Add(Color.FromArgb(255, 255, 111, 71));
        lut.Add(Color.FromArgb(255, 255, 116, 79));
        lut.Add(Color.FromArgb(255, 255, 122, 87));
        lut.Add(Color.FromArgb(255, 255, 127, 95));
        lut.Add(Color.FromArgb(255, 255, 127, 95));
        lut.Add(Color.FromArgb(255, 255, 132, 103));
        lut.Add(Color.FromArgb(255, 255, 138, 111));
        lut.Add(Color.FromArgb(255, 255, 143, 119));
        lut.Add(Color.FromArgb(255, 255, 148, 127));
        lut.Add(Color.FromArgb(255, 255, 153, 135));
        lut.Add(Color.FromArgb(255, 255, 159, 143));
        lut.Add(Color.FromArgb(255, 255, 164, 151));
        lut.Add(Color.FromArgb(255, 255, 169, 159));
        lut.Add(Color.FromArgb(255, 255, 175, 167));
        lut.Add(Color.FromArgb(255, 255, 180, 175));
        lut.Add(Color.FromArgb(255, 255, 185, 183));
        lut.Add(Color.FromArgb(255, 255, 191, 191));
        lut.Add(Color.FromArgb(255, 255, 192, 192));
        lut.Add(Color.FromArgb(255, 255, 194, 194));
        lut.Add(Color.FromArgb(255, 255, 196, 196));
        lut.Add(Color.FromArgb(255, 255, 198, 198));
        lut.Add(Color.FromArgb(255, 255, 199, 199));
        lut.Add(Color.FromArgb(255, 255, 201, 201));
        lut.Add(Color.FromArgb(255, 255, 203, 203));
        lut.Add(Color.FromArgb(255, 255, 205, 205));
        lut.Add(Color.FromArgb(255, 255, 207, 207));
        lut.Add(Color.FromArgb(255, 255, 208, 208));
        lut.Add(Color.FromArgb(255, 255, 210, 210));
        lut.Add(Color.FromArgb(255, 255, 212, 212));
        lut.Add(Color.FromArgb(255, 255, 214, 214));
        lut.Add(Color.FromArgb(255, 255, 215, 215));
        lut.Add(Color.FromArgb(255, 255, 217, 217));
        lut.Add(Color.FromArgb(255, 255, 219, 219));
        lut.Add(Color.FromArgb(255, 255, 219, 219));
        lut.Add(Color.FromArgb(255, 255, 221, 221));
        lut.Add(Color.FromArgb(255, 255, 223, 223));
        lut.Add(Color.FromArgb(255, 255, 224, 224));
        lut.Add(Color.FromArgb(255, 255, 226, 226));
        lut.Add(Color.FromArgb(255, 255, 228, 228));
        lut.Add(Color.FromArgb(255, 255, 230, 230));
        lut.Add(Color.FromArgb(255, 255, 231, 231));
        lut.Add(Color.FromArgb(255, 255, 233, 233));
        lut.Add(Color.FromArgb(255, 255, 235, 235));
        lut.Add(Color.FromArgb(255, 255, 237, 237));
        lut.Add(Color.FromArgb(255, 255, 239, 239));
        lut.Add(Color.FromArgb(255, 255, 240, 240));
    }

    /// <summary>
    /// Any byte is a valid index because the table built by InitializeLUT holds 256 entries;
    /// calling this before InitializeLUT would find lut still null.
    /// </summary>
    private Color GetColorFromLUT(byte index)
    {
        return lut[index];
    }

    /// <summary>
    /// Formats a value with a metric length prefix, treating the input as micrometres: exponent 0
    /// to 2 prints "µm", 3 to 5 "mm", 6 to 8 "m", and so on in steps of three. Example with
    /// precision 4: 0.0123456 gives exponent -2, mantissa 1.235, prefix index -3, so "nm", 2
    /// fraction digits and the text "12.35 nm".
    /// </summary>
    private String FormatPrefix(double value, int precision = 4)
    {
        // Values this close to zero return at once, which also keeps Log from being called on
        // zero; it means the "fm" and "am" branches below are never reached.
        if (Abs(value) < 1e-8)
            return "0.0 µm";
        
        // The sign is split off so Log works on a positive value, and is put back when the
        // displayed value is rebuilt.
        var sign = 1;
        if (value < 0) {
            sign = -1;
            value = -value;
        }

        // This is the base-10 exponent of the leading digit. Example: 123.4 gives Log10 of about
        // 2.09, floored to 2, and mantissa 1.234.
        int exponent = (int)Floor(Log(value) / Log(10));
        var mantissa = Round(value / Pow(10, exponent), precision - 1);
        // Rounding can push the mantissa up to 10. Example: 9.9996 rounds to 10.000 at three
        // decimals, so the exponent becomes 1 and the mantissa 1.0.
        if (mantissa >= 10) {
            exponent += 1;
            mantissa /= 10;
        }

        // The exponent is floored to a multiple of three for the prefix; the float division keeps
        // negatives rounding down, so -2 gives -3 and not 0.
        var prefixIndex = 3 * (int)Floor(exponent / 3f);

        // Exponents past either end of the prefix list fall back to scientific notation.
        var symbol = exponent >= 15 ? "sci" :
                     exponent >= 12 ? "Mm" :
                     exponent >= 9 ? "km" :
                     exponent >= 6 ? "m" :
                     exponent >= 3 ? "mm" :
                     exponent >= 0 ? "µm" :
                     exponent >= -3 ? "nm" :
                     exponent >= -6 ? "pm" :
                     exponent >= -9 ? "fm" :
                     exponent >= -12 ? "am" :
                     "sci";

        var formatString = "";
        // The scientific format has one integer digit and precision - 1 fraction digits, so
        // precision 4 gives "0.000e-0".
        if (symbol == "sci")
        {
            // Special scientific formatting
            formatString = "0";
            if (precision > 1)
            {
                formatString += ".";
                for (int i = 1; i < precision; ++i)
                {
                    formatString += "0";
                }
            }
            // In a .NET custom format "e-0" shows the exponent's sign only when it is negative and
            // uses at least one digit, so 2e15 prints as "2.000e15".
            formatString += "e-0";
            symbol = "";
            value = sign * mantissa * Pow(10, exponent);
        }
        else
        {
            // Regular formatting
            var digits = precision - (exponent - prefixIndex) - 1;
            // Fraction digits shrink as the value grows within its prefix, keeping about precision
            // significant digits. Example with precision 4: 1.234 keeps 3 fraction digits, 12.34
            // keeps 2, 123.4 keeps 1.
            if (digits > 0)
            {
                formatString = "0.0";
                for (int i = 1; i < digits; ++i)
                {
                    formatString += "#";
                }
            }
            else
            {
                formatString = "0";
            }
            // The value is rescaled into its prefix unit. Example: exponent 4 and prefix index 3
            // give the mantissa times 10, so 12345 µm becomes 12.35 mm.
            value = sign * mantissa * Pow(10, exponent - prefixIndex);
        }

        // The symbol is empty in scientific mode, so that result ends with a trailing space.
        return value.ToString(formatString) + " " + symbol;
    }

    /// <summary>
    /// Sentinel height for a sample without a value; the renderers compare against it exactly,
    /// leave it out of bounds and draw it as a gap or a yellow cell.
    /// </summary>
    private const float BAD_SAMPLE = -1e10f;

    private readonly System.Drawing.Font _textFont;
    private readonly System.Drawing.Brush _textBrush;
    /// <summary>
    /// Colour table indexed by byte; it stays null until InitializeLUT runs in the constructor.
    /// </summary>
    private List<Color> lut;

    /// <summary>
    /// Everything the renderers read from instance state is created here, so the table must be
    /// built before Windows asks for the first thumbnail.
    /// </summary>
    public TM6ThumbnailHandler()
    {
        _textFont = new System.Drawing.Font("Courier New", 8);
        _textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);

        // Building the table once per handler instance lets every call to GetColorFromLUT be a
        // plain list lookup.
        InitializeLUT();
    }
}
