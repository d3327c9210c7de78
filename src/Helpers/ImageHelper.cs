using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Collections.Generic;

namespace drarinex.shared.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// The cache key is the resource name alone. The same name looked up through a different
        /// type returns the bitmap cached first.
        /// </summary>
        static Dictionary<string, Image> imageCache = new Dictionary<string, Image>();

        /// <summary>
        /// The returned bitmap is the shared cached instance. The transparency change is therefore
        /// seen by every later caller of that name.
        /// </summary>
        public static Bitmap GetBitmapFromResource(Type type, string name, Color transparencyColor)
        {
            Bitmap bitmap = GetBitmapFromResource(type, name);
            bitmap.MakeTransparent(transparencyColor);
            return bitmap;
        }

        public static Bitmap GetBitmapFromResource(Type type, string name)
        {
            // do not want to create the same bitmap twice
            lock (imageCache)
                if (imageCache.ContainsKey(name))
                    return (Bitmap)imageCache[name];

            lock (imageCache)
            {
                Stream stream = type.Assembly.GetManifestResourceStream(name);
                // In GDI+ it is the caller's responsibility to dispose of the
                // stream when the image is constructed via the Image constructors,
                // but not from the From{whatever} static methods.
                // The caller must also keep the stream open for the lifetime of the image object. 
                Image image = Image.FromStream(stream);
                // Copying into a new Bitmap detaches the image from the stream, so the stream can
                // be closed here.
                Bitmap bitmap = new Bitmap(image);
                image.Dispose();
                stream.Close();

                // This second check covers another thread that cached the same name between the
                // two locks.
                if (!imageCache.ContainsKey(name))
                    imageCache.Add(name, bitmap);
                return bitmap;
            }
        }
    }
}
