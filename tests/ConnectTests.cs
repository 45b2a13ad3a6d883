/*
 * Checks the add-in against the in-memory Outlook model. xUnit builds a new instance for each
 * test, so each test gets its own profile whose primary store is Example User's, with Sales and
 * Support opened beside it and the add-in connected. Items reach the add-in in two ways: Send
 * raises ItemSend and then adds the item to the user's Sent Items, while Arrive only adds it to
 * that folder, which raises ItemAdd alone. Each test then reads the stamp, the Author or the
 * folder the item ended in.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Outlook;
using UniSent2010_shared;
using Xunit;

public class ConnectTests
{
    private const string Stamp = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/OriginatorMachineName/0x0000001F";
    private const string Author = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Author";
    /// <summary>
    /// This is the same property OutlookItem.Send writes as "EX:" plus the sender's DN and a NUL,
    /// so Arrive can set what a send would leave.
    /// </summary>
    private const string SearchKey = "http://schemas.microsoft.com/mapi/proptag/0x003B0102";

    private readonly Application outlook = new Application("Example User", "me@example.com");
    private readonly Connect addin = new Connect();
    private readonly NameSpace session;
    private readonly AddressEntry sales;
    private readonly AddressEntry support;
    private readonly MAPIFolder userSent;
    private readonly MAPIFolder salesSent;
    private readonly MAPIFolder supportSent;
    /// <summary>
    /// A field because OnConnection and OnDisconnection both take it by ref.
    /// </summary>
    private Array custom = new object[0];

    public ConnectTests()
    {
        session = outlook.GetNamespace("MAPI");
        // Taken before the shared stores open; GetDefaultFolder always reads the first store,
        // which is the user's own.
        userSent = session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
        sales = session.AddMailbox("Sales", "sales@example.com");
        salesSent = session.OpenMailbox(sales, OlExchangeStoreType.olExchangeMailbox).GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
        support = session.AddMailbox("Support", "support@example.com");
        // Support opens as an additional mailbox and Sales as a plain one, so the tests cover both
        // store types.
        supportSent = session.OpenMailbox(support, OlExchangeStoreType.olAdditionalExchangeMailbox).GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
        addin.OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, null, ref custom);
    }

    /// <summary>
    /// Puts an item into the user's Sent Items as if sent elsewhere, with its stamp and search key already set.
    /// </summary>
    private OutlookItem Arrive(OutlookItem item, string stamp, string searchKey)
    {
        // Set before Move because adding the item to userSent raises ItemAdd at once. Send is
        // never called, so ItemSend never runs for these items.
        item.PropertyAccessor.SetProperty(Stamp, stamp);
        item.PropertyAccessor.SetProperty(SearchKey, System.Text.Encoding.ASCII.GetBytes(searchKey + "\0"));
        item.Move(userSent);
        return item;
    }

    [Fact]
    public void ConnectingHooksTheAddinAndDisconnectingUnhooksIt()
    {
        MailItem before = new MailItem(outlook, "IPM.Note", sales);
        before.Send();
        Assert.Equal(Environment.MachineName, before.PropertyAccessor.GetProperty(Stamp));

        addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        MailItem after = new MailItem(outlook, "IPM.Note", sales);
        after.Send();
        // After disconnecting, nothing stamps the item, and it stays in the user's Sent Items
        // where Send put it.
        Assert.Throws<COMException>(() => after.PropertyAccessor.GetProperty(Stamp));
        Assert.Same(userSent, after.Parent);
    }

    [Fact]
    public void EveryKnownClassIsStampedAndFiledIntoItsMailbox()
    {
        // One item for each class that Create in the example tells apart, all sent from Sales.
        OutlookItem[] items =
        {
            new MailItem(outlook, "IPM.Note", sales),
            new MeetingItem(outlook, "IPM.Schedule.Meeting.Request", sales),
            new TaskRequestItem(outlook, "IPM.TaskRequest", sales),
            new TaskRequestAcceptItem(outlook, "IPM.TaskRequest.Accept", sales),
            new TaskRequestDeclineItem(outlook, "IPM.TaskRequest.Decline", sales),
            new TaskRequestUpdateItem(outlook, "IPM.TaskRequest.Update", sales),
        };
        foreach (OutlookItem item in items)
        {
            item.Send();
            Assert.Equal(Environment.MachineName, item.PropertyAccessor.GetProperty(Stamp));
            Assert.Same(salesSent, item.Parent);
        }
    }

    [Fact]
    public void MailAndMeetingFromASharedMailboxAreFiledThereWithTheUserAsAuthor()
    {
        MailItem mail = new MailItem(outlook, "IPM.Note", support);
        MeetingItem meeting = new MeetingItem(outlook, "IPM.Schedule.Meeting.Request", support);
        mail.Send();
        meeting.Send();

        // Nothing is left in the user's own Sent Items. Author must be the user name given to
        // Application, and the moved items must be saved.
        Assert.Equal(0, userSent.Items.Count);
        Assert.Equal(2, supportSent.Items.Count);
        foreach (OutlookItem item in new OutlookItem[] { mail, meeting })
        {
            Assert.Same(supportSent, item.Parent);
            Assert.Equal("Example User", item.PropertyAccessor.GetProperty(Author));
            Assert.True(item.Saved);
        }
    }

    [Fact]
    public void TheUsersOwnMailStays()
    {
        MailItem mail = new MailItem(outlook, "IPM.Note", session.CurrentUser.AddressEntry);
        mail.Send();
        Assert.Same(userSent, mail.Parent);
        // Mail from the user's own mailbox gets no Author.
        Assert.Throws<COMException>(() => mail.PropertyAccessor.GetProperty(Author));
    }

    [Fact]
    public void AStampFromAnotherComputerKeepsAMeetingButNotAMail()
    {
        // Both items carry another computer's stamp and a search key naming Sales; the meeting is
        // expected to stay and the mail to move.
        OutlookItem meeting = Arrive(new MeetingItem(outlook, "IPM.Schedule.Meeting.Request", sales), "OTHER-PC", "EX:" + sales.Address);
        OutlookItem mail = Arrive(new MailItem(outlook, "IPM.Note", sales), "OTHER-PC", "EX:" + sales.Address);
        Assert.Same(userSent, meeting.Parent);
        Assert.Same(salesSent, mail.Parent);
    }

    [Fact]
    public void AnSmtpSearchKeyMovesTheItemOnlyWhenItResolves()
    {
        OutlookItem resolved = Arrive(new MeetingItem(outlook, "IPM.Schedule.Meeting.Request", sales), Environment.MachineName, "SMTP:sales@example.com");
        OutlookItem unresolved = Arrive(new MeetingItem(outlook, "IPM.Schedule.Meeting.Request", sales), Environment.MachineName, "SMTP:nobody@example.com");
        Assert.Same(salesSent, resolved.Parent);
        Assert.Same(userSent, unresolved.Parent);
    }

    [Fact]
    public void AnUnknownClassIsNeitherStampedNorMoved()
    {
        // IPM.Post is not among the classes the other tests send.
        MailItem post = new MailItem(outlook, "IPM.Post", sales);
        post.Send();
        Assert.Throws<COMException>(() => post.PropertyAccessor.GetProperty(Stamp));
        Assert.Same(userSent, post.Parent);
    }
}
