/*
 * A concrete bubble cell for outgoing messages. Each constructor forwards to the base cell and
 * then calls Initialize.
 */
using System;
using Foundation;
using UIKit;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// Registers the class with the Objective-C runtime under the name OutgoingCell.
    /// </summary>
    [Register("OutgoingCell")]
    public class TalvoNixOutgoingCell : TalvoNixBubbleCell
    {
        public static readonly NSString CellId = new NSString("Outgoing");


        public TalvoNixOutgoingCell(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        public TalvoNixOutgoingCell()
        {
            Initialize();
        }

        /// <summary>
        /// Exported so native initWithStyle:reuseIdentifier: creation reaches this subclass
        /// constructor.
        /// </summary>
        [Export("initWithStyle:reuseIdentifier:")]
        public TalvoNixOutgoingCell(UITableViewCellStyle style, string reuseIdentifier) : base(style, reuseIdentifier)
        {
            Initialize();
        }


    }
}
