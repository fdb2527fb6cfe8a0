// Stand-in for the archive's native mailbox services (COM library PAMMAPISERVICESLib), which
// cannot be had here: it works on the mailbox folders of the store folder. See ComStandIn.cs.
using System.IO;
using System.Runtime.InteropServices;
using ExchangeCom;

namespace PAMMAPISERVICESLib
{
    public struct Connect_Info
    {
        public string bsEmail;
        public string bsAlias;
        public string bsServer;
        public string bsMailboxDN;
        public string bsServerDN;
        public int lVersion;
        public int lExprExclusiveConnect;
        public string bsExprServer;
        public int lExprSSL;
        public string bsAuthPackage;
        public int lPublic;
    }

    public class MailboxServiceClass : ComStandIn
    {
        static MailboxServiceClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        /// <summary>Moves the message entryID into the mailbox's existing folder destinationFolder.</summary>
        public void MoveMessage(ref Connect_Info connectInfo, int flags, string entryID, string destinationFolder, string reserved)
        {
            string mailbox = ExchangeStore.MailboxFolder(connectInfo.bsEmail, connectInfo.lPublic != 0);
            string source = ExchangeStore.MessageFile(mailbox, entryID);
            string target = Path.Combine(mailbox, destinationFolder.Trim('\\', '/').Replace('\\', '/'));
            if (!Directory.Exists(target)) throw ExchangeStore.NotFound("Folder " + destinationFolder);
            File.Move(source, Path.Combine(target, Path.GetFileName(source)));
        }
    }
}
