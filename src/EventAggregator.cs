using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace BelteVik
{
    /// <summary>
    /// One subscriber class, keyed by its full type name, with at most one handler per message
    /// type.
    /// </summary>
    internal class MsgRecord
    {
        /// <summary>
        /// The caller name
        /// </summary>
        public string Caller { get; set; }

        /// <summary>
        /// The callback functions the caller subscribed for one or multiple type of messages
        /// The handle MUST be cast to Action<T>
        /// Note: MESSAGE T MUST BE THE MAIN KEY
        /// </summary>
        public Dictionary<Type, object> Handles = new Dictionary<Type, object>();
    }

    public class EventAggregator
    {
        //message cache
        private List<MsgRecord> MsgsCache = new List<MsgRecord>();

        private EventAggregator() { }

        private static EventAggregator _instance = new EventAggregator(); 
        public static EventAggregator Instance { get { return _instance; } }

        /// <summary>
        /// Desubscribe a message by type from caller
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public void Desubscribe<T>()
        {
            // The subscriber is the class of the calling method. Any subscriptions made in the
            // same class share one record, so a second Subscribe<T> there replaces the first.
            StackFrame frame = new StackTrace().GetFrame(1);
            System.Reflection.MethodBase mb = frame.GetMethod();
            string caller = mb.ReflectedType.FullName;

            var msg = MsgsCache.FirstOrDefault(p => p.Caller.Equals(caller));
            if (null == msg) return;
            var key = typeof(T);
            if (msg.Handles.ContainsKey(key)) msg.Handles.Remove(typeof(T));
        }

        public void Raise<T>(T msg)
        {
            // Handlers are copied before any are called. A handler that subscribes during Raise
            // therefore does not receive the current message.
            var actions = new List<Action<T>>();
            foreach (var item in MsgsCache)
            {
                var handlers = from p in item.Handles where p.Key.Equals(typeof(T)) select (p.Value as Action<T>);
                actions.AddRange(handlers);
            }
            // Runs on the caller's thread in subscription order. An exception from one handler
            // stops the remaining ones. The list itself is not locked.
            foreach (Action<T> act in actions) { act.Invoke(msg); }
        }

        public void Subscribe<T>(Action<T> callback)
        {
            StackFrame frame = new StackTrace().GetFrame(1);
            System.Reflection.MethodBase mb = frame.GetMethod();
            string caller = mb.ReflectedType.FullName;

            var msg = MsgsCache.FirstOrDefault(p => p.Caller.Equals(caller));
            if(null == msg)
            {
                msg = new MsgRecord() { Caller = caller };
                MsgsCache.Add(msg); 
            }
            var key = typeof(T);
            // A repeat subscription for the same type from the same class replaces the handler
            // instead of adding one.
            if (msg.Handles.ContainsKey(key)) msg.Handles[key] = callback;
            else msg.Handles.Add(key, callback);
        }
    }
}
