using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;

namespace ChatControl 
{

    //ToolboxData() specifies HTML that will be inserted when dragged on a web form  {0}=Control Name
    [System.Web.UI.ToolboxData("<{0}:WebChat runat=server></{0}:WebChat>")]
    [System.ComponentModel.DefaultProperty("Text")]
    public class WebChat : WebControl, ICallbackEventHandler, System.Web.UI.INamingContainer
    {
        //QUEUE OF CHAT MESSAGES
        private Queue<ChatMessage> _Messages;
        /// <summary>
        /// Highest message ID the client reported on its last callback; only newer messages are
        /// sent back.
        /// </summary>
        private long _LastMsgID;

        //Chat Area
        private Panel _pnl;
        //Chat Input
        private TextBox _txt;

        //Defaults
        private int _HistoryCapacity; //Max #messages kept
        private bool _GetFocus;
        /// <summary>
        /// Polling period in whole seconds; as a Byte it tops out at 255, giving 255000 ms in the
        /// script.
        /// </summary>
        private Byte _CallBackInterval; //seconds

        //CUSTOM EVENT
        public delegate void ChatterEventHandler(ref string ChatText);
        /// <summary>
        /// Handlers get the text already HTML-encoded and may replace it; whatever they leave is
        /// stored as markup.
        /// </summary>
        public event ChatterEventHandler Chatter;

        //Public

        public WebChat() : base()
        {
            // Child IDs and scripts depend on this.ID, which is only final once the control is on
            // the page, so setup waits for Load.
            this.Load += WebChat_Load;

            //Initial cached messages
            _LastMsgID = 0L;

            //Default values
            _pnl = new Panel();
            _txt = new TextBox();
            // Oldest messages are dropped once a topic's queue grows past this many.
            _HistoryCapacity = 10;
            _GetFocus = true;
            _CallBackInterval = 2; //2 seconds

            this.Width = new Unit(350, UnitType.Pixel); //Default size
            this.Height = new Unit(200, UnitType.Pixel);

        }

        [System.ComponentModel.Category("Behavior"), System.ComponentModel.Bindable(true), System.ComponentModel.Localizable(true), System.ComponentModel.DefaultValue(10), System.ComponentModel.Description("The number of chat messages will be cached in application state")]
        public int HistoryCapacity
        {
            get { return _HistoryCapacity; }
            set
            {
                //Minimum 1
                if (value < 1 ) value = 1;
                _HistoryCapacity = value;
            }
        }

        [System.ComponentModel.Category("Behavior"), System.ComponentModel.Bindable(true), System.ComponentModel.Localizable(true), System.ComponentModel.DefaultValue(true), System.ComponentModel.Description("Sets or gets whether this control should receive focus upon page load")]
        public bool InitialFocus
        {
            get { return _GetFocus; }
            set { _GetFocus = value; }
        }

        [System.ComponentModel.Category("Behavior"), System.ComponentModel.Bindable(true), System.ComponentModel.Localizable(true), System.ComponentModel.DefaultValue(typeof(Byte), "2"), System.ComponentModel.Description("The number of seconds between chat update requests")]
        public Byte CallBackInterval
        {
            get { return _CallBackInterval; }
            set
            {
                // Zero would make the script poll continuously, so it is raised to 1 second.
                if (value < 1) value = 1;
                _CallBackInterval = value;
            }
        }

        //User name
        [System.ComponentModel.Category("Appearance"), System.ComponentModel.Bindable(true), System.ComponentModel.Browsable(false), System.ComponentModel.Localizable(true), System.ComponentModel.DefaultValue("Anonymous"), System.ComponentModel.Description("Sets or gets the name of the user that's chatting in this instance of the control")]
        public string UserName
        {
            // Falls back to "Anonymous" when nothing is in view state.
            get { return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(ViewState["UserName"]) ?? "Anonymous"; }
            set { ViewState["UserName"] = value; }
        }

        [System.ComponentModel.Category("Behavior"), System.ComponentModel.Bindable(true), System.ComponentModel.Localizable(true), System.ComponentModel.DefaultValue("general"), System.ComponentModel.Description("Sets or gets the the conversation topic with which this instance of the control is associated")]
        public string ChatTopic
        {
            // The topic names the application-state key, so every control with the same topic
            // shares one queue.
            get { return Microsoft.VisualBasic.CompilerServices.Conversions.ToString(ViewState["ChatTopic"]) ?? "general"; }
            set { ViewState["ChatTopic"] = value; }
        }
        protected override void RenderContents(HtmlTextWriter output)
        {
            Button btn;

            Table outertbl = new Table();
            outertbl.Height = this.Height;
            outertbl.Width = this.Width;
            outertbl.ToolTip = this.ToolTip;
            outertbl.Style.Add("overflow", "scroll");
            outertbl.Style.Add("position", "absolute");

            TableCell cel;
            TableRow tr;

            TableCell cspan = new TableCell();
            cspan.Height = new Unit(95, UnitType.Percentage);
            cspan.ColumnSpan = 2;
            tr = new TableRow();
            tr.Cells.Add(cspan);
            outertbl.Rows.Add(tr);

            _pnl.Width = new Unit(99, UnitType.Percentage);
            _pnl.Height = new Unit(100, UnitType.Percentage);
            _pnl.BorderStyle = BorderStyle.Solid;
            _pnl.BorderWidth = new Unit(1, UnitType.Pixel);
            _pnl.Style.Add(HtmlTextWriterStyle.Overflow, "scroll");
            cspan.Controls.Add(_pnl);

            tr = new TableRow();
            outertbl.Rows.Add(tr);

            cel = new TableCell();
            cel.Width = new Unit(95, UnitType.Percentage);

            tr.Cells.Add(cel);
            btn = new Button();
            btn.ID = this.ID + "_button";
            btn.UseSubmitBehavior = false;
            btn.Text = "Send";
            _txt.Width = new Unit(99, UnitType.Percentage);
            _txt.BorderColor = System.Drawing.Color.Black;
            _txt.BorderWidth = new Unit(1, UnitType.Pixel);

            _txt.Attributes["autocomplete"] = "off"; //Turn off auto completion
            // Enter clicks Send and returns false so the browser does not submit the form.
            _txt.Attributes["onkeydown"] = "if ((event.keyCode == 13)) {document.getElementById('" + btn.ClientID + "').click();return false;} else return true;";
            // '|' and '~' are blocked because they delimit fields in the callback argument and in
            // the reply.
            _txt.Attributes["onkeypress"] = "if (event.keyCode==124 || event.keyCode==126) event.keyCode=0;";//No "|" or "~"
            cel.Controls.Add(_txt);
            cel = new TableCell();
            cel.Controls.Add(btn);
            tr.Cells.Add(cel);

            // Sending goes through the client callback, not a postback, which keeps the page from
            // reloading.
            btn.Attributes["OnClick"] = "DoChatCallBack(document.getElementById('" + _txt.ClientID + "'));"; 
            outertbl.RenderControl(output);
        }//RenderContents

        private void WebChat_Load(object sender, EventArgs e)
        {
            //Child control IDs are derived from the control ID

            _pnl.ID = this.ID + "_chatpanel";
            _txt.ID = this.ID + "_chattextbox";

            if (Visible)
            {
                //Modified callback code
                string callback;

                // The script resource is written for an ID of "WebChat1"; every occurrence is
                // renamed to this control's ID.
                callback = My.Resources.Resources.Callback.Replace("WebChat1",this.ID);
                // The script resource is written for a 2000 ms interval, so it is only rewritten
                // when the interval differs. For example, 5 seconds gives "5000".
                if (CallBackInterval != 2)
                {
                    //Edit JS to update interval
                    callback = callback.Replace("2000", System.Convert.ToString(CallBackInterval * 1000));
                }
                // Registration is keyed by type and key, so with several controls on a page only
                // the first one's script is emitted.
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "CalledBack", callback, true);

                //Actuallly make the causal calls - this function is also modified to suit users cureent id (dynamic)
                StringBuilder cb = new StringBuilder();
                cb.Append(System.Environment.NewLine);
                cb.Append("function DoChatCallBack(txt)");
                cb.Append(System.Environment.NewLine);
                cb.Append("{");
                cb.Append("var msg = ''; if (txt != null) msg=txt.value; "); //Text from txt is server side code 
                cb.Append(System.Environment.NewLine);
                // The argument is sent as "lastID||text". The client variable WebChatMaxMsgID
                // holds the highest ID it has received.
                cb.Append(Page.ClientScript.GetCallbackEventReference(this, "WebChatMaxMsgID + '||' + msg", "CalledBack", "ErrCalledBack"));
                cb.Append(";");
                cb.Append(System.Environment.NewLine);
                cb.Append("if (txt != null) txt.value='';");
                cb.Append(System.Environment.NewLine);
                cb.Append("}");

                string cbfunc = cb.ToString();
                Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "DoChatCallBack", cbfunc, true);

                //Set intial focus
                if (InitialFocus && Enabled)
                    Page.ClientScript.RegisterStartupScript(this.GetType(), "ChatFocus", "document.getElementById('" + _txt.ClientID + "').focus();", true);

                // Starts the polling loop defined in the script resource once the page has loaded.
                Page.ClientScript.RegisterStartupScript(this.GetType(), "ChatEnter", "ChatEnter();", true);
            }
        }//WebChat_Load

        public void RaiseCallbackEvent(string eventArgument)
        {
            System.Diagnostics.Debug.WriteLine("Callback " + System.DateTime.Now.ToLongTimeString());
            // This splits on each '|' character, not on the "||" pair. "5||hi" gives ["5", "",
            // "hi"], so the text is at index 2 and anything after a further '|' is dropped.
            string[] parsedArguments = eventArgument.Split("||".ToCharArray());
            _LastMsgID = Convert.ToInt64(parsedArguments[0]);
            // The text is encoded before the Chatter event and before storage, so user-typed
            // markup shows as text.
            eventArgument = System.Web.HttpUtility.HtmlEncode(parsedArguments[2].Trim());

            // An empty text is a plain poll; it raises no event and stores nothing.
            if (eventArgument.Length > 0)
            {
                //Fire custom event that may change the chat text
                ChatterEventHandler ev = Chatter;
                if (ev != null) ev(ref eventArgument);
            }

            //Items we want for messages
            //Message ID
            //Date and Time of message
            //Username
            //Message itself

            string MsgText;
            // The user name is encoded separately because it is placed outside the encoded message
            // text.
            MsgText = "<b><i>" + System.Web.HttpUtility.HtmlEncode(this.UserName) + "</i></b>: " + eventArgument;
            string conversationKey = "WebChat_Conversation_" + this.ChatTopic;

            // The null check and the store share one lock, so two first callbacks for one topic
            // cannot each create a queue.
            Context.Application.Lock();
            if (Context.Application[conversationKey] == null)
            {
                // Initialize the queue object and cache collection
                System.Diagnostics.Debug.WriteLine("Creating new queue");
                _Messages = new Queue<ChatMessage>();
                // Create a new cached entry
                if (!(eventArgument.Trim().Length == 0))
                {
                    ChatMessage cm = new ChatMessage(1, DateTime.Now, MsgText, UserName);
                    _Messages.Enqueue(cm);
                }

                Context.Application[conversationKey] = _Messages;
                // MAX is set to 1 even if the first call stored nothing, so the next message then
                // gets ID 2.
                Context.Application[conversationKey + "_MAX"] = 1;
            }
            else
            {
                // Use the cached enrty
                // The read, the ID increment and the enqueue all stay under one lock so concurrent
                // senders cannot reuse an ID.
                _Messages = (Queue<ChatMessage>)Context.Application[conversationKey];

                if (!(eventArgument.Trim().Length == 0))
                {
                    // The new ID is the topic's highest ID plus one; with MAX at 7 the new message
                    // gets 8.
                    long tmpMsgID = Convert.ToInt64(Context.Application[conversationKey + "_MAX"]) + 1;
                    //ID auto-increments
                    ChatMessage cm = new ChatMessage(tmpMsgID, DateTime.Now, MsgText, UserName);

                    Context.Application[conversationKey + "_MAX"] = tmpMsgID;

                    _Messages.Enqueue(cm);

                    //Remove chat messages that are too old
                    if (_Messages.Count > _HistoryCapacity)
                    {
                        _Messages.Dequeue();
                    }
                }
                Context.Application[conversationKey] = _Messages;
            }
            Context.Application.UnLock();
        }

        public string GetCallbackResult()
        {
            // Collect the cached messages newer than the client's last message ID

            // StringBuilder is better in a production environment than string concatenation
            StringBuilder sb = new StringBuilder();
            // The shared queue is enumerated under the application lock, as other users' callbacks
            // change it.
            Context.Application.Lock();
            foreach (ChatMessage m in _Messages)
            {
                // A client that reports 0 receives every message still held.
                if (m.MessageID > _LastMsgID)
                {
                    // The reply has the form "id||text~~" for each message, or an empty string
                    // when there is nothing new.
                    sb.Append(m.MessageID.ToString());
                    sb.Append("||");
                    sb.Append(m.MessageText);
                    sb.Append("~~");
                }
            }
            Context.Application.UnLock();

            // Return the list of IDs and messages (If any)
            return sb.ToString();
        }
    }//WebChat
}
