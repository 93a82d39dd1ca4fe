// Stand-in for Outlook's interop assembly: the members and events that the add-in and the Outlook stand-in call.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ItemEvents_10_SendEventHandler(ref bool Cancel);

    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);

    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public enum OlUserPropertyType
    {
        olYesNo = 6
    }

    public class Application
    {
        private static readonly Explorer explorer = new Explorer();

        /// <summary>
        /// Every Application here returns one static Explorer, so ActiveExplorer never gives null
        /// and all callers share its events and inline response. Outlook instead returns null when
        /// no explorer window is open.
        /// </summary>
        public Explorer ActiveExplorer()
        {
            return explorer;
        }
    }

    public class Explorer
    {
        public event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;

        public event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;

        public object ActiveInlineResponse { get; private set; }

        // Outlook's part: a reply written in the reading pane starts and ends here.
        public void ShowInlineResponse(MailItem item)
        {
            ActiveInlineResponse = item;
            InlineResponse?.Invoke(item);
        }

        public void CloseInlineResponse()
        {
            ActiveInlineResponse = null;
            InlineResponseClose?.Invoke();
        }
    }

    public class Inspector
    {
        public Inspector(object item)
        {
            CurrentItem = item;
        }

        public object CurrentItem { get; }
    }

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_SendEventHandler Send;
    }

    public class MailItem : ItemEvents_10_Event
    {
        private ItemEvents_10_SendEventHandler send;

        event ItemEvents_10_SendEventHandler ItemEvents_10_Event.Send
        {
            add { send += value; }
            remove { send -= value; }
        }

        public ItemProperties ItemProperties { get; } = new ItemProperties();

        public bool Sent { get; private set; }

        // As in Outlook, a handler that throws does not decide the send: the Cancel it set stands.
        public void Send()
        {
            bool cancel = false;
            foreach (ItemEvents_10_SendEventHandler handler in send?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler(ref cancel);
                }
                catch (Exception)
                {
                }
            }
            Sent = !cancel;
        }
    }

    public class ItemProperties
    {
        private readonly Dictionary<string, ItemProperty> properties = new Dictionary<string, ItemProperty>();

        public ItemProperty this[object Index] => properties.TryGetValue((string)Index, out ItemProperty property) ? property : null;

        public ItemProperty Add(string Name, OlUserPropertyType Type)
        {
            return properties[Name] = new ItemProperty();
        }
    }

    public class ItemProperty
    {
        public object Value { get; set; }
    }
}
