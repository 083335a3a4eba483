using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class is used to resize an image.
    /// </summary>
    /// <remarks>
    /// It can resize based on an absolute height and width or a percentage of the original size.
    /// 
    /// The original image can be read via a path or set by passing in an existing
    /// .net Image object.
    /// 
    /// The resized image can be saved with the SaveOptimisedImage methods. It is 
    /// possible to specify an alternative quality setting when saving JPEG images.
    /// 
    /// </remarks>
    public class ImageResize : IDisposable
    {
        /// <value>The path of the image to resize.</value>
        public string FileNamePath
        {
            get
            {
                return imagePath;
            }
            set
            {
                imagePath = value;
            }
        }

        /// <value>
        /// The Image to resize.
        /// </value>
        public Image Image
        {
            get
            {
                return sourceImage;
            }
            set
            {
                sourceImage = value;
            }
        }

        /// <value>
        /// Whether aspect ratio should be preserved.
        /// </value>
        public bool PreserveAspectRatio
        {
            get
            {
                return useAspect;
            }
            set
            {
                useAspect = value;
            }
        }

        /// <value>
        /// Whether percentages or absolute heights should be used.
        /// </value>
        public bool UsePercentages
        {
            get
            {
                return usePercentage;
            }
            set
            {
                usePercentage = value;
            }
        }

        /// <value>
        /// The target width of the image.
        /// </value>
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }

        /// <value>
        /// The target height of the image.
        /// </value>
        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

        /// <value>
        /// Smoothing mode used.
        /// </value>
        public SmoothingMode Smoothing
        {
            get
            {
                return smoothing;
            }
            set
            {
                smoothing = value;
            }
        }

        /// <value>
        /// Interpolation mode used.
        /// </value>
        public InterpolationMode Interpolation
        {
            get
            {
                return interpolation;
            }
            set
            {
                interpolation = value;
            }
        }

        /// <value>
        /// Quality level of the resized image.
        /// </value>
        /// <remarks>
        /// The quality has a scale from 0 - 100 rather than 0 - 32.
        /// </remarks>
        public long QualityLevel
        {
            get
            {
                return qualityLevel;
            }
            set
            {
                // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
                if (value < 0) value = 0;
                if (value > 100) value = 100;

                qualityLevel = value;
            }
        }

        /// <value>
        /// Resized image.
        /// </value>
        public Bitmap DestImage
        {
            get
            {
                return destImage;
            }
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        public ImageResize()
        {
        }

        /// <summary>
        /// Performs the image resize.
        /// </summary>
        /// <param name="image">The image to resize.</param>
        private void ResizeBitmap(Image image)
        {
            double myHeight = Height;
            double myWidth = Width;

            // The source metadata is read here and later copied onto the new bitmap, so EXIF data
            // carries over to the resized image.
            System.Drawing.Imaging.PropertyItem[] propItems = image.PropertyItems;
            //Either Height and Width is a percentage or an absolute size.
            if (UsePercentages)
            {
                //Percentage based Width
                if (Width != 0)
                {
                    // This is a percent of the source size. An 800x600 image with Width 50 gives
                    // 400, and with aspect preserved a Height of 300.
                    myWidth = ((image.Width * Width) / 100);
                    if (PreserveAspectRatio == true)
                    {
                        myHeight = (myWidth * image.Height / image.Width);
                    }
                }

                //Percentage based Height
                if (Height != 0)
                {
                    // This runs after the width block, so when both percentages are set and aspect
                    // is preserved the height wins. An 800x600 image with Width 50 and Height 25
                    // gives 200x150.
                    myHeight = (image.Height * Height) / 100;
                    if (PreserveAspectRatio == true)
                    {
                        myWidth = (myHeight * image.Width / image.Height);
                    }
                }
            }
            else if (PreserveAspectRatio == true)
            {
                //Only Width set - calc height
                if (Width != 0 && Height == 0)
                {
                    // With only a width set, an 800x600 image with Width 400 gets Height 300.
                    myHeight = (Width / image.Width) * image.Height;
                }
                else if (Height != 0 && Width == 0)
                {
                    myWidth = (Height / image.Height) * image.Width;
                }
                else
                {
                    // With both bounds set, the image is scaled to cover the box without
                    // distortion. One side matches the box and the other may exceed it.
                    bool bIsHoriz = Width > Height;
                    bool bIsImageHoriz = image.Width > image.Height;

                    double bound1 = Width;
                    double bound2 = Height;

                    //if orientation does not equal orientation of image, flip
                    if(bIsImageHoriz!=bIsHoriz)
                    {
                        // A box whose orientation differs from the image is swapped, so a 300x500
                        // box on an 800x600 image is treated as 500x300.
                        bound1 = Height;
                        bound2 = Width;

                        // This matches the unswapped case, where myHeight already holds Height,
                        // the same value as bound2.
                        myHeight = bound2;
                    }

                    // The height is fitted first. A 500x300 box on an 800x600 image gives a width
                    // of 300/600*800 = 400.
                    myWidth = ((bound2 / image.Height) * image.Width);

                    //If the width is such that the image is cropped on the ends of the square, alter the size.
                    if(myWidth<bound1)
                    {
                        // That is narrower than the box, so the width is fitted instead: 500 wide
                        // and 500/800*600 = 375 high.
                        myWidth=bound1;
                        myHeight = (bound1/image.Width) * image.Height;
                    }
                }
            }

            // Each call replaces the previous result, and any DestImage reference taken earlier is
            // disposed here.
            if (destImage != null)
            {
                destImage.Dispose();
                destImage = null;
            }

            if (graphics != null)
            {
                graphics.Dispose();
                graphics = null;
            }

            //Create a new Bitmap and draw the original image on it.
            using (destImage = new Bitmap((int)myWidth, (int)myHeight))
            {
                using (graphics = Graphics.FromImage(destImage))
                {
                    graphics.SmoothingMode = Smoothing;

                    graphics.InterpolationMode = Interpolation;
                    foreach (PropertyItem propItem in propItems)
                    {
                        destImage.SetPropertyItem(propItem);
                    }

                    // This stretches the whole source onto the whole destination, whose size was
                    // truncated to int, so 533.3 becomes 533. The using statement keeps its own
                    // reference to the first bitmap, so the end of the block disposes that one
                    // while destImage keeps the clone.
                    graphics.DrawImage(image, 0, 0, destImage.Width, destImage.Height);

                    //This assignment is needed because the 2nd using statement will not allow you to disponse of the Bitmap.
                    destImage = (Bitmap)destImage.Clone();
                }
            }
        }

        /// <summary>
        /// Creates the resized image based on the image properties.
        /// </summary>
        public virtual void ResizedImage()
        {
            //If there is any path information, then the image is 
            //loaded into memory
            if (!string.IsNullOrEmpty(imagePath))
            {
                // A path takes precedence over an image set through the Image property, and that
                // image is disposed and replaced by the file contents.
                if (sourceImage != null)
                {
                    sourceImage.Dispose();
                    sourceImage = null;
                }

                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    //Create the .net Image object from a copy that stays open as long as the image.
                    MemoryStream imageStream = new MemoryStream();
                    // Image.FromStream needs its stream for the whole life of the image, so the
                    // data is copied into a memory stream that outlives the file stream.
                    fs.CopyTo(imageStream);
                    sourceImage = Image.FromStream(imageStream);

                    TraceIt.Singleton.LogVerbose("Original image dimensions: Width {0}, Height {1}, File Name {2}", sourceImage.Size.Width, sourceImage.Size.Height, imagePath);

                    //Perfom the resize.
                    ResizeBitmap(sourceImage);

                    fs.Close();
                }
            }
            else
            {
                // With neither a path nor an image set, nothing happens and DestImage keeps its
                // previous value.
                if (sourceImage != null)
                {
                    //Perfom the resize.
                    ResizeBitmap(sourceImage);
                }
            }
        }

        /// <summary>
        /// Saves the resized image.
        /// </summary>
        /// <param name="fileName">The name of the file to save it as.
        /// The extension of the file is also used to determine the 
        /// type of encoding format to use in the saved image.</param>
        public void SaveOptimisedImage(string fileName)
        {
            // The image is saved in the format the source was loaded in.
            SaveOptimisedImage(fileName, sourceImage.RawFormat);
        }

       
        /// <summary>
        /// Saves the resized image.
        /// </summary>
        /// <param name="fileName">The name of the file to save it as.</param>
        /// <param name="format">The image format to save the image as.</param>
        public void SaveOptimisedImage(string fileName, ImageFormat format)
        {
            // Nothing is written until a resize has produced DestImage, or when no file name is
            // given.
            if ((DestImage != null) && (!string.IsNullOrEmpty(fileName)))
            {
                ImageCodecInfo ici = GetEncoder(format);
                EncoderParameters ep = new EncoderParameters(1);
                // This is the clamped 0 to 100 quality, 75 by default.
                EncoderParameter eparam = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualityLevel);
                ep.Param[0] = eparam;
                DestImage.Save(fileName, ici, ep);
            }
        }
        
        /// <summary>
        /// Gets an ImageCodecInfo object that represents the 
        /// image ecnoder for a specified image format.
        /// </summary>
        /// <param name="format">The image format to fetch the encoder 
        /// for.</param>
        /// <returns>An ImageCodecInfo object representing the encoder
        /// for the specified encoder.</returns>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                // Codecs are matched by format GUID, and null is returned when none matches.
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Write out EXIF tags
        /// </summary>
        /// <param name="Bitmap"></param>
        /// <param name="TagNumber"></param>
        /// <param name="TagText"></param>
        public static void WriteEXIFTag(Bitmap Bitmap, int TagNumber, string TagText)
        {

            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            System.Text.Encoder enc = ascii.GetEncoder();

            // turn string into byte array
            Char[] chars = TagText.ToCharArray();
            // The encoder is flushed so the whole string is encoded. ASCII turns characters
            // outside its range into '?'.
            int toEncode = enc.GetByteCount(chars, 0, chars.Length, true);
            byte[] bstr = new byte[toEncode];
            enc.GetBytes(chars, 0, chars.Length, bstr, 0, true);

            // create property
            if (Bitmap.PropertyItems != null && Bitmap.PropertyItems.Length > 0)
            {
                // PropertyItem has no public constructor, so an existing item is reused as a
                // template. A bitmap without any property items gets no tag at all.
                System.Drawing.Imaging.PropertyItem prop = Bitmap.PropertyItems[0];
                prop.Id = TagNumber;
                // Type 2 is the EXIF ASCII string type.
                prop.Type = 2;
                prop.Len = bstr.Length;
                prop.Value = bstr;

                //add property to our image
                Bitmap.SetPropertyItem(prop);
            }
        }
        

        #region IDisposable Members

        private bool disposed;

        /// <summary>
        /// Destructor - dispose of any resources if available.
        /// </summary>
        ~ImageResize()
        {
            // From the finalizer only the disposed flag is set, and managed objects are left
            // alone.
            Dispose(false);
        }

        /// <summary>
        /// Dispose of this object's resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

       
        /// <summary>
        /// Dispose of this object's resources.
        /// </summary>
        /// <param name="disposeManagedResources">true if disposing and false if disposed.</param>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            // Process only if mananged and unmanaged resources have 
            // not been disposed of.
            if (disposed == false)
            {
                // The disposed flag makes any later call do nothing.
                if (disposeManagedResources)
                {
                    // dispose managed resources
                    if (DestImage != null)
                    {
                        DestImage.Dispose();
                        destImage = null;
                    }

                    if (graphics != null)
                    {
                        graphics.Dispose();
                        graphics = null;
                    }

                    if (sourceImage != null)
                    {
                        sourceImage.Dispose();
                        sourceImage = null;
                    }

                }

                disposed = true;
            }
        }

        #endregion

        //Fields

        private double width;
        private double height;
        private bool usePercentage;
        private string imagePath;
        private Image sourceImage;
        private Bitmap destImage;
        private Graphics graphics;
        private InterpolationMode interpolation;
        private long qualityLevel = 75;
        private bool useAspect = true;
        private SmoothingMode smoothing = SmoothingMode.HighSpeed;

    }//end of ImageResize
}
