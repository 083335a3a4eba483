/*
 * Tests the image helpers on small solid-colour bitmaps saved to a temporary folder: format
 * conversion, reading an image's size, joining images across or down, resizing with the aspect
 * kept, JPEG quality, and writing an EXIF tag. MakeImage fills a bitmap with one colour and saves
 * it in the given format. Size reads the dimensions back through Util.GetImageHeightAndWidth,
 * asserts that the read succeeded, and returns them width first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class ImageTests
    {
        private static string MakeImage(string folder, string name, int width, int height, Color colour, ImageFormat format)
        {
            string path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(colour);
                bitmap.Save(path, format);
            }

            return path;
        }

        private static int[] Size(string path)
        {
            int height, width;
            Assert.True(Util.GetImageHeightAndWidth(path, out height, out width));
            // Util hands back height before width; they are swapped here to match the width-first
            // arrays in the assertions.
            return new[] { width, height };
        }

        [Fact]
        public void ConvertsMergesAndMeasuresImages()
        {
            string folder = LibraryFixture.NewFolder();
            string red = MakeImage(folder, "red.png", 40, 20, Color.Red, ImageFormat.Png);
            string blue = MakeImage(folder, "blue.png", 30, 10, Color.Blue, ImageFormat.Png);

            var converter = new ImageFormatConverter();
            string jpeg = Path.Combine(folder, "red.jpg");
            Assert.True(converter.ConvertImageToNewFormat(red, jpeg, ImageFormat.Jpeg));
            using (Image image = Image.FromFile(jpeg))
            {
                // The converted file is checked by its format Guid, which shows the bytes on disk
                // really are JPEG.
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            }

            Assert.Equal(new[] { 40, 20 }, Size(jpeg));
            // A missing source makes the conversion return false and leaves text in LastError.
            Assert.False(converter.ConvertImageToNewFormat(Path.Combine(folder, "missing.png"), jpeg, ImageFormat.Bmp));
            Assert.False(string.IsNullOrEmpty(converter.LastError));
            int h, w;
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "text");
            // A text file is not an image, so no size can be read from it.
            Assert.False(Util.GetImageHeightAndWidth(Path.Combine(folder, "notes.txt"), out h, out w));

            string across = Path.Combine(folder, "out", "across.png");
            // Passing false places the images side by side: the width is 40 + 30 = 70 and the
            // height is the taller 20. Column 39 is the last red column and column 40 the first
            // blue one. Below blue's 10 rows, at (45, 15), nothing is drawn, so alpha is 0. The
            // "out" folder does not exist beforehand and is created by the join.
            Assert.True(ImageMerge.JoinImages(new List<string> { red, blue }, across, ImageFormat.Png, false));
            Assert.Equal(new[] { 70, 20 }, Size(across));
            using (var merged = new Bitmap(across))
            {
                Assert.Equal(Color.Red.ToArgb(), merged.GetPixel(39, 5).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), merged.GetPixel(40, 5).ToArgb());
                Assert.Equal(0, merged.GetPixel(45, 15).A);
            }

            string down = Path.Combine(folder, "down.png");
            // Passing true stacks the images: the width is the wider 40 and the height is 20 + 10
            // = 30.
            Assert.True(ImageMerge.JoinImages(new List<string> { red, blue }, down, ImageFormat.Png, true));
            Assert.Equal(new[] { 40, 30 }, Size(down));
            // The join throws ArgumentException for a single image and for a missing file.
            Assert.Throws<ArgumentException>(() => ImageMerge.JoinImages(new List<string> { red }, down, ImageFormat.Png, true));
            Assert.Throws<ArgumentException>(() => ImageMerge.JoinImages(new List<string> { red, Path.Combine(folder, "missing.png") }, down, ImageFormat.Png, true));
        }

        [Fact]
        public void ResizesAJpegKeepingItsAspectAndTagsIt()
        {
            string folder = LibraryFixture.NewFolder();
            string jpeg = MakeImage(folder, "photo.jpg", 80, 40, Color.Green, ImageFormat.Jpeg);

            // A quality of 150 is clamped to 100. With only Width set, 80x40 scales by 20/80 to
            // 20x10.
            using (var resize = new ImageResize { FileNamePath = jpeg, Width = 20, QualityLevel = 150 })
            {
                Assert.Equal(100, resize.QualityLevel);
                resize.ResizedImage();
                string small = Path.Combine(folder, "small.jpg");
                resize.SaveOptimisedImage(small);
                Assert.Equal(new[] { 20, 10 }, Size(small));

                resize.UsePercentages = true;
                resize.Width = 0;
                // In percentages, a width of 0 with a height of 50 scales both sides by half:
                // 80x40 becomes 40x20.
                resize.Height = 50;
                resize.ResizedImage();
                Assert.Equal(new[] { 40, 20 }, new[] { resize.DestImage.Width, resize.DestImage.Height });

                // Both sizes set: the image fills the box's width and keeps its aspect.
                resize.UsePercentages = false;
                // Worked through: 60/80 = 0.75, so 80x40 becomes 60x30, which is taller than the
                // box's height of 20.
                resize.Width = 60;
                resize.Height = 20;
                resize.ResizedImage();
                Assert.Equal(new[] { 60, 30 }, new[] { resize.DestImage.Width, resize.DestImage.Height });
            }

            // Without a quality level a JPEG is saved at 75, not at 0.
            string[] saved = new[] { 75L, -1L }.Select(quality =>
            {
                using (var resize = new ImageResize { FileNamePath = jpeg, Width = 20 })
                {
                    if (quality >= 0)
                    {
                        resize.QualityLevel = quality;
                    }

                    resize.ResizedImage();
                    string path = Path.Combine(folder, "quality" + quality + ".jpg");
                    resize.SaveOptimisedImage(path);
                    return path;
                }
            }).ToArray();
            Assert.Equal(File.ReadAllBytes(saved[0]), File.ReadAllBytes(saved[1]));

            using (var bitmap = new Bitmap(jpeg))
            {
                // WriteEXIFTag reuses the image's first property item: give the image one, as a camera would.
                var make = (PropertyItem)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PropertyItem));
                make.Id = 0x010F;
                make.Type = 2;
                make.Value = System.Text.Encoding.ASCII.GetBytes("Camera\0");
                make.Len = make.Value.Length;
                bitmap.SetPropertyItem(make);
                ImageResize.WriteEXIFTag(bitmap, 0x010E, "A description");
                // The value equals the plain string, so the tag is written without a trailing
                // null.
                Assert.Equal("A description", System.Text.Encoding.ASCII.GetString(bitmap.GetPropertyItem(0x010E).Value));
            }
        }
    }
}
