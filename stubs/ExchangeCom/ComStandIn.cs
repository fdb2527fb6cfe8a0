// Stand-in for the archive's native COM mail handlers, which cannot be had here: the common base
// and the folder the stand-ins work on. Every stand-in class derives from ComStandIn, whose
// [ComImport] makes Mono treat it as a COM object, so the code's Marshal.ReleaseComObject calls
// accept it; each class's static constructor registers ExchangeStore.CreateComObject, which
// gives Mono the COM identity it asks for when the class is created (Mono prints one warning
// that the base's constructor has no internal call). The folder (appSettings "exchangestore") holds:
//   archive/DOCGUID.eml                 archived messages (MIME)
//   mailboxes/MBXID/mailbox.properties  EMAIL, ALIAS, SEARCHNAME, MAILBOXDN, SERVERDN, SERVERID
//   mailboxes/MBXID/FOLDER/.../ENTRYID.eml  the mailbox's messages
//   mailboxes/MBXID/namedprops.txt      the mailbox's named properties, "SET NAME" or "SET #ID" a
//                                       line, the first having the id 0x8000
//   servers/SERVERID.properties         VERSION, EXPR_SERVER_EXCLUSIVE_CONNECT, EXPR_SERVER,
//                                       EXPR_SSL, AUTH_PACKAGE
//   public/                             the public folders, laid out as a mailbox
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ExchangeCom
{
    [ComImport, Guid("5C3E9A0E-2B7D-4E43-9F0A-6B1D2F8C4A71")]
    public class ComStandIn
    {
    }

    public static class ExchangeStore
    {
        private static string _root;

        public static string Root
        {
            get { return _root ?? ConfigurationManager.AppSettings["exchangestore"]; }
            set { _root = value; }
        }

        /// <summary>The unknown interface behind a new stand-in object (see the top of this file).</summary>
        public static IntPtr CreateComObject(IntPtr aggregator)
        {
            return Marshal.GetIUnknownForObject(new object());
        }

        /// <summary>The error a native handler raises for something that is not there (MAPI_E_NOT_FOUND).</summary>
        public static COMException NotFound(string what)
        {
            return new COMException(what + " not found", unchecked((int)0x8004010F));
        }

        public static Dictionary<string, string> ReadProperties(string path)
        {
            if (!File.Exists(path)) throw NotFound(path);
            return File.ReadAllLines(path).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The folder of the mailbox whose EMAIL is email, or the public folders.</summary>
        public static string MailboxFolder(string email, bool isPublic)
        {
            if (isPublic) return Path.Combine(Root, "public");
            string mailboxes = Path.Combine(Root, "mailboxes");
            foreach (string folder in Directory.Exists(mailboxes) ? Directory.GetDirectories(mailboxes) : new string[0])
            {
                string properties = Path.Combine(folder, "mailbox.properties");
                if (File.Exists(properties) && string.Equals(ReadProperties(properties)["EMAIL"], email, StringComparison.OrdinalIgnoreCase))
                    return folder;
            }
            throw NotFound("Mailbox " + email);
        }

        /// <summary>The file of the message entryID anywhere in the mailbox folder.</summary>
        public static string MessageFile(string mailboxFolder, string entryID)
        {
            string file = Directory.Exists(mailboxFolder) ? Directory.GetFiles(mailboxFolder, entryID + ".eml", SearchOption.AllDirectories).FirstOrDefault() : null;
            if (file == null) throw NotFound("Message " + entryID);
            return file;
        }
    }
}
