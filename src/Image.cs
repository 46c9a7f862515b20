/*
 * Holds an Android Bitmap decoded from a stream's bytes and releases it through Utils.SafeDispose
 * when the object is disposed. If BitmapFactory cannot decode the data, the bitmap field is null.
 */
using System.Linq;
using System.IO;
using Android.Graphics;

namespace LansaLin
{
    class Image : DisposableClass
    {
        public Bitmap bitmap;
        protected override void FreeRessources()
        {
            Utils.SafeDispose(ref bitmap);
        }

        /// <summary>
        /// ToArray copies the whole stream content regardless of the current position, and decoding
        /// uses default options.
        /// </summary>
        public static Image FromStream(MemoryStream ms)
        {
            byte[] data = ms.ToArray();
            BitmapFactory.Options opt = new BitmapFactory.Options();
            Bitmap bm = BitmapFactory.DecodeByteArray(data, 0, data.Length, opt);

            Image img = new Image();
            img.bitmap = bm;
            return img;
        }

    }
}
