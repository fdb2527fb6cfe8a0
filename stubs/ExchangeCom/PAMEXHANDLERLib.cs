// Stand-in for the archive's native handlers (COM library PAMEXHANDLERLib), which cannot be had
// here: archived messages, mailbox identities and server records come from the store folder.
// See ComStandIn.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ExchangeCom;

namespace PAMEXHANDLERLib
{
    public class AspHandlerClass : ComStandIn
    {
        static AspHandlerClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        /// <summary>A temporary copy of the archived message docguid, which the caller deletes.</summary>
        public string GetMSGFileOnly(string docguid, int version, int flags, string user)
        {
            string archived = Path.Combine(ExchangeStore.Root, "archive", docguid + ".eml");
            if (!File.Exists(archived)) throw ExchangeStore.NotFound("Document " + docguid);
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eml");
            File.Copy(archived, copy);
            return copy;
        }
    }

    public interface IUserIdent
    {
        string EMAIL { get; }
        string ALIAS { get; }
        string SEARCHNAME { get; }
        string MAILBOXDN { get; }
        string SERVERDN { get; }
        int serverID { get; }
    }

    public interface IExchangeInfo
    {
        int VERSION { get; }
        int EXPR_SERVER_EXCLUSIVE_CONNECT { get; }
        string EXPR_SERVER { get; }
        int EXPR_SSL { get; }
        string AUTH_PACKAGE { get; }
    }

    public class ArchiverHandlerClass : ComStandIn
    {
        static ArchiverHandlerClass() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

        private class Record : ComStandIn, IUserIdent, IExchangeInfo
        {
            static Record() { ExtensibleClassFactory.RegisterObjectCreationCallback(ExchangeStore.CreateComObject); }

            private readonly Dictionary<string, string> Values;

            // set here, not from outside: Mono reaches a COM object's fields from outside through a proxy that cannot
            public Record(Dictionary<string, string> values) { Values = values; }

            private string Text(string key) { string v; return Values.TryGetValue(key, out v) ? v : ""; }
            private int Number(string key) { int n; return int.TryParse(Text(key), out n) ? n : 0; }
            public string EMAIL { get { return Text("EMAIL"); } }
            public string ALIAS { get { return Text("ALIAS"); } }
            public string SEARCHNAME { get { return Text("SEARCHNAME"); } }
            public string MAILBOXDN { get { return Text("MAILBOXDN"); } }
            public string SERVERDN { get { return Text("SERVERDN"); } }
            public int serverID { get { return Number("SERVERID"); } }
            public int VERSION { get { return Number("VERSION"); } }
            public int EXPR_SERVER_EXCLUSIVE_CONNECT { get { return Number("EXPR_SERVER_EXCLUSIVE_CONNECT"); } }
            public string EXPR_SERVER { get { return Text("EXPR_SERVER"); } }
            public int EXPR_SSL { get { return Number("EXPR_SSL"); } }
            public string AUTH_PACKAGE { get { return Text("AUTH_PACKAGE"); } }
        }

        public object MailboxIdentification(int mbxid)
        {
            return new Record(ExchangeStore.ReadProperties(Path.Combine(ExchangeStore.Root, "mailboxes", mbxid.ToString(), "mailbox.properties")));
        }

        public object GetExchangeInfo(int serverID)
        {
            return new Record(ExchangeStore.ReadProperties(Path.Combine(ExchangeStore.Root, "servers", serverID + ".properties")));
        }
    }
}
