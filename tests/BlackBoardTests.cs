/*
 * Checks the blackboard service from both ends: a connected client that subscribes to a bool key
 * must get a callback carrying key, token, old and new value, and none after unsubscribing, and
 * values of five types set through the service must each reach the in-process BlackBoard
 * subscriber of that type.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Agent.ServiceCore.BlackBoardService;
using Csis.Utilities.BlackBoard;
using Csis.Utilities.Configuration;
using Xunit;

namespace Agent.Service.Tests
{
    /// <summary>
    /// Joining the xUnit collection "hosts" keeps these tests from running in parallel with the
    /// other classes in that collection.
    /// </summary>
    [Collection("hosts")]
    public class BlackBoardTests
    {
        /// <summary>
        /// Each bool callback becomes one line of key name, token, old and new value separated by
        /// spaces, so the test matches it as a string.
        /// </summary>
        public class Client : Recorder, IBlackBoardServiceCallback
        {
            public void BoolSubscriptionItemChanged(BBKey bbkey, Guid idToken, ChangeType ct, bool old, bool value)
            {
                Add(bbkey + " " + idToken + " " + old + " " + value);
            }
        }

        [Fact]
        public void SubscribedClientHearsOfBoolValueUntilItUnsubscribes()
        {
            var client = new Client();
            var service = Hosts.Connect<IBlackBoardService>(client);
            var key = new BBKey("Scanner.AutoScan");
            var id = Guid.NewGuid();
            service.InitialiseConnection();
            service.SubscribeBool(key, id);

            service.SetBoolValue(key, true);
            // False is the old value: the key held no bool before, so the old value is bool's
            // default.
            Assert.Equal("Scanner.AutoScan " + id + " False True", client.WaitFor("Scanner.AutoScan"));

            service.Unsubscribe(id);
            service.SetBoolValue(key, false);
            // Setting false after Unsubscribe must record no further callback.
            Assert.Empty(client.Rest(1000));
        }

        [Fact]
        public void ValuesOfEachTypeReachInProcessSubscribersOfThatType()
        {
            var service = Hosts.Connect<IBlackBoardService>(new Client());
            var key = new BBKey("Typed");
            var seen = new List<object>();
            // These are five handlers on one key, one for each value type. The blackboard picks
            // subscribers by key and by value type, so each Set call below should reach exactly
            // one of them. The list's handler records the list joined as text.
            BlackBoard.Instance.SubscribeWithUnsubscribe(key, (BlackboardSubscriptionChanged<string>)((ct, old, value) => seen.Add(value)));
            BlackBoard.Instance.SubscribeWithUnsubscribe(key, (BlackboardSubscriptionChanged<int>)((ct, old, value) => seen.Add(value)));
            BlackBoard.Instance.SubscribeWithUnsubscribe(key, (BlackboardSubscriptionChanged<TimeSpan>)((ct, old, value) => seen.Add(value)));
            BlackBoard.Instance.SubscribeWithUnsubscribe(key, (BlackboardSubscriptionChanged<IPAddress>)((ct, old, value) => seen.Add(value)));
            BlackBoard.Instance.SubscribeWithUnsubscribe(key, (BlackboardSubscriptionChanged<ExceptionList>)((ct, old, value) => seen.Add(string.Join(",", value))));

            service.SetStringValue(key, "text");
            service.SetIntValue(key, 7);
            service.SetTimeSpanValue(key, TimeSpan.FromMinutes(5));
            service.SetIPAddressValue(key, IPAddress.Parse("10.1.2.3"));
            service.SetExceptionListValue(key, new ExceptionList { "a.exe", "b.exe" });

            // Each value must arrive once, in the order it was set.
            Assert.Equal(new object[] { "text", 7, TimeSpan.FromMinutes(5), IPAddress.Parse("10.1.2.3"), "a.exe,b.exe" }, seen);
        }
    }
}
