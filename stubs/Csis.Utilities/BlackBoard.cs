// Replacement for the maker's Csis.Utilities library, which can't be had: the blackboard, one store
// of values per process that notifies the subscribers of a key when its value is set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using log4net;

namespace Csis.Utilities.BlackBoard
{
    /// <summary>
    /// A blackboard key. The names come from the clients; keys with the same name are equal.
    /// </summary>
    [DataContract]
    public class BBKey
    {
        public BBKey(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as BBKey;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The kind of change a subscriber is told of: the key had no value yet, or its value changed.
    /// </summary>
    [DataContract]
    public enum ChangeType
    {
        [EnumMember]
        Added,

        [EnumMember]
        Changed
    }

    public delegate void BlackboardSubscriptionChanged<T>(ChangeType ct, T old, T value);

    /// <summary>
    /// Hands back a subscription, to end it with Unsubscribe.
    /// </summary>
    public class UnsubscribeKey
    {
        internal UnsubscribeKey(BBKey key, Type valueType, Delegate handler)
        {
            Key = key;
            ValueType = valueType;
            Handler = handler;
        }

        internal BBKey Key { get; private set; }
        internal Type ValueType { get; private set; }
        internal Delegate Handler { get; private set; }
    }

    public interface IBlackBoardBackend
    {
        void SetValue<T>(BBKey key, T value);
        UnsubscribeKey SubscribeWithUnsubscribe<T>(BBKey key, BlackboardSubscriptionChanged<T> handler);
        void Unsubscribe(UnsubscribeKey key);
    }

    public class BlackBoard : IBlackBoardBackend
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BlackBoard));

        public static readonly IBlackBoardBackend Instance = new BlackBoard();

        private readonly Dictionary<BBKey, object> values = new Dictionary<BBKey, object>();
        private readonly List<UnsubscribeKey> subscriptions = new List<UnsubscribeKey>();

        private BlackBoard()
        {
        }

        /// <summary>
        /// Stores the value, then calls each subscriber of the key and of the value's type with the
        /// old and the new value. A subscriber that throws is logged; the others are still called.
        /// </summary>
        public void SetValue<T>(BBKey key, T value)
        {
            T old = default(T);
            var ct = ChangeType.Added;
            List<UnsubscribeKey> subscribers;
            lock (values)
            {
                object stored;
                if (values.TryGetValue(key, out stored))
                {
                    ct = ChangeType.Changed;
                    if (stored is T)
                    {
                        old = (T)stored;
                    }
                }
                values[key] = value;
                subscribers = subscriptions.Where(s => s.Key.Equals(key) && s.ValueType == typeof(T)).ToList();
            }

            foreach (var subscriber in subscribers)
            {
                try
                {
                    ((BlackboardSubscriptionChanged<T>)subscriber.Handler)(ct, old, value);
                }
                catch (Exception ex)
                {
                    log.Error("Subscriber of " + key + " failed", ex);
                }
            }
        }

        public UnsubscribeKey SubscribeWithUnsubscribe<T>(BBKey key, BlackboardSubscriptionChanged<T> handler)
        {
            var unsubscribeKey = new UnsubscribeKey(key, typeof(T), handler);
            lock (values)
            {
                subscriptions.Add(unsubscribeKey);
            }
            return unsubscribeKey;
        }

        public void Unsubscribe(UnsubscribeKey key)
        {
            lock (values)
            {
                subscriptions.Remove(key);
            }
        }
    }
}
