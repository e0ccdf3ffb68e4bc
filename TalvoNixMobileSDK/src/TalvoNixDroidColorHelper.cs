/*
 * Turns an (r, g, b) tuple into an opaque Android Color through Color.Rgb.
 */
using Android.Graphics;

namespace TalvoNix.Mobile.SDK
{
    public class TalvoNixDroidColorHelper
    {      

        public Android.Graphics.Color ConvertColor((int r,int g,int b) colorTuple)
        {
            return Color.Rgb(colorTuple.r, colorTuple.g, colorTuple.b);            
        }
    }
}
