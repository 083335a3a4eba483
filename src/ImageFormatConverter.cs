using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class is used to convert images from one format to another e.g. PNG to JPG
    /// and vice versa
    /// </summary>
    public class ImageFormatConverter
    {
        /// <summary>
        /// Property represents the last error encountered if any errors were detected
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Method to handle conversion of supplied, correct image destination path
        /// </summary>
        /// <param name="originalFileNamePath">Source file to be converted to specified image format</param>
        /// <param name="newFileNamePath">Destination file name including path for converted file</param>
        /// <param name="format">Required image format to convert to e.g. ImageFormat.Jpeg</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool ConvertImageToNewFormat(string originalFileNamePath, string newFileNamePath, ImageFormat format)
        {
            // Returns false and stores the exception text in LastError, which is set only on
            // failure and not cleared on a later success.
            bool retVal = true;

            try
            {
                // The second argument turns on embedded colour-management data. The source file
                // stays locked until the using block disposes the image.
                using (Image image = System.Drawing.Image.FromFile(originalFileNamePath, true))
                {
                    image.Save(newFileNamePath, format);
                }
            }
            catch (Exception ex)
            {
                // The false argument means the text is only kept in LastError and is not logged.
                this.LastError = Util.ShowAllExceptions(ex, false); // don't log
                retVal = false;
            }

            return retVal;
        }
    }
}
