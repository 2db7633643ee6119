/*
 * Creates a unique folder under the system temp path for one test, points XDG_DATA_HOME at it so
 * data stored there lands in the folder, and deletes the folder with its contents on Dispose. It
 * also builds noise images and PDFs with one image per page. The assembly attribute turns off
 * parallel tests, which would otherwise overwrite each other's process-wide environment variables.
 */
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PDFCompressor.Tests
{
    // Makes the test's own input files in a temp folder, and points the free tier's JSON file there.
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pdfc_" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
        }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose() => Directory.Delete(Path, true);

        // Noise keeps the image large however it is stored.
        public static Image<Rgb24> NoiseImage(int width, int height)
        {
            // The seed depends only on the size, so the same size gives the same pixels: 2400×1800
            // seeds 2400 × 31 + 1800 = 76200.
            var random = new Random(width * 31 + height);
            var image = new Image<Rgb24>(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image[x, y] = new Rgb24((byte)random.Next(256), (byte)(x % 256), (byte)(y % 256));
            return image;
        }

        /// <summary>One page per image: a PNG becomes a Flate RGB image, a JPEG stays DCT.</summary>
        public string MakeImagePdf(string name, params (int Width, int Height, bool Jpeg)[] images) => MakeImagePdf(name, NoiseImage, images);

        public string MakeImagePdf(string name, Func<int, int, Image<Rgb24>> makeImage, params (int Width, int Height, bool Jpeg)[] images)
        {
            using var document = new PdfDocument();
            foreach (var (width, height, jpeg) in images)
            {
                using var image = makeImage(width, height);
                var stream = new MemoryStream();
                if (jpeg) image.Save(stream, new JpegEncoder { Quality = 95 });
                else image.Save(stream, new PngEncoder());
                stream.Position = 0;
                var page = document.AddPage();
                using var gfx = XGraphics.FromPdfPage(page);
                // Each image is stretched to fill its whole new page, whatever the image's own
                // aspect ratio.
                gfx.DrawImage(XImage.FromStream(stream), 0, 0, page.Width.Point, page.Height.Point);
            }
            string path = File(name);
            document.Save(path);
            return path;
        }
    }
}
