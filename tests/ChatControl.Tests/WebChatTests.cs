/*
 * Checks the chat control end to end against the shared Host: first the rendered markup and
 * script, then callback replies shaped as id||html~~. Every test shares one server and its message
 * queues, so each test uses its own topic on Test.aspx. Only SendAndReceive uses Default.aspx, and
 * it expects its first message to get id 1.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace ChatControl.Tests
{
    [Collection("host")]
    public class WebChatTests
    {
        readonly Host _host;

        public WebChatTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void ControlShowsOnPage()
        {
            string page = _host.Get("Default.aspx?user=alice");
            Assert.Contains("id=\"WebChat1_chatpanel\"", page);
            Assert.Contains("id=\"WebChat1_chattextbox\"", page);
            Assert.Contains("id=\"WebChat1_button\"", page);
            Assert.Contains("height:200px;width:350px;", page);
            Assert.Contains("getElementById('WebChat1_chatpanel')", page);
            // Default.aspx renders 2000 here, while Test.aspx renders 5000 below.
            Assert.Contains("}, 2000);", page);
            Assert.Contains("document.getElementById('WebChat1_chattextbox').focus();", page);
            Assert.Contains("ChatEnter();", page);

            page = _host.Get("Test.aspx");
            Assert.Contains("getElementById('Chat2_chatpanel')", page);
            Assert.Contains("}, 5000);", page);
            Assert.DoesNotContain(".focus();", page);
        }

        [Fact]
        public void SendAndReceive()
        {
            // The user name "a<l>" arrives URL-encoded. The reply HTML-encodes both the name and
            // the text, and it trims the spaces around the text.
            Assert.Equal("1||<b><i>a&lt;l&gt;</i></b>: hi &lt;b&gt;~~", _host.Callback("Default.aspx?user=a%3Cl%3E", "WebChat1", 0, " hi <b> "));
            // Nothing is newer than id 1. The empty text adds no entry, because the next reply
            // shows bob's message as id 2.
            Assert.Equal("", _host.Callback("Default.aspx?user=bob", "WebChat1", 1, ""));
            Assert.Equal("1||<b><i>a&lt;l&gt;</i></b>: hi &lt;b&gt;~~2||<b><i>bob</i></b>: yo~~", _host.Callback("Default.aspx?user=bob", "WebChat1", 0, "yo"));

            // Polls read a topic's queue while other users' sends change it.
            const string page = "Test.aspx?user=ann&topic=t1&keep=1000";
            // keep=1000 has room for all 401 possible entries, so entry 1 stays at the head.
            _host.Callback(page, "Chat2", 0, "first");
            var replies = new ConcurrentQueue<string>();
            var users = new List<Thread>();
            for (int n = 0; n < 8; n++)
            {
                // Even-numbered threads send "more" and odd-numbered ones only poll. Because text
                // is declared inside the loop, each lambda captures its own value.
                string text = n % 2 == 0 ? "more" : "";
                users.Add(new Thread(() => { for (int i = 0; i < 100; i++) replies.Enqueue(_host.Callback(page, "Chat2", 0, text)); }));
            }
            users.ForEach(t => t.Start());
            users.ForEach(t => t.Join());
            // All 800 replies must still begin at entry 1 while other threads append to the queue.
            Assert.All(replies, r => Assert.StartsWith("1||", r));
        }

        [Fact]
        public void TopicsAreApart()
        {
            Assert.Equal("1||<b><i>ann</i></b>: one~~", _host.Callback("Test.aspx?user=ann&topic=t3a", "Chat2", 0, "one"));
            Assert.Equal("", _host.Callback("Test.aspx?user=ben&topic=t3b", "Chat2", 0, ""));
        }

        [Fact]
        public void HistoryDropsOldest()
        {
            foreach (string text in new[] { "one", "two", "three" })
                _host.Callback("Test.aspx?user=ann&topic=t4", "Chat2", 0, text);
            // Without keep, Test.aspx returns only the newest two entries here.
            Assert.Equal("2||<b><i>ann</i></b>: two~~3||<b><i>ann</i></b>: three~~", _host.Callback("Test.aspx?user=ben&topic=t4", "Chat2", 0, ""));
        }

        [Fact]
        public void ChatterRewritesText()
        {
            _host.Callback("Test.aspx?user=ann&topic=t5", "Chat2", 0, "darn it");
            Assert.Equal("1||<b><i>ann</i></b>: **** it~~", _host.Callback("Test.aspx?user=ben&topic=t5", "Chat2", 0, ""));
        }
    }
}
