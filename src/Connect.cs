/*
 * Stamps each outgoing mail, meeting and task message with this computer's name as it is sent.
 * Later, as items arrive, it moves each one into the Sent Items folder of the Exchange mailbox
 * that matches its sender and writes the current user's name into the item's Author property.
 * Application_ItemSend writes the stamp through the item's PropertyAccessor. handleItemAdd reads
 * it back, tries GetRightSentItemsFolderBySenderID first and falls back to
 * GetRightSentItemsFolder, then moves the item and calls SetAuthor before saving. Both paths
 * choose the item type by the message class that GetMessageClass reads late-bound, and the shared
 * oNS namespace serves both folder searches and the author lookup. COM references obtained along
 * the way are passed to NAR so Outlook can release them.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Interop.Outlook;

namespace UniSent2010_shared
{
    /// <summary>
    ///   The object for implementing an Add-in.
    /// </summary>
    /// <seealso class='IDTExtensibility2' />
    [GuidAttribute("8ACF892D-5D94-4224-B0A2-755025988BBC"), ProgId("UniSent2010_shared.Connect")]
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Named string property that Application_ItemSend writes and handleItemAdd reads back on
        /// the same item. The two sides only meet if both use this exact name, so items stamped
        /// under a different name would no longer be recognised as sent from this machine.
        /// </summary>
        private const string sPropOriginatorMachineName = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/OriginatorMachineName/0x0000001F";
        private Microsoft.Office.Interop.Outlook.Application oOutlook;
        Microsoft.Office.Interop.Outlook.MAPIFolder fldDefSent = null;
        Microsoft.Office.Interop.Outlook.Items itemsSent = null;
        /// <summary>
        /// Namespace used by both folder lookups to walk the top-level folders and resolve
        /// recipients, and by SetAuthor to read CurrentUser. In the lookups, a failing access to it
        /// is swallowed and yields no folder.
        /// </summary>
        Microsoft.Office.Interop.Outlook.NameSpace oNS;

        /// <summary>
        ///		Implements the constructor for the Add-in object.
        /// </summary>
        public Connect()
        {
        }

        /// <summary>
        ///      Implements the OnDisconnection method of the IDTExtensibility2 interface.
        ///      Receives notification that the Add-in is being unloaded.
        /// </summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            Terminate();
        }

        /// <summary>
        ///      Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
        ///      Receives notification that the collection of Add-ins has changed.
        /// </summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>
        ///      Implements the OnStartupComplete method of the IDTExtensibility2 interface.
        ///      Receives notification that the host application has completed loading.
        /// </summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>
        ///      Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
        ///      Receives notification that the host application is being unloaded.
        /// </summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
        }

        /// <summary>
        /// Handles an outgoing item together with the send's Cancel flag. Cancel is never changed,
        /// so the send goes ahead whatever happens here. Each supported class gets the same stamp:
        /// this computer's name under sPropOriginatorMachineName. A failed cast or SetProperty is
        /// swallowed and leaves the item unstamped, which handleItemAdd later treats as not sent
        /// from this machine.
        /// </summary>
        private void Application_ItemSend(object Item, ref bool Cancel)
        {
            Microsoft.Office.Interop.Outlook.PropertyAccessor oPa = null;
            Microsoft.Office.Interop.Outlook.MailItem myMail = null;
            Microsoft.Office.Interop.Outlook.MeetingItem myMeeting = null;
            Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem myTaskRequestAccept = null;
            Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem myTaskRequestDecline = null;
            Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem myTaskRequestUpdate = null;
            Microsoft.Office.Interop.Outlook.TaskRequestItem myTaskRequest = null;

            // GetMessageClass returns an empty string on failure, never null, so the StartsWith
            // tests below cannot throw and an unreadable class simply matches no branch.
            string sMsgClass = this.GetMessageClass(Item);

            // Branch order matters because the generic IPM.TASKREQUEST prefix also matches the
            // accept, decline and update classes, so those three are tested first. For example,
            // IPM.TaskRequest.Accept fails the IPM.NOTE and meeting tests, then matches the accept
            // branch case-insensitively and never reaches the generic one.
            if (sMsgClass.StartsWith("IPM.NOTE", StringComparison.InvariantCultureIgnoreCase))
            {
                // Mail
                try { myMail = Item as Microsoft.Office.Interop.Outlook.MailItem; }
                catch { }
                // The as cast yields null when the COM object does not implement the interface, so
                // a class string that disagrees with the real object just skips stamping.
                if (myMail != null)
                {
                    try
                    {
                        oPa = myMail.PropertyAccessor;
                        // The name is written into the item before it leaves, so that a later
                        // arrival handled on this same machine can compare it with
                        // Environment.MachineName.
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }
            else if (sMsgClass.StartsWith("IPM.SCHEDULE.MEETING", StringComparison.InvariantCultureIgnoreCase))
            {
                // Meeting request
                try { myMeeting = Item as Microsoft.Office.Interop.Outlook.MeetingItem; }
                catch { }
                if (myMeeting != null)
                {
                    try
                    {
                        oPa = myMeeting.PropertyAccessor;
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }
            else if (sMsgClass.StartsWith("IPM.TASKREQUEST.ACCEPT", StringComparison.InvariantCultureIgnoreCase))
            {
                // Task request accept
                try { myTaskRequestAccept = Item as Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem; }
                catch { }
                if (myTaskRequestAccept != null)
                {
                    try
                    {
                        oPa = myTaskRequestAccept.PropertyAccessor;
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }
            else if (sMsgClass.StartsWith("IPM.TASKREQUEST.DECLINE", StringComparison.InvariantCultureIgnoreCase))
            {
                // Task request decline
                try { myTaskRequestDecline = Item as Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem; }
                catch { }
                if (myTaskRequestDecline != null)
                {
                    try
                    {
                        oPa = myTaskRequestDecline.PropertyAccessor;
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }
            else if (sMsgClass.StartsWith("IPM.TASKREQUEST.UPDATE", StringComparison.InvariantCultureIgnoreCase))
            {
                // Task request update
                try { myTaskRequestUpdate = Item as Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem; }
                catch { }
                if (myTaskRequestUpdate != null)
                {
                    try
                    {
                        oPa = myTaskRequestUpdate.PropertyAccessor;
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }
            else if (sMsgClass.StartsWith("IPM.TASKREQUEST", StringComparison.InvariantCultureIgnoreCase))
            {
                // Task request
                try { myTaskRequest = Item as Microsoft.Office.Interop.Outlook.TaskRequestItem; }
                catch { }
                if (myTaskRequest != null)
                {
                    try
                    {
                        oPa = myTaskRequest.PropertyAccessor;
                        oPa.SetProperty(sPropOriginatorMachineName, System.Environment.MachineName);
                    }
                    catch { }
                }
            }

            // Everything is released in one place after the branch chain. NAR ignores null, so
            // variables for branches not taken cost nothing, and oPa holds whichever accessor the
            // taken branch set.
            NAR(oPa);
            NAR(myMail);
            NAR(myMeeting);
            NAR(myTaskRequest);
            NAR(myTaskRequestAccept);
            NAR(myTaskRequestDecline);
            NAR(myTaskRequestUpdate);
        }

        /// <summary>
        /// Finds the Sent Items folder of the Exchange mailbox whose StoreID ends with sSenderID,
        /// walking the namespace's top-level folders, one per store. A null or empty sSenderID
        /// returns null at once, which is always the case for non-mail items coming from
        /// handleItemAdd. Only stores reporting olExchangeMailbox or olAdditionalExchangeMailbox
        /// are checked. A store whose type cannot be read keeps the olPrimaryExchangeMailbox
        /// default and is skipped.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.MAPIFolder GetRightSentItemsFolderBySenderID(string sSenderID)
        {
            Microsoft.Office.Interop.Outlook.Store oStore = null;
            Microsoft.Office.Interop.Outlook.Folders oFlds = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder oFldRet = null;

            if (!string.IsNullOrEmpty(sSenderID))
            {
                try { oFlds = oNS.Folders; }
                catch { }
                if (oFlds != null)
                {
                    foreach (Microsoft.Office.Interop.Outlook.MAPIFolder oFl in oFlds)
                    {
                        // Releases the previous iteration's store before the variable is
                        // overwritten. On the first pass oStore is null and NAR does nothing, and
                        // the last store is released after the loop.
                        NAR(oStore);
                        oStore = null;
                        try { oStore = oFl.Store; }
                        catch { }
                        // The folder is only needed to reach its Store, so it is released straight
                        // away.
                        NAR(oFl);
                        if (oStore != null)
                        {
                            Microsoft.Office.Interop.Outlook.OlExchangeStoreType oStoreType = Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olPrimaryExchangeMailbox;
                            try { oStoreType = oStore.ExchangeStoreType; }
                            catch { }
                            if (oStoreType == Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olExchangeMailbox
                                || oStoreType == Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olAdditionalExchangeMailbox
                                )
                            {
                                string sStoreID = null;
                                // A StoreID that cannot be read stays null, and the store is
                                // passed over.
                                try { sStoreID = oStore.StoreID; }
                                catch { }
                                // EndsWith here is case-sensitive. handleItemAdd passes the tail
                                // of the sender's entry ID from its last 002F onward, so a match
                                // means this StoreID ends with that same tail.
                                if (!string.IsNullOrEmpty(sStoreID) && sStoreID.EndsWith(sSenderID))
                                {
                                    try
                                    {
                                        oFldRet = oStore.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);
                                        // The first matching store ends the search, even when
                                        // GetDefaultFolder throws, in which case null is returned.
                                        break;
                                    }
                                    catch { break; }
                                }
                            }
                        }
                    }
                }
            }

            // oStore is either the matched store or the last one inspected. The returned folder is
            // a separate reference that the caller releases, as handleItemAdd does through NAR.
            NAR(oStore);
            NAR(oFlds);
            return oFldRet;
        }

        /// <summary>
        /// Fallback folder search driven by properties of the item rather than its Sender. It reads
        /// a binary property from the item, decodes it to an uppercase string, normalises it by
        /// prefix, then looks for an Exchange store whose own binary property, decoded the same
        /// way, contains that string, and returns that store's Sent Items folder. A null oPa makes
        /// the first GetProperty throw inside its try, so the method returns null; handleItemAdd
        /// relies on this for items whose stamp did not match.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.MAPIFolder GetRightSentItemsFolder(Microsoft.Office.Interop.Outlook.PropertyAccessor oPa)
        {
            
                Microsoft.Office.Interop.Outlook.Recipient oRc = null;
                Microsoft.Office.Interop.Outlook.PropertyAccessor oPa2 = null;
                Microsoft.Office.Interop.Outlook.Store oStore = null;
                Microsoft.Office.Interop.Outlook.Folders oFlds = null;
                Microsoft.Office.Interop.Outlook.MAPIFolder oFld = null;
                Microsoft.Office.Interop.Outlook.MAPIFolder oFldRet = null;
                byte[] bTags = null;
                string sSenderID = null;
                if (string.IsNullOrEmpty(sSenderID))
                {
                    try { bTags = (byte[])oPa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x003B0102"); }
                    catch { }
                    if (bTags != null)
                    {
                        // The bytes are decoded as ASCII, with NUL characters removed and the text
                        // uppercased, so this value and the store property decoded further down
                        // compare in one form.
                        try { sSenderID = System.Text.ASCIIEncoding.ASCII.GetString(bTags).Replace("\0", "").ToUpper(); }
                        catch { }
                        bTags = null;
                    }

                }
                if (!string.IsNullOrEmpty(sSenderID))
                {
                    // Two prefixes are handled. After EX:, the rest is used directly. After SMTP:,
                    // the text is resolved through the namespace and the resolved entry's Address
                    // is used. Any other text is used unchanged. For example, SMTP:X is reduced to
                    // X and then resolved; if resolving fails, nothing is searched.
                    if (sSenderID.StartsWith("EX:"))
                    {
                        sSenderID = sSenderID.Substring(3);
                    }
                    else if (sSenderID.StartsWith("SMTP:"))
                    {
                        sSenderID = sSenderID.Substring(5);
                        oRc = null;
                        try { oRc = oNS.CreateRecipient(sSenderID); }
                        catch { }
                        if (oRc != null)
                        {
                            // Cleared before resolving, so an unresolved recipient leaves nothing
                            // to search with rather than the raw text.
                            sSenderID = null;
                            oRc.Resolve();
                            if (oRc.Resolved)
                            {
                                // Uppercased to match the uppercased store value, because the
                                // Contains test below is case-sensitive.
                                sSenderID = oRc.Address.ToUpper();
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sSenderID))
                {
                    try { oFlds = oNS.Folders; }
                    catch { }
                    if (oFlds != null)
                    {
                        // Outlook collections are 1-based, so i runs from 1 up to the count read
                        // once before the loop.
                        for (int i = 1, f = oFlds.Count; i <= f; i++)
                        {
                            oFld = null;
                            try { oFld = oFlds[i]; }
                            catch { }
                            if (oFld != null)
                            {
                                // As in GetRightSentItemsFolderBySenderID, the previous store is
                                // released before being replaced, and the folder is released as
                                // soon as its Store has been read.
                                NAR(oStore);
                                oStore = null;
                                try { oStore = oFld.Store; }
                                catch { }
                                NAR(oFld);
                                if (oStore != null)
                                {
                                    Microsoft.Office.Interop.Outlook.OlExchangeStoreType oStoreType = Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olPrimaryExchangeMailbox;
                                    try { oStoreType = oStore.ExchangeStoreType; }
                                    catch { }
                                    if (oStoreType == Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olExchangeMailbox
                                        || oStoreType == Microsoft.Office.Interop.Outlook.OlExchangeStoreType.olAdditionalExchangeMailbox
                                        )
                                    {
                                        string sStoreEntryID = "";
                                        // The accessor of the previous Exchange store is released
                                        // here, and the last one after the loop.
                                        NAR(oPa2);
                                        oPa2 = null;
                                        try { oPa2 = oStore.PropertyAccessor; }
                                        catch { }
                                        if (oPa2 != null)
                                        {
                                            bTags = null;
                                            try { bTags = (byte[])oPa2.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102"); }
                                            catch { }
                                            if (bTags != null)
                                            {
                                                // sStoreEntryID was reset to "" for this store above, so a
                                                // failed read here cannot match on a previous
                                                // store's text.
                                                try { sStoreEntryID = System.Text.ASCIIEncoding.ASCII.GetString(bTags).Replace("\0", "").ToUpper(); }
                                                catch { }
                                            }
                                            // This is a substring match rather than a suffix
                                            // match: the sender text only has to appear somewhere
                                            // in the store's decoded value. An empty sSenderID
                                            // cannot reach this point because of the check above,
                                            // so Contains never matches trivially on an empty
                                            // string.
                                            if (sStoreEntryID.Contains(sSenderID))
                                            {
                                                try { oFldRet = oStore.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail); }
                                                catch { }
                                                // The search ends on the first matching store even
                                                // if GetDefaultFolder threw, which leaves oFldRet
                                                // null.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // oRc is non-null only on the SMTP path; NAR skips whichever of these are still
                // null.
                bTags = null;
                NAR(oRc);
                NAR(oPa2);
                NAR(oStore);
                NAR(oFlds);
                return oFldRet;
            }

        /// <summary>
        /// Reads MessageClass late-bound through reflection, so one method serves every item type
        /// without a cast. Any failure, including a null item or a null property value making
        /// ToString throw, leaves the result as the empty string.
        /// </summary>
        private string GetMessageClass(object item)
        {
            string resp = "";
            try
            {
                resp = item.GetType().InvokeMember(
                    "MessageClass",
                    System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null, item, new object[] { }
                ).ToString();
            }
            catch { }
            return resp;
        }

        /// <summary>
        /// Checks whether the user property OriginatorMachineName, searched for as a custom
        /// property, holds this machine's name, compared case-insensitively. Returns false for a
        /// null collection, an empty machine name, a missing property, a null value or a value
        /// whose conversion fails.
        /// </summary>
        private bool SentFromThisMachineName(UserProperties oUPs, string sMachineName)
        {
            DebugOut("SentFromThisMachineName begins");
            bool blnRet = false;
            object oO = null;
            Microsoft.Office.Interop.Outlook.UserProperty oUP = null;

            if (oUPs != null && !string.IsNullOrEmpty(sMachineName))
            {
                try { oUP = oUPs.Find("OriginatorMachineName", true); }
                catch { }
                if (oUP != null)
                {
                    DebugOut("SentFromThisMachineName oUP != null");
                    try { oO = oUP.Value; }
                    catch { }
                    if (oO != null)
                    {
                        string sO = null;
                        try { sO = oO.ToString(); }
                        catch { }
                        DebugOut("SentFromThisMachineName oO.ToString() = " + sO);
                        // String.Compare with ignoreCase true treats a null sO as less than any
                        // non-null name, so a failed conversion gives false instead of throwing.
                        blnRet = (String.Compare(sO, sMachineName, true) == 0);
                        oO = null;
                    }
                }
            }

            DebugOut("SentFromThisMachineName before NAR");
            this.NAR(oUP);
            DebugOut("SentFromThisMachineName blnRet=" + blnRet.ToString());
            return blnRet;
        }


        /// <summary>
        /// Handles one newly added item. It reads this machine's name, picks the item type by
        /// message class, reads the sender's ID (mail only) and the stamped machine name, finds a
        /// Sent Items folder, moves the item there and writes the Author property. If the machine
        /// name is empty, only the final releases run.
        /// </summary>
        private void handleItemAdd(object Item)
        {
            DebugOut("handleItemAdd begin");

            Microsoft.Office.Interop.Outlook.PropertyAccessor oPa = null;
            Microsoft.Office.Interop.Outlook.MailItem myMail = null;
            Microsoft.Office.Interop.Outlook.MeetingItem myMeeting = null;
            Microsoft.Office.Interop.Outlook.TaskRequestItem myTaskRequest = null;
            Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem myTaskRequestAccept = null;
            Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem myTaskRequestDecline = null;
            Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem myTaskRequestUpdate = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder oMAPIFolder = null;
            Microsoft.Office.Interop.Outlook.AddressEntry oAE = null;
            string sSenderID = null;
            string sMachineName = "";
            // sMachineName starts empty, so a failing read falls into the empty check below and
            // the whole item is skipped.
            try { sMachineName = System.Environment.MachineName; }
            catch { }
            DebugOut("sMachineName = " + sMachineName);
            if (!string.IsNullOrEmpty(sMachineName))
            {
                string sMessageClass = this.GetMessageClass(Item);
                DebugOut("sMessageClass = " + sMessageClass);
                // Same branch order as Application_ItemSend, with the specific task-request
                // classes tested before the generic prefix. Both chains must list the same classes
                // for an item stamped at send time to be recognised here.
                if (sMessageClass.StartsWith("IPM.NOTE", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Mail
                    try { myMail = Item as Microsoft.Office.Interop.Outlook.MailItem; }
                    catch { }
                    if (myMail != null)
                    {
                        DebugOut("myMail != null");
                        try
                        {
                            // A null or failing Sender is swallowed and leaves sSenderID null,
                            // which later makes GetRightSentItemsFolderBySenderID return null at
                            // once.
                            oAE = myMail.Sender;
                            sSenderID = oAE.ID;
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(sSenderID))
                        {
                            // The ID is cut to its tail from the last occurrence of 002F, and that
                            // tail is what GetRightSentItemsFolderBySenderID compares against the
                            // end of each StoreID. For example, an ID ending AB002FCD becomes
                            // 002FCD. An ID without 002F yields null, and no sender-based lookup
                            // happens.
                            int iIndex = sSenderID.LastIndexOf("002F");
                            if (iIndex < 0)
                            {
                                sSenderID = null;
                            }
                            else
                            {
                                sSenderID = sSenderID.Substring(iIndex);
                            }
                        }
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myMail.PropertyAccessor;
                            // If GetProperty throws, or returns null so that ToString throws, the
                            // catch leaves sStampedMachineName null.
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        // A case-insensitive match against this computer's name is the only way
                        // oPa survives. A missing stamp leaves sStampedMachineName null, and so does a failed
                        // read. A null never compares equal, so oPa is cleared. The fallback
                        // lookup below then gets null and returns no folder.
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }
                else if (sMessageClass.StartsWith("IPM.SCHEDULE.MEETING", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Meeting request
                    try { myMeeting = Item as Microsoft.Office.Interop.Outlook.MeetingItem; }
                    catch { }
                    // Non-mail items never set sSenderID, so for this and the task branches only
                    // the fallback GetRightSentItemsFolder can find a folder, and only with an oPa
                    // whose stamp matched.
                    if (myMeeting != null)
                    {
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myMeeting.PropertyAccessor;
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }
                else if (sMessageClass.StartsWith("IPM.TASKREQUEST.ACCEPT", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Task request accept
                    try { myTaskRequestAccept = Item as Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem; }
                    catch { }
                    if (myTaskRequestAccept != null)
                    {
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myTaskRequestAccept.PropertyAccessor;
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }
                else if (sMessageClass.StartsWith("IPM.TASKREQUEST.DECLINE", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Task request decline
                    try { myTaskRequestDecline = Item as Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem; }
                    catch { }
                    if (myTaskRequestDecline != null)
                    {
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myTaskRequestDecline.PropertyAccessor;
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }
                else if (sMessageClass.StartsWith("IPM.TASKREQUEST.UPDATE", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Task request update
                    try { myTaskRequestUpdate = Item as Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem; }
                    catch { }
                    if (myTaskRequestUpdate != null)
                    {
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myTaskRequestUpdate.PropertyAccessor;
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }
                else if (sMessageClass.StartsWith("IPM.TASKREQUEST", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Task request
                    try { myTaskRequest = Item as Microsoft.Office.Interop.Outlook.TaskRequestItem; }
                    catch { }
                    if (myTaskRequest != null)
                    {
                        string sStampedMachineName = null;
                        try
                        {
                            oPa = myTaskRequest.PropertyAccessor;
                            sStampedMachineName = oPa.GetProperty(sPropOriginatorMachineName).ToString();
                        }
                        catch { }
                        if (String.Compare(sStampedMachineName, sMachineName, true) != 0)
                        {
                            NAR(oPa);
                            oPa = null;
                        }
                    }
                }

                DebugOut("Before GetRightSentItemsFolderBySenderID(sSenderID)");
                // The sender-ID lookup runs first and does not look at the stamp, so a mail whose
                // sender matches a mailbox store is moved even if oPa was cleared above. The stamp
                // only gates the fallback, which receives null when it did not match this machine.
                oMAPIFolder = this.GetRightSentItemsFolderBySenderID(sSenderID);
                if (oMAPIFolder == null)
                {
                    DebugOut("Before GetRightSentItemsFolder(oPa)");
                    oMAPIFolder = this.GetRightSentItemsFolder(oPa);
                }
                // The stamped item's accessor is not needed past the lookups.
                NAR(oPa);
                oPa = null;
                // With no folder from either lookup the item stays where it is, and only the
                // releases at the end run.
                if (oMAPIFolder != null)
                {
                    DebugOut("oMAPIFolder != null");
                    if (sMessageClass.StartsWith("IPM.NOTE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Mail
                        try { myMail = (Microsoft.Office.Interop.Outlook.MailItem)myMail.Move(oMAPIFolder); }
                        catch { myMail = null; }
                        if (myMail != null)
                        {
                            DebugOut("myMail != null");
                            // oPa was released and cleared before the move; it now holds the moved
                            // item's accessor, which the release at the end of the method frees.
                            oPa = myMail.PropertyAccessor;
                            // Save runs only when SetAuthor reports that the Author property was
                            // written; otherwise the item is moved but not saved again.
                            if (this.SetAuthor(oPa))
                            {
                                DebugOut("before myMail.Save()");
                                try { myMail.Save(); }
                                catch (System.Exception ex) { DebugOut("Exception caught: " + ex.ToString()); }
                            }
                        }
                    }
                    else if (sMessageClass.StartsWith("IPM.SCHEDULE.MEETING", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Meeting request
                        try { myMeeting = (Microsoft.Office.Interop.Outlook.MeetingItem)myMeeting.Move(oMAPIFolder); }
                        catch { myMeeting = null; }
                        // Same move, author and save sequence as the mail branch, applied to the
                        // moved meeting item.
                        if (myMeeting != null)
                        {
                            oPa = myMeeting.PropertyAccessor;
                            if (this.SetAuthor(oPa))
                            {
                                myMeeting.Save();
                            }
                        }
                    }
                    else if (sMessageClass.StartsWith("IPM.TASKREQUEST.ACCEPT", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Task request accept
                        try { myTaskRequestAccept = (Microsoft.Office.Interop.Outlook.TaskRequestAcceptItem)myTaskRequestAccept.Move(oMAPIFolder); }
                        catch { myTaskRequestAccept = null; }
                        if (myTaskRequestAccept != null)
                        {
                            oPa = myTaskRequestAccept.PropertyAccessor;
                            if (this.SetAuthor(oPa))
                            {
                                myTaskRequestAccept.Save();
                            }
                        }
                    }
                    else if (sMessageClass.StartsWith("IPM.TASKREQUEST.DECLINE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Task request decline
                        try { myTaskRequestDecline = (Microsoft.Office.Interop.Outlook.TaskRequestDeclineItem)myTaskRequestDecline.Move(oMAPIFolder); }
                        catch { myTaskRequestDecline = null; }
                        if (myTaskRequestDecline != null)
                        {
                            oPa = myTaskRequestDecline.PropertyAccessor;
                            if (this.SetAuthor(oPa))
                            {
                                myTaskRequestDecline.Save();
                            }
                        }
                    }
                    else if (sMessageClass.StartsWith("IPM.TASKREQUEST.UPDATE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Task request update
                        try { myTaskRequestUpdate = (Microsoft.Office.Interop.Outlook.TaskRequestUpdateItem)myTaskRequestUpdate.Move(oMAPIFolder); }
                        catch { myTaskRequestUpdate = null; }
                        if (myTaskRequestUpdate != null)
                        {
                            oPa = myTaskRequestUpdate.PropertyAccessor;
                            if (this.SetAuthor(oPa))
                            {
                                myTaskRequestUpdate.Save();
                            }
                        }
                    }
                    else if (sMessageClass.StartsWith("IPM.TASKREQUEST", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Task request
                        try { myTaskRequest = (Microsoft.Office.Interop.Outlook.TaskRequestItem)myTaskRequest.Move(oMAPIFolder); }
                        catch { myTaskRequest = null; }
                        if (myTaskRequest != null)
                        {
                            oPa = myTaskRequest.PropertyAccessor;
                            if (this.SetAuthor(oPa))
                            {
                                myTaskRequest.Save();
                            }
                        }
                    }
                }
            }
            // Final release of every reference the method may hold. Variables untouched by the
            // branch taken are null, and NAR skips them.
            this.NAR(oAE);
            this.NAR(oPa);
            this.NAR(myMail);
            this.NAR(myMeeting);
            this.NAR(myTaskRequest);
            this.NAR(myTaskRequestAccept);
            this.NAR(myTaskRequestDecline);
            this.NAR(myTaskRequestUpdate);
            this.NAR(oMAPIFolder);
        }


        /// <summary>
        /// Replaces the item's named Author property with the display name of the namespace's
        /// current user. A failed delete is ignored, for example when no Author exists yet. Only a
        /// failure of SetProperty makes the result false, and a null accessor returns false without
        /// touching oNS.
        /// </summary>
        private bool SetAuthor(PropertyAccessor oPa)
        {
            DebugOut("SetAuthor begins");

            bool blnRetValue = false;
            if (oPa != null)
            {
                DebugOut("oPa != null");
                blnRetValue = true;
                try { oPa.DeleteProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Author"); }
                catch { }
                // The Recipient obtained here is released after its Name has been used.
                Microsoft.Office.Interop.Outlook.Recipient oRc = this.oNS.CurrentUser;
                DebugOut("oNS.CurrentUser.Name = " + oRc.Name);
                try { oPa.SetProperty("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Author", oRc.Name); }
                catch (System.Exception ex)
                {
                    DebugOut("Exception caught: " + ex.ToString());
                    blnRetValue = false;
                }
                NAR(oRc);
            }
            DebugOut("blnRetValue = " + blnRetValue.ToString());
            return blnRetValue;
        }

        /// <summary>
        /// This releases the runtime callable wrapper until its reference count reaches zero, so
        /// Outlook can free the object. The loop stops after about 50 releases so that a count that
        /// never drops cannot spin forever. Null and anything that is not a COM object are ignored.
        /// </summary>
        private void NAR(object o) //NAR = NullAndReleases
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try
                {
                    // iCnt starts at 1 only so the loop is entered. A wrapper with a count of 3
                    // returns 2, 1 and 0, so it takes three releases. The cap breaks after the
                    // 51st call.
                    int iCnt = 1;
                    int iCntLoops = 0;
                    while (iCnt > 0)
                    {
                        // ReleaseComObject returns the remaining count. Zero ends the loop.
                        iCnt = Marshal.ReleaseComObject(o);
                        iCntLoops++;
                        if (iCntLoops > 50)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // This clears only the method's own parameter. Callers that must not touch the
                    // released object again clear their own variable, as handleItemAdd does after
                    // NAR(oPa).
                    o = null;
                }
            }
        }

        /// <summary>
        /// Debug.WriteLine is conditional on the DEBUG symbol, so in builds without it these calls,
        /// including the string concatenation in their arguments, are removed.
        /// </summary>
        public static void DebugOut(string msg)
        {
            System.Diagnostics.Debug.WriteLine(msg);
        }
    }
}
