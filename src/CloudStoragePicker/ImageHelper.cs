using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CloudStoragePicker
{
    public static class ImageHelper
    {
        const int PropertyTagExifDTOrig = 0x9003;

        /// <summary>The EXIF date taken of a picture; DateTime.MinValue when the file has none or is no picture.</summary>
        public static DateTime GetDateTakenFromImage(string path)
        {
            try
            {
                using (Stream stream = File.OpenRead(path))
                using (Image image = Image.FromStream(stream, false, false))
                {
                    var item = image.PropertyItems.FirstOrDefault(p => p.Id == PropertyTagExifDTOrig);
                    if (item != null && DateTime.TryParseExact(Encoding.ASCII.GetString(item.Value).TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taken))
                        return taken;
                }
            }
            catch (ArgumentException)
            {
            }
            return DateTime.MinValue;
        }
    }
}
