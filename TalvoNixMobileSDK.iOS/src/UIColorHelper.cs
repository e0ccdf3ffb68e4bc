/*
 * Extension methods on (R, G, B) integer tuples: one turns a tuple into a UIColor, and one decides
 * from a weighted brightness whether the color is light.
 */
using UIKit;

namespace TalvoNix.Mobile.SDK
{
    public static class UIColorHelper
    {
        public static UIColor ToUIColor(this (int R, int G, int B) rgbTuple) =>
            UIColor.FromRGB(rgbTuple.R, rgbTuple.G, rgbTuple.B);

        /// <summary>
        /// Weighted sum with weights 299/587/114, scaled to 0–1, e.g. (0,0,255) gives 0.11 and
        /// (0,255,0) gives 0.59.
        /// </summary>
        public static bool IsLight(this (int R, int G, int B) rgbTuple)
        {
            double Threshold = 0.5;
            var result = (rgbTuple.R * 299 +
                      rgbTuple.G * 587 +
                      rgbTuple.B * 114) / 255000f;
            // Only values strictly above 0.5 count as light: (128,128,128) gives 0.502 and is
            // light, while (127,127,127) gives 0.498 and is not.
            return result > Threshold;
        }
    }
}
