/*
 * Two ways to show an image: at its own size or fitted to the page.
 */
namespace PelsaTor.Forms
{
    public enum ImagePageMode
    {
        OriginalSize,
        FitToPage
    }
}
