using System;
using System.Collections.Generic;
using Foundation;
using UIKit;

namespace TalvoNix.Mobile.SDK
{
    /// <summary>
    /// One row a message, over the list it is given. The first message of a run of one Type is
    /// flagged, so its cell pads it from the run before.
    /// </summary>
    public class ChatSource : UITableViewSource
    {
        private readonly List<TalvoNixMessage> _messages;

        public ChatSource(List<TalvoNixMessage> messages)
        {
            _messages = messages;
        }

        public override nint RowsInSection(UITableView tableview, nint section)
        {
            return _messages.Count;
        }

        public override UITableViewCell GetCell(UITableView tableView, NSIndexPath indexPath)
        {
            var message = _messages[(int)indexPath.Row];
            var cell = (TalvoNixBubbleCell)tableView.DequeueReusableCell(message.Type == TalvoNixMessageType.Outgoing ? TalvoNixOutgoingCell.CellId : TalvoNixIncomingCell.CellId, indexPath);
            message.IsFirstMessage = indexPath.Row == 0 || _messages[(int)indexPath.Row - 1].Type != message.Type;
            cell.Message = message;
            return cell;
        }
    }
}
