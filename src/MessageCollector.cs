/*
 * Gathers messages into a list, with a lock object around each addition. The copy constructor
 * reuses the other collector's list and lock, so several collectors add to one list.
 * CollectMessages belongs to each collector and starts as true.
 */
using System.Collections.Generic;

namespace Compilers
{
    public class MessageCollector
    {
        public List<Message> Messages;
        public object LockObject;
        public bool CollectMessages = true;

        public MessageCollector(List<Message> Messages, object LockObject)
        {
            this.Messages = Messages;
            this.LockObject = LockObject;
        }

        public MessageCollector(MessageCollector Collector)
        {
            this.Messages = Collector.Messages;
            this.LockObject = Collector.LockObject;
        }

        public void Add(Message Message)
        {
            // When collection is off the message is dropped, but the id-based overloads still
            // build the Message first.
            if (!CollectMessages)
                return;
            lock (LockObject)
            {
                Messages.Add(Message);
            }
        }

        public void Add(MessageId MessageId, PString Extra, params string[] Params)
        {
            Add(new Message(MessageId, Extra, Params));
        }

        public void Add(MessageId MessageId, string Extra, params string[] Params)
        {
           Add(MessageId, new PString(Extra), Params);
        }

        public void Add(MessageId MessageId)
        {
            Add(MessageId, (PString)null);
        }

        /// <summary>
        /// Each message goes through Add, so this collector's CollectMessages setting and lock
        /// apply to each item.
        /// </summary>
        public void Add(MessageCollector Messages)
        {
            foreach (var Message in Messages.Messages)
                Add(Message);
        }

        public void WriteToConsole()
        {
            foreach (var Message in Messages)
                Message.WriteToConsole();
        }
    }
}
