/*
 * Reads the file named by the first argument into memory, hands its bytes and file name to
 * TM6ThumbnailHandler through Initialize, then asks for a thumbnail at the width in the third
 * argument and saves it as PNG to the second. Exit code 0 means saved, 1 means no thumbnail and 2
 * means too few arguments.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SharpShell.Helpers;

/// <summary>
/// Plays Windows Explorer's part: hands TM6ThumbnailHandler a file and saves its thumbnail as PNG.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: ThumbnailExample.exe <file> <output.png> <width>");
            return 2;
        }

        var handler = new TM6ThumbnailHandler();
        handler.Initialize(new ComStream(File.ReadAllBytes(args[0]), Path.GetFileName(args[0])));
        // uint.Parse throws on a non-numeric or negative width, which ends the program with an
        // exception instead of an exit code.
        using (Bitmap bitmap = handler.GetThumbnail(uint.Parse(args[2])))
        {
            if (bitmap == null)
            {
                Console.Error.WriteLine("no thumbnail");
                return 1;
            }

            bitmap.Save(args[1], ImageFormat.Png);
            Console.WriteLine($"{args[1]}: {bitmap.Width}x{bitmap.Height}");
        }
        return 0;
    }
}
