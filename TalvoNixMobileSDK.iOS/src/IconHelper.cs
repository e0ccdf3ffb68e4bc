/*
 * Makes a button show an icon: its title becomes the given text drawn in the "Material Icons" font
 * at the standard label size, colored with the given color or, by default, the header font color.
 */
using UIKit;
namespace TalvoNix.Mobile.SDK
{
    public class IconHelper
    {
        public UIButton UseIconForButton(UIButton button, string iconText)
        {
            return UseIconForButton(button, iconText, TalvoNixConfigManagerUI.HeaderFontColor.ToUIColor());
        }

        public UIButton UseIconForButton(UIButton button, string iconText, UIColor fontColor)
        {



                button.SetTitle(iconText, UIControlState.Normal);
                button.TitleLabel.Font = UIFont.FromName("Material Icons", UIFont.LabelFontSize);
                button.SetTitleColor(fontColor, UIControlState.Normal);


               
          


            return button;

        }

    }
}
