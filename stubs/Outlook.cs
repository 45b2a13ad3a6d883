// A stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook). Outlook is the host that loads the
// add-in; it can't run here and no registry serves its interop assembly. This is a plain in-memory model of one
// Outlook profile: the organisation's address book, the user's own Exchange mailbox and the shared mailboxes
// opened beside it, each with its Sent Items. It has the members the add-in calls, plus the few that the example
// and the tests need to set up a profile, send an item and read where it ended. Plain classes, no COM.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlExchangeStoreType
    {
        olPrimaryExchangeMailbox = 0,
        olExchangeMailbox = 1,
        olAdditionalExchangeMailbox = 4
    }

    public enum OlDefaultFolders
    {
        olFolderSentMail = 5
    }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    /// <summary>
    /// Outlook running with the profile of one user, whose own mailbox is the primary store.
    /// </summary>
    public class Application
    {
        private readonly NameSpace session;

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        public Application(string userName, string userAddress)
        {
            session = new NameSpace(userName, userAddress);
        }

        public NameSpace GetNamespace(string Type)
        {
            return session;
        }

        /// <summary>
        /// Raises ItemSend for the item and answers whether a handler cancelled the send.
        /// </summary>
        internal bool CancelsSend(object item)
        {
            bool cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return cancel;
        }
    }

    /// <summary>
    /// The MAPI session: the address book of the organisation's mailboxes and the stores opened in the profile.
    /// </summary>
    public class NameSpace
    {
        private readonly List<AddressEntry> addressBook = new List<AddressEntry>();
        private readonly List<Store> stores = new List<Store>();

        public Folders Folders { get; } = new Folders();
        public Recipient CurrentUser { get; }

        internal NameSpace(string userName, string userAddress)
        {
            OpenMailbox(AddMailbox(userName, userAddress), OlExchangeStoreType.olPrimaryExchangeMailbox);
            CurrentUser = CreateRecipient(userAddress);
            CurrentUser.Resolve();
        }

        /// <summary>
        /// Adds a mailbox to the address book.
        /// </summary>
        public AddressEntry AddMailbox(string name, string smtpAddress)
        {
            AddressEntry mailbox = new AddressEntry(name, smtpAddress);
            addressBook.Add(mailbox);
            return mailbox;
        }

        /// <summary>
        /// Opens a mailbox of the address book as another store of the profile.
        /// </summary>
        public Store OpenMailbox(AddressEntry mailbox, OlExchangeStoreType type)
        {
            Store store = new Store(mailbox, type);
            stores.Add(store);
            Folders.Add(store.root);
            return store;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return stores[0].GetDefaultFolder(FolderType);
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            return new Recipient(this, RecipientName);
        }

        /// <summary>
        /// The address book's mailbox whose SMTP address or display name is the text, without regard to case.
        /// </summary>
        internal AddressEntry Find(string text)
        {
            return addressBook.Find(e => string.Equals(e.smtpAddress, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Name, text, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A mailbox of the address book.
    /// </summary>
    public class AddressEntry
    {
        private const string AddressBookEntryIdHeader = "00000000DCA740C8C042101AB4B908002B2FE1820100000000000000";

        internal readonly string smtpAddress;

        public string Name { get; }

        /// <summary>
        /// The legacy Exchange DN, built from the alias and the first part of the domain.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// The entry ID as Exchange's address book makes it: flags, provider, version and type, then the DN.
        /// </summary>
        public string ID
        {
            get { return Convert.ToHexString(EntryId(AddressBookEntryIdHeader, Address)); }
        }

        internal AddressEntry(string name, string smtpAddress)
        {
            int at = smtpAddress.IndexOf('@');
            Name = name;
            this.smtpAddress = smtpAddress;
            Address = ("/O=" + smtpAddress.Substring(at + 1).Split('.')[0]
                + "/OU=EXCHANGE ADMINISTRATIVE GROUP/CN=RECIPIENTS/CN=" + smtpAddress.Substring(0, at)).ToUpperInvariant();
        }

        /// <summary>
        /// An entry ID's bytes: the header (which ends with a NUL), then the text in ASCII and a NUL.
        /// </summary>
        internal static byte[] EntryId(string headerHex, string text)
        {
            return Convert.FromHexString(headerHex).Concat(Encoding.ASCII.GetBytes(text + "\0")).ToArray();
        }
    }

    /// <summary>
    /// A name to resolve against the address book.
    /// </summary>
    public class Recipient
    {
        private readonly NameSpace session;

        public string Name { get; private set; }
        public AddressEntry AddressEntry { get; private set; }

        public bool Resolved
        {
            get { return AddressEntry != null; }
        }

        public string Address
        {
            get { return AddressEntry?.Address; }
        }

        internal Recipient(NameSpace session, string name)
        {
            this.session = session;
            Name = name;
        }

        public bool Resolve()
        {
            AddressEntry = session.Find(Name);
            if (AddressEntry != null)
            {
                Name = AddressEntry.Name;
            }
            return Resolved;
        }
    }

    /// <summary>
    /// A mailbox opened in the profile, with its root folder and its Sent Items.
    /// </summary>
    public class Store
    {
        private const string StoreEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0FFB0102";
        private const string StoreEntryIdHeader = "0000000038A1BB1005E5101AA1BB08002B2A56C20000";

        private readonly MAPIFolder sentMail;
        internal readonly MAPIFolder root;

        public string DisplayName { get; }
        public OlExchangeStoreType ExchangeStoreType { get; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor(null);

        public string StoreID
        {
            get { return Convert.ToHexString((byte[])PropertyAccessor.GetProperty(StoreEntryId)); }
        }

        internal Store(AddressEntry mailbox, OlExchangeStoreType type)
        {
            DisplayName = mailbox.Name;
            ExchangeStoreType = type;
            root = new MAPIFolder(DisplayName, this);
            sentMail = new MAPIFolder("Sent Items", this);
            PropertyAccessor.SetProperty(StoreEntryId, AddressEntry.EntryId(StoreEntryIdHeader, "emsmdb.dll\0" + mailbox.Address));
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return sentMail;
        }
    }

    /// <summary>
    /// The root folder of each store, in the order the stores were opened.
    /// </summary>
    public class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> folders = new List<MAPIFolder>();

        public int Count
        {
            get { return folders.Count; }
        }

        public MAPIFolder this[int Index]
        {
            get { return folders[Index - 1]; }
        }

        internal void Add(MAPIFolder folder)
        {
            folders.Add(folder);
        }

        public IEnumerator GetEnumerator()
        {
            return folders.GetEnumerator();
        }
    }

    public class MAPIFolder
    {
        public string Name { get; }
        public Store Store { get; }
        public Items Items { get; } = new Items();

        internal MAPIFolder(string name, Store store)
        {
            Name = name;
            Store = store;
        }
    }

    /// <summary>
    /// The items of a folder; ItemAdd is raised whenever an item comes in.
    /// </summary>
    public class Items
    {
        private readonly List<object> items = new List<object>();

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int Index]
        {
            get { return items[Index - 1]; }
        }

        internal void Add(object item)
        {
            items.Add(item);
            ItemAdd?.Invoke(item);
        }

        internal void Remove(object item)
        {
            items.Remove(item);
        }
    }

    /// <summary>
    /// MAPI properties by schema name. Reading or deleting one that isn't set throws, as in Outlook.
    /// </summary>
    public class PropertyAccessor
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly Action changed;

        internal PropertyAccessor(Action changed)
        {
            this.changed = changed;
        }

        public object GetProperty(string SchemaName)
        {
            if (!properties.TryGetValue(SchemaName, out object value))
            {
                throw NotFound(SchemaName);
            }
            return value;
        }

        public void SetProperty(string SchemaName, object Value)
        {
            properties[SchemaName] = Value;
            changed?.Invoke();
        }

        public void DeleteProperty(string SchemaName)
        {
            if (!properties.Remove(SchemaName))
            {
                throw NotFound(SchemaName);
            }
            changed?.Invoke();
        }

        private static COMException NotFound(string schemaName)
        {
            return new COMException("The property \"" + schemaName + "\" is unknown or cannot be found.");
        }
    }

    /// <summary>
    /// What the item types below share: an item of a message class, sent from a mailbox of the address book.
    /// </summary>
    public abstract class OutlookItem
    {
        private const string SentRepresentingSearchKey = "http://schemas.microsoft.com/mapi/proptag/0x003B0102";

        private readonly Application application;
        protected readonly AddressEntry sender;

        public string MessageClass { get; }
        public PropertyAccessor PropertyAccessor { get; }
        public MAPIFolder Parent { get; private set; }
        public bool Saved { get; private set; }

        protected OutlookItem(Application application, string messageClass, AddressEntry sender)
        {
            this.application = application;
            this.sender = sender;
            MessageClass = messageClass;
            PropertyAccessor = new PropertyAccessor(() => Saved = false);
        }

        /// <summary>
        /// Sends the item on behalf of its sender; unless an ItemSend handler cancels, it lands in the user's own
        /// Sent Items, as Outlook files an item sent from a shared mailbox.
        /// </summary>
        public void Send()
        {
            PropertyAccessor.SetProperty(SentRepresentingSearchKey, Encoding.ASCII.GetBytes("EX:" + sender.Address + "\0"));
            if (!application.CancelsSend(this))
            {
                Move(application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
            }
        }

        /// <summary>
        /// Moves the item, stored, out of its folder into the target and returns it.
        /// </summary>
        public object Move(MAPIFolder DestFldr)
        {
            Parent?.Items.Remove(this);
            Parent = DestFldr;
            Saved = true;
            DestFldr.Items.Add(this);
            return this;
        }

        public void Save()
        {
            Saved = true;
        }
    }

    public class MailItem : OutlookItem
    {
        public MailItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }

        public AddressEntry Sender
        {
            get { return sender; }
        }
    }

    public class MeetingItem : OutlookItem
    {
        public MeetingItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }
    }

    public class TaskRequestItem : OutlookItem
    {
        public TaskRequestItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }
    }

    public class TaskRequestAcceptItem : OutlookItem
    {
        public TaskRequestAcceptItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }
    }

    public class TaskRequestDeclineItem : OutlookItem
    {
        public TaskRequestDeclineItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }
    }

    public class TaskRequestUpdateItem : OutlookItem
    {
        public TaskRequestUpdateItem(Application application, string messageClass, AddressEntry sender) : base(application, messageClass, sender) { }
    }

    /// <summary>
    /// An item's custom properties by name. Only SentFromThisMachineName, which nothing calls, is written against
    /// it, so no item hands one out and it holds none.
    /// </summary>
    public class UserProperties
    {
        private readonly Dictionary<string, UserProperty> properties = new Dictionary<string, UserProperty>(StringComparer.OrdinalIgnoreCase);

        public UserProperty Find(string Name, object Custom)
        {
            properties.TryGetValue(Name, out UserProperty property);
            return property;
        }
    }

    public class UserProperty
    {
        public object Value { get; set; }
    }
}
