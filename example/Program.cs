/*
 * Loads the image named by the first argument, converts it to a padded byte array, cleans it in
 * place without a progress bar, and saves it to the second argument.
 */
using Legal.XImage;

namespace CleanPage
{
    // Cleans a scanned page: CleanPage.exe page.png cleaned.png
    static class Program
    {
        static void Main(string[] args)
        {
            var image = BitmapHelper.LoadImage(args[0]);
            int stride;
            var bytes = BitmapHelper.Bitmap2Array(image, out stride);
            DreamPhotography.ImagePrepare(null, ref bytes, stride, image.Width, image.Height);
            BitmapHelper.SaveImageFile(BitmapHelper.ToColorBitmap(bytes, image.Width, image.Height), args[1]);
        }
    }
}
