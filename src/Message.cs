/*
 * A named subscription: MessageManager matches the Action name against posts, and Post runs the
 * optional callback with the argument. A message built without a callback ignores posts unless a
 * subclass overrides OnPost.
 */
using System;

namespace DataRecover
{
    public class Message
    {
        public string Action { get; set; }
        public Message(string action)
        {
            Action = action;
        }
        private Action<object> Work;
        public Message(string action, Action<object> work)
        {
            Action = action;
            Work = work;
        }
        public void Post(object arg)
        {
            OnPost(arg);
        }
        protected virtual void OnPost(object arg)
        {
            if (Work == null) return;
            Work(arg);
        }
    }
}
