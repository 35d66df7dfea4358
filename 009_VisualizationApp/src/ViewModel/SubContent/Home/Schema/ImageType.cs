namespace Visualization.App.ViewModel.SubContent.Home.Schema
{
    /// <summary>
    /// The format of a schema page's background image, or None without one.
    /// </summary>
    internal enum ImageType
    {
        None,
        Svg,
        Jpeg,
        Png,
        Bitmap,
        Gif
    }
}
