/*
 * Checks two library pieces with small local types: the event aggregator and the settings-page
 * base class. The event test collects deliveries in a BlockingCollection with timeouts, so it
 * passes whether the handlers run on the publishing thread or on another one. It also sorts the
 * two results, so their order doesn't matter.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ComponentModel.Composition;
using MimeMex.ReceiveTradeTask.Interface;
using MimeMex.ReceiveTradeTask.Interface.SettingComponent;
using Xunit;

namespace CommonAgent.Tests
{
    public class LibraryTests
    {
        public class Sender : IBaseComponent
        {
            public void Init(string file)
            {
            }
        }

        public class Trade
        {
            public string FlowNo { get; set; }
        }

        public class TradeEvent : CompositePresentationEvent<Sender, Trade>
        {
        }

        [ExportMetadata("MenuOrder", 3)]
        public class OrderedPage : ReceiveTradeSettings
        {
        }

        [ExportMetadata("MenuOrder", "last")]
        public class UnorderedPage : ReceiveTradeSettings
        {
        }

        /// <summary>
        /// Waits up to the given time for one delivery and gives null when none comes. The short
        /// 300 ms wait is used to show that no extra delivery follows.
        /// </summary>
        private static string Received(BlockingCollection<string> received, int milliseconds = 5000)
        {
            string item;
            return received.TryTake(out item, milliseconds) ? item : null;
        }

        [Fact]
        public void EventAggregatorKeepsOneEventPerTypeThatPublishesToEachSubscriberUntilUnsubscribed()
        {
            var events = new EventAggregator();
            var tradeEvent = events.GetEvent<TradeEvent>();
            // GetEvent must return the same instance for a type each time; otherwise subscribers
            // and publishers would not meet on one event.
            Assert.Same(tradeEvent, events.GetEvent<TradeEvent>());

            var sender = new Sender();
            var received = new BlockingCollection<string>();
            tradeEvent.Subscribe("a", (s, e) => received.Add("a " + e.FlowNo + (s == sender)));
            tradeEvent.Subscribe("b", (s, e) => received.Add("b " + e.FlowNo + (s == sender)));
            // A second subscription under key "a" must have no effect. After the publish, only "a
            // F1True" and "b F1True" may arrive, with nothing more within 300 ms, so the first
            // handler stays and "a again" never runs.
            tradeEvent.Subscribe("a", (s, e) => received.Add("a again"));

            tradeEvent.Publish(sender, new Trade { FlowNo = "F1" });
            Assert.Equal(new[] { "a F1True", "b F1True" }, new[] { Received(received), Received(received) }.OrderBy(o => o));
            Assert.Null(Received(received, 300));

            // Unsubscribing by key removes subscriber a, so F2 must reach only b.
            tradeEvent.Unsubscribe("a");
            tradeEvent.Publish(sender, new Trade { FlowNo = "F2" });
            Assert.Equal("b F2True", Received(received));
            Assert.Null(Received(received, 300));
        }

        [Fact]
        public void SettingsPageTakesItsMenuOrderFromMetadataOrLast()
        {
            Assert.Equal(3, new OrderedPage().MenuOrder);
            // A string MenuOrder such as "last" gives int.MaxValue, while the number 3 comes
            // through unchanged.
            Assert.Equal(int.MaxValue, new UnorderedPage().MenuOrder);
        }
    }
}
