/*
 * Splits a bitmap once, via BitmapPreparer, into two pixel arrays; NfcTransmitter sends the first
 * 5000 bytes of each half.
 */
using System.Drawing;

namespace PrinoVan.Service.Nfc
{
    public class NfcImage
    {
        public byte[] FirstHalfPixels { get; }

        public byte[] SecondHalfPixels { get; }

        public NfcImage(Bitmap bitmap)
        {
            BitmapPreparer.GetImageHalfs(bitmap, out byte[] firstHalf, out byte[] secondHalf);
            FirstHalfPixels = firstHalf;
            SecondHalfPixels = secondHalf;
        }
    }
}
