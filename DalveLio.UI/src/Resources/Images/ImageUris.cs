/*
 * Holds one packed-resource image URI, for code that needs a transparent placeholder image.
 */
using System;

namespace DalveLio.UI.Resources.Images;

internal static class ImageUris
{
    /// <summary>
    /// Transparent image
    /// </summary>
    public static readonly Uri Empty = new("/DalveLio.UI;component/Resources/Images/empty.png", UriKind.RelativeOrAbsolute);
}
