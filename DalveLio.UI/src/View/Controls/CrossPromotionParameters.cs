/*
 * Holds an image link and two button labels for a cross-promotion prompt; no value is checked.
 */
using System;
using DalveLio.Hub;

namespace DalveLio.UI.View.Controls
{
    public class CrossPromotionParameters
    {
        public Uri PromotionImageLink { get; set; }
        public string CancelButtonText { get; set; }
        public string ContinueButtonText { get; set; }
    }
}
