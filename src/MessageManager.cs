/*
 * Keeps the registered Messages in CollectionBase's list and broadcasts values to them. The
 * one-argument Post calls every message at once, on the caller's thread, whatever its action name.
 * The two-argument Post queues a pass over the list on the WPF dispatcher at Background priority
 * and calls only the messages whose action matches. It does nothing when no Application exists.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Threading;

namespace DataRecover
{
    public class MessageManager : CollectionBase
    {
        public void Register(Message message)
        {
            List.Add(message);
        }
        public void UnRegister(Message message)
        {
            List.Remove(message);
        }
        public void Post(object value)
        {
            foreach (Message msg in List)
            {
                msg.Post(value);
            }
        }
        public void Post(string action, object value)
        {
            if (Application.Current == null) return;
            // Handlers run later on the UI thread, after this call has returned. Worker threads
            // can therefore post status without touching controls themselves.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
            {
                foreach (Message msg in List)
                {
                    if (action == msg.Action)
                        msg.Post(value);
                }
            }), DispatcherPriority.Background);
        }
    }
}
