/*
 * Holds one cached chat message, with its ID, time, text and sender fixed by the constructor.
 */
using System;

namespace ChatControl
{
    //A single cached chat message
    public class ChatMessage
    {
        /// <summary>
        /// Clients send back the highest ID they hold, and only messages with a larger ID are
        /// returned to them.
        /// </summary>
        public long MessageID;
        public DateTime MessageDateTime;
        public string MessageText;
        public string MessageSender;

        public ChatMessage(long MsgID, DateTime MsgDateTime, string MsgText, string MsgSender)
        {
            MessageID = MsgID;
            MessageDateTime = MsgDateTime;
            MessageText = MsgText;
            MessageSender = MsgSender;
        }
    }
}
