/*
 * A concrete bubble cell for incoming messages. Each constructor forwards to the base cell and
 * then calls Initialize.
 */
using System;
using Foundation;
using UIKit;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under the name IncomingCell.
    /// </summary>
    [Register("IncomingCell")]
    public class TalvoNixIncomingCell : TalvoNixBubbleCell
    {
        public static readonly NSString CellId = new NSString("Incoming");

        public TalvoNixIncomingCell(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        public TalvoNixIncomingCell()
        {
            Initialize();
        }


        /// <summary>
        /// Exported so native initWithStyle:reuseIdentifier: creation reaches this subclass
        /// constructor.
        /// </summary>
        [Export("initWithStyle:reuseIdentifier:")]
        public TalvoNixIncomingCell(UITableViewCellStyle style, string reuseIdentifier) : base(style, reuseIdentifier)
        {
            Initialize();
        }




    }
}
