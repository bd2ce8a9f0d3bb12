// Stand-in for Unity's image decoding (UnityEngine.ImageConversion.LoadImage): PNG and JPEG bytes are
// decoded through the StbImageSharp package; the texture takes the picture's size.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>False, and the texture unchanged, for bytes that are no PNG or JPEG picture.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            ImageResult picture;
            try
            {
                picture = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.width = picture.Width;
            tex.height = picture.Height;
            return true;
        }
    }
}
