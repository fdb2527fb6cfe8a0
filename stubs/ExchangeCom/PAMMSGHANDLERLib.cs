// Stand-in for the archive's native message handler (COM library PAMMSGHANDLERLib), which cannot
// be had here: it opens messages in the mailbox folders of the store folder and looks named
// properties up in the mailbox's namedprops.txt. See ComStandIn.cs.
using System;
using System.IO;
using System.Runtime.InteropServices;
using ExchangeCom;

namespace PAMMSGHANDLERLib
{
    public struct tagConnect_Info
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

    public interface MAPIService
    {
        object GetHandler(int type);
    }

    public class MAPIServiceClass : ComStandIn, MAPIService
    {
        static MAPIServiceClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        public object GetHandler(int type)
        {
            return new MsgOperationsClass();
        }
    }

    public interface MsgOperations
    {
        void Connect(ref tagConnect_Info connectInfo);
        object OpenMessage(string entryID, int openMode, string reserved);
        void Disconnect();
    }

    public class MsgOperationsClass : ComStandIn, MsgOperations
    {
        static MsgOperationsClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        private string _mailbox;

        public void Connect(ref tagConnect_Info connectInfo)
        {
            _mailbox = ExchangeStore.MailboxFolder(connectInfo.bsEmail, connectInfo.lPublic != 0);
        }

        /// <summary>Open mode bit 1 opens the message in the public folders, which Connect must have chosen.</summary>
        public object OpenMessage(string entryID, int openMode, string reserved)
        {
            if (_mailbox == null) throw new InvalidOperationException("Not connected");
            ExchangeStore.MessageFile(_mailbox, entryID);
            return new expEMailClass(_mailbox);
        }

        public void Disconnect()
        {
            _mailbox = null;
        }
    }

    public interface expEMail
    {
        int FindNamedProperty(int propertySet, string name, int id, int propertyType);
    }

    internal class expEMailClass : ComStandIn, expEMail
    {
        static expEMailClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        private readonly string _mailbox;

        public expEMailClass(string mailbox)
        {
            _mailbox = mailbox;
        }

        /// <summary>
        /// The property tag (id in the high word, propertyType in the low word) of the named property
        /// given by name, or by id where name is empty, in propertySet.
        /// </summary>
        public int FindNamedProperty(int propertySet, string name, int id, int propertyType)
        {
            string wanted = propertySet + " " + (string.IsNullOrEmpty(name) ? "#" + id : name);
            string file = Path.Combine(_mailbox, "namedprops.txt");
            string[] names = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            int index = Array.FindIndex(names, n => string.Equals(n.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw ExchangeStore.NotFound("Named property " + wanted);
            return ((0x8000 + index) << 16) | (propertyType & 0xFFFF);
        }
    }
}
