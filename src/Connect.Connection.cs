namespace UniSent2010_shared
{
    public partial class Connect
    {
        /// <summary>
        ///      Implements the OnConnection method of the IDTExtensibility2 interface.
        ///      Receives notification that the Add-in is being loaded: keeps the session's default
        ///      Sent Items and hooks its ItemAdd and the application's ItemSend.
        /// </summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
        {
            try { oOutlook = application as Microsoft.Office.Interop.Outlook.Application; }
            catch { }
            try { oNS = oOutlook.GetNamespace("MAPI"); }
            catch { }
            try { fldDefSent = oNS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail); }
            catch { }
            try { itemsSent = fldDefSent.Items; }
            catch { }
            try { itemsSent.ItemAdd += handleItemAdd; }
            catch { }
            try { oOutlook.ItemSend += Application_ItemSend; }
            catch { }
        }

        /// <summary>
        /// This unhooks both handlers and releases what OnConnection kept.
        /// </summary>
        private void Terminate()
        {
            try { itemsSent.ItemAdd -= handleItemAdd; }
            catch { }
            try { oOutlook.ItemSend -= Application_ItemSend; }
            catch { }
            NAR(itemsSent);
            itemsSent = null;
            NAR(fldDefSent);
            fldDefSent = null;
            NAR(oNS);
            oNS = null;
            NAR(oOutlook);
            oOutlook = null;
        }
    }
}
