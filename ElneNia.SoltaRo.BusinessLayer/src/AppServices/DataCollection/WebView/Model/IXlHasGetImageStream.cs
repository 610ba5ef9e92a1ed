/*
 * Lets an item with a string Id return its image content as a Stream.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model
{
    public interface IXlHasGetImageStream
    {
        string Id { get; }

        Stream GetImageStream();
    }
}
