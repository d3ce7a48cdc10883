/*
 * Picks the Video template for a Uri item whose original text contains ".mp4", and the Image
 * template for every other item.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.View.Controls
{
    public class GalleryItemTemplateSelector : DataTemplateSelector
    {
        public System.Windows.DataTemplate Video { get; set; }
        public System.Windows.DataTemplate Image { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            System.Uri uri = item as System.Uri;

            // Items that are not Uri objects, including null and plain strings, fall back to the
            // Image template.
            if (uri == null)
            {
                return Image;
            }

            // The match is a case-sensitive substring test: "clip.MP4" gets Image, while
            // "a.mp4x/page" gets Video.
            if (uri.OriginalString.Contains(".mp4"))
            {
                return Video; ;
            }
            return Image;
        }
    }
}
