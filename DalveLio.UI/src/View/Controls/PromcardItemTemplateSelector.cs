/*
 * Picks a template for string items that hold a URI: Video when the text contains ".mp4", Image
 * otherwise, and no template for null or empty input.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.View.Controls
{
    public class PromcardItemTemplateSelector : DataTemplateSelector
    {
        public System.Windows.DataTemplate Video { get; set; }
        public System.Windows.DataTemplate Image { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            // Items that are not strings also return null here, because the "as" cast yields null
            // and IsNullOrEmpty is true.
            if (item == null || string.IsNullOrEmpty(item as string))
            {
                return null;
            }

            // This constructor expects an absolute URI, so a relative or malformed string throws
            // UriFormatException.
            System.Uri uri = new System.Uri(item as string);
            if (uri.OriginalString.Contains(".mp4"))
            {
                return Video;
            }
            return Image;
        }
    }
}
