using System.Drawing;
using System.IO;
using Extensions;
using LibCalvevik;

namespace LibCalvevik
{
    public static class GenericBitmap
    {
        public static Bitmap CreateProfileImageBitmap(Bitmap bitmap)
        {
            int profileImageWidth = 90;
            int profileImageHeight = 56;

            // The 90x56 size matches the profile TGA header. Greyscale makes the red channel carry
            // the intensity that is written out.
            return bitmap.Resize(profileImageWidth, profileImageHeight).ConvertToGrayscale();
        }

        /// <summary>
        /// Converts TGA, JPG, BMP, and others into user readable images.
        /// If TGA, the logic will handle it appropriately and otherwise for
        /// other standard files, .FromFile will handle it.
        /// </summary>
        public static Bitmap GetBitmapFromFile(string fullPath)
        {
            Bitmap bitmap = null;

            if(Path.GetExtension(fullPath).EqualsNoCase(".tga"))
            {
                var tga = new TGA(fullPath);
                // Null when the TGA failed to parse.
                bitmap = tga.Image;
            }
            else
            {
                // GDI+ keeps the file open while the returned bitmap is alive.
                bitmap = (Bitmap)Image.FromFile(fullPath);
            }
            return bitmap;
        }
    }
}
