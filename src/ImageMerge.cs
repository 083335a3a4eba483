using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// Helper class to merge 2 images vertically or horizontally.
    /// </summary>
    public static class ImageMerge
    {
        /// <summary>
        /// Combine one image with a second
        /// </summary>
        /// <param name="inputFileNamePaths">The paths to the images that have to be joined</param>
        /// <param name="outputFileNamePath">The filename path to where the final image will be saved</param>
        /// <param name="outputFormat">The format to save the output image</param>
        /// <param name="tileVertically">True to tile top to bottom, false to tile side by side</param>
        /// <returns>True if ok</returns>
        public static bool JoinImages(List<string> inputFileNamePaths, string outputFileNamePath, ImageFormat outputFormat, bool tileVertically)
        {
            // Argument problems throw ArgumentException. False is returned only when the output
            // directory cannot be created.
            bool status = false;

            // Check we've been given the right parameters
            if (inputFileNamePaths.Count < 2)
            {
                throw new ArgumentException("Two files are the minimum requirement for this method.", "inputFileNamePaths");
            }

            if (String.IsNullOrEmpty(outputFileNamePath))
            {
                throw new ArgumentException("No output file name has been specified.", "outputFileNamePath");
            }

            // Check the input files exist
            foreach (string fileNamePath in inputFileNamePaths)
            {
                if (!File.Exists(fileNamePath))
                {
                    throw new ArgumentException(String.Format("File {0} doesn't exist.", fileNamePath), "inputFileNamePaths");
                }
            }

            // Check the output image format has been specified
            if (outputFormat == null)
            {
                throw new ArgumentException("The format of the output file has not been specified.", "outputFormat");
            }

            // Check the destination exists
            if (Util.CreateDirectoryIfRequired(Path.GetDirectoryName(outputFileNamePath)))
            {
                // Create a list wil all the input images
                List<Image> images = new List<Image>(inputFileNamePaths.Count);
                // Each Bitmap keeps its file open until disposal. If construction or drawing
                // throws, the bitmaps loaded so far are not disposed, because the Dispose call
                // below is only reached on success.
                inputFileNamePaths.ForEach(fileNamePath => images.Add(new Bitmap(fileNamePath)));

                // Set up the output image
                int totalSize;
                if (tileVertically)
                {
                    // When stacking vertically, the width is that of the widest image. Narrower
                    // images leave the space to their right blank. For example, widths 100 and 80
                    // give a 100-pixel-wide canvas.
                    totalSize = GetWidthOfWidestImage(images);
                }
                else
                {
                    totalSize = GetTotalWidthOfImages(images);
                }

                int totalHeight;
                if (tileVertically)
                {
                    totalHeight = GetTotalHeightOfImages(images);
                }
                else
                {
                    // When placing side by side, the height is that of the tallest image. For
                    // example, 100x50 and 80x70 give a 180x70 canvas.
                    totalHeight = GetHeightOfTallestImage(images);
                }

                // A Bitmap created without a pixel format is 32bpp ARGB. Uncovered areas stay
                // transparent, unless the output format has no alpha channel.
                using (Bitmap finalImage = new Bitmap(totalSize, totalHeight))
                {
                    // Join the images in a graphics object
                    using (Graphics graph = Graphics.FromImage(finalImage))
                    {
                        int offset = 0;

                        if (tileVertically)
                        {
                            foreach (Image image in images)
                            {
                                // Each image is drawn at its own pixel size, so a differing DPI
                                // setting cannot rescale it. The offset moves the next image past
                                // this one.
                                graph.DrawImage(image, new Rectangle(0, offset, image.Width, image.Height));
                                offset += image.Height;
                            }
                        }
                        else
                        {
                            foreach (Image image in images)
                            {
                                graph.DrawImage(image, new Rectangle(offset, 0, image.Width, image.Height));
                                offset += image.Width;
                            }
                        }

                        // Save the resulting image
                        finalImage.Save(outputFileNamePath, outputFormat);

                        // Clean up the original images
                        images.ForEach(image => image.Dispose());

                        status = true;
                    }
                }
            }

            return status;
        }

        #region Helper Methods

        /// <summary>
        /// Get the width of the widest image in a collection
        /// </summary>
        /// <param name="images">A collection of images</param>
        /// <returns>The width of the widest image</returns>
        private static int GetWidthOfWidestImage(List<Image> images)
        {
            int widestImageWidth = 0;

            foreach (Image image in images)
            {
                widestImageWidth = Math.Max(widestImageWidth, image.Width);
            }

            return widestImageWidth;
        }

        /// <summary>
        /// Get the height of the tallest image in a collection
        /// </summary>
        /// <param name="images">A collection of images</param>
        /// <returns>The height of the tallest image</returns>
        private static int GetHeightOfTallestImage(List<Image> images)
        {
            int tallestImageHeight = 0;

            foreach (Image image in images)
            {
                tallestImageHeight = Math.Max(tallestImageHeight, image.Height);
            }

            return tallestImageHeight;
        }

        /// <summary>
        /// Get the total width of a collection of images
        /// </summary>
        /// <param name="images">A collection of images</param>
        /// <returns>The width of a collection of images</returns>
        private static int GetTotalWidthOfImages(List<Image> images)
        {
            int totalWidth = 0;
            foreach (Image image in images)
            {
                totalWidth += image.Width;
            }

            return totalWidth;
        }

        /// <summary>
        /// Get the total height of a collection of images
        /// </summary>
        /// <param name="images">A collection of images</param>
        /// <returns>The height of a collection of images</returns>
        private static int GetTotalHeightOfImages(List<Image> images)
        {
            int totalHeight = 0;
            foreach (Image image in images)
            {
                totalHeight += image.Height;
            }

            return totalHeight;
        }

        #endregion
    }
}
