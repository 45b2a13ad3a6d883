// Does Outlook's part, on the stand-in in stubs/: opens a profile, loads the add-in, sends the items given and
// prints where each ended.
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using UniSent2010_shared;

static class Program
{
    /// <summary>
    /// Schema names that Read looks up after each send; an item that lacks one prints "none".
    /// </summary>
    private const string Stamp = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/OriginatorMachineName/0x0000001F";
    private const string Author = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Author";

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: example SHARED,SHARED... [CLASS=SENDER]...");
            return 1;
        }
        // The stub opens the user's own mailbox first, so its Sent Items is what GetDefaultFolder
        // gives both the add-in and Send.
        Application outlook = new Application("Example User", "me@example.com");
        NameSpace session = outlook.GetNamespace("MAPI");
        foreach (string address in args[0].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            session.OpenMailbox(session.AddMailbox(address, address), OlExchangeStoreType.olExchangeMailbox);
        }

        Connect addin = new Connect();
        Array custom = new object[0];
        // Connected after every shared store is open and before any send, so its hooks see every
        // item below.
        addin.OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, null, ref custom);
        for (int i = 1; i < args.Length; i++)
        {
            // Splits at the first '=', so "IPM.Note=a=b" gives the sender "a=b".
            int at = args[i].IndexOf('=');
            string messageClass = args[i].Substring(0, at);
            string sender = args[i].Substring(at + 1);
            Recipient recipient = session.CreateRecipient(sender);
            // An unknown sender is only added to the address book, not opened as a store, so it
            // has no Sent Items of its own.
            AddressEntry mailbox = recipient.Resolve() ? recipient.AddressEntry : session.AddMailbox(sender, sender);

            OutlookItem item = Create(outlook, messageClass, mailbox);
            // Send raises ItemSend, then, unless a handler cancels, adds the item to the user's
            // Sent Items, which raises ItemAdd; both handlers run before Send returns.
            item.Send();
            Console.WriteLine(messageClass + " from " + sender + ": stamp " + Read(item, Stamp) + ", in "
                + item.Parent.Store.DisplayName + "/" + item.Parent.Name + ", Author " + Read(item, Author));
        }
        addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        return 0;
    }

    /// <summary>
    /// The item type that takes the class; any other class is a mail, as Outlook lets a mail's class be set.
    /// </summary>
    private static OutlookItem Create(Application outlook, string messageClass, AddressEntry sender)
    {
        // Matching ignores case. Any IPM.Schedule.Meeting.* class is a meeting, but task request
        // classes must match exactly, so "IPM.TaskRequest.Foo" becomes a mail.
        string upper = messageClass.ToUpperInvariant();
        if (upper.StartsWith("IPM.SCHEDULE.MEETING"))
            return new MeetingItem(outlook, messageClass, sender);
        if (upper == "IPM.TASKREQUEST.ACCEPT")
            return new TaskRequestAcceptItem(outlook, messageClass, sender);
        if (upper == "IPM.TASKREQUEST.DECLINE")
            return new TaskRequestDeclineItem(outlook, messageClass, sender);
        if (upper == "IPM.TASKREQUEST.UPDATE")
            return new TaskRequestUpdateItem(outlook, messageClass, sender);
        if (upper == "IPM.TASKREQUEST")
            return new TaskRequestItem(outlook, messageClass, sender);
        return new MailItem(outlook, messageClass, sender);
    }

    private static string Read(OutlookItem item, string schemaName)
    {
        // Only COMException, which the stub throws for an unset property, is caught.
        try { return item.PropertyAccessor.GetProperty(schemaName).ToString(); }
        catch (COMException) { return "none"; }
    }
}
