/*
 * Exposes COM mailbox operations to scripts: moving a message in a mailbox found by numeric id,
 * and resolving the id of a named property on a message from caller-supplied Exchange settings.
 * Each method builds mailbox and server descriptions, turns them into connection info through
 * MapiHelper, makes one COM call, and releases every COM object it created in a finally block.
 * Exceptions are caught, traced and stored in LastError, and the method returns false or 0 instead
 * of throwing. The only shared state is _lastError; it is overwritten on each failure and not
 * cleared on success, so callers should check the return value before reading LastError.
 */
using System;
using System.Runtime.InteropServices;
using PAMMAPISERVICESLib;
using PAMMSGHANDLERLib;
using SharedClasses.Common;
using SharedClasses.MAPI;
using PAMEXHANDLERLib;
using System.Diagnostics;

namespace ScriptAPI
{
  public class ScriptMailbox
  {
    /// <summary>
    /// Message of the most recent caught exception from any method. It starts empty and a later
    /// successful call leaves it unchanged.
    /// </summary>
    private string _lastError = string.Empty;
    /// <summary>
    /// Set to 1 here, and nothing in the class changes it.
    /// </summary>
    private int _version = 1;

    public string LastError
    {
      get
      {
        return _lastError;
      }
    }

    public int Version
    {
      get
      {
        return _version;
      }
    }

    public ScriptMailbox()
    {
      Trace.WriteLine("ScriptAPI >> ScriptMailbox >> Created");
    }

    /// <summary>
    /// Moves the message with entryID in mailbox mbxid to destinationFolder. The connection is
    /// always built as non-public, because false is passed to the connect builder. Returns true
    /// once the COM call returns without throwing.
    /// </summary>
    public bool MoveMessage(int mbxid, string entryID, string destinationFolder)
    {
      ArchiverHandlerClass archiverHandler = null;
      MailboxServiceClass mailServiceObject = null;

      try
      {
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> MoveMessage >> Entered >> " + mbxid + " " + entryID + " " + destinationFolder);

        archiverHandler = new ArchiverHandlerClass();
        // The identity is looked up by mailbox id, and its serverID then selects the Exchange
        // settings, so these two calls must run in this order.
        IUserIdent mailboxIdentification = (IUserIdent) archiverHandler.MailboxIdentification(mbxid);
        IExchangeInfo exchangeInfo = (IExchangeInfo) archiverHandler.GetExchangeInfo(mailboxIdentification.serverID);

        // ServerName is taken from the identity's SEARCHNAME field.
        ExpMailboxInfo mailBoxInfo = new ExpMailboxInfo
        {
          Email = mailboxIdentification.EMAIL,
          Alias = mailboxIdentification.ALIAS,
          ServerName = mailboxIdentification.SEARCHNAME,
          MailboxDN = mailboxIdentification.MAILBOXDN,
          ServerDN = mailboxIdentification.SERVERDN
        };

        // The COM settings hold flags as integers, and any nonzero value becomes true. For
        // example, EXPR_SSL of 1 gives ExprSSL true and 0 gives false.
        ExpServerInfo serverInfo = new ExpServerInfo
        {
          ExchangeVersion = exchangeInfo.VERSION,
          ExprServerExclusiveConnect = exchangeInfo.EXPR_SERVER_EXCLUSIVE_CONNECT != 0,
          ExprServer = exchangeInfo.EXPR_SERVER,
          ExprSSL = exchangeInfo.EXPR_SSL != 0,
          AuthPackage = exchangeInfo.AUTH_PACKAGE
        };

        Connect_Info mapiConnectInfo = MapiHelper.BuildPamMapiServicesConnectInfo(mailBoxInfo, serverInfo, false);

        mailServiceObject = new MailboxServiceClass();
        int msgForWholeFolder = 1024;
        // The connect info is passed by ref, so the COM call may update the local copy. The last
        // argument is an empty string.
        mailServiceObject.MoveMessage(ref mapiConnectInfo, msgForWholeFolder, entryID, destinationFolder, "");
        return true;
      }
      catch (Exception e)
      {
        // Only the message is kept for LastError, while the stack trace goes to the trace output.
        _lastError = e.Message;
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> MoveMessage >> " + e.Message + " " + e.StackTrace);
        return false;
      }
      finally
      {
        // The null checks cover a failure before an object exists. For example, if looking up the
        // identity throws, mailServiceObject is still null and only archiverHandler is released.
        if (archiverHandler != null)
        {
          Marshal.ReleaseComObject(archiverHandler);
          archiverHandler = null;
        }

        if (mailServiceObject != null)
        {
          Marshal.ReleaseComObject(mailServiceObject);
          mailServiceObject = null;
        }
      }
    }

    /// <summary>
    /// Same steps as the three-argument overload, except that isPublic is forwarded to the connect
    /// builder instead of a fixed false.
    /// </summary>
    public bool MoveMessage(int mbxid, string entryID, string destinationFolder, bool isPublic)
    {
      ArchiverHandlerClass archiverHandler = null;
      MailboxServiceClass mailServiceObject = null;

      try
      {
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> MoveMessage >> Entered >> " + mbxid + " " + entryID + " " + destinationFolder);

        archiverHandler = new ArchiverHandlerClass();
        IUserIdent mailboxIdentification = (IUserIdent)archiverHandler.MailboxIdentification(mbxid);
        IExchangeInfo exchangeInfo = (IExchangeInfo)archiverHandler.GetExchangeInfo(mailboxIdentification.serverID);

        ExpMailboxInfo mailBoxInfo = new ExpMailboxInfo
        {
          Email = mailboxIdentification.EMAIL,
          Alias = mailboxIdentification.ALIAS,
          ServerName = mailboxIdentification.SEARCHNAME,
          MailboxDN = mailboxIdentification.MAILBOXDN,
          ServerDN = mailboxIdentification.SERVERDN
        };

        ExpServerInfo serverInfo = new ExpServerInfo
        {
          ExchangeVersion = exchangeInfo.VERSION,
          ExprServerExclusiveConnect = exchangeInfo.EXPR_SERVER_EXCLUSIVE_CONNECT != 0,
          ExprServer = exchangeInfo.EXPR_SERVER,
          ExprSSL = exchangeInfo.EXPR_SSL != 0,
          AuthPackage = exchangeInfo.AUTH_PACKAGE
        };

        Connect_Info mapiConnectInfo = MapiHelper.BuildPamMapiServicesConnectInfo(mailBoxInfo, serverInfo, isPublic);

        mailServiceObject = new MailboxServiceClass();
        int msgForWholeFolder = 1024;
        mailServiceObject.MoveMessage(ref mapiConnectInfo, msgForWholeFolder, entryID, destinationFolder, "");
        return true;
      }
      catch (Exception e)
      {
        _lastError = e.Message;
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> MoveMessage >> " + e.Message + " " + e.StackTrace);
        return false;
      }
      finally
      {
        if (archiverHandler != null)
        {
          Marshal.ReleaseComObject(archiverHandler);
          archiverHandler = null;
        }

        if (mailServiceObject != null)
        {
          Marshal.ReleaseComObject(mailServiceObject);
          mailServiceObject = null;
        }
      }
    }

    /// <summary>
    /// Returns the id of the property named propertyName on the message entryID. The Exchange
    /// settings come from the caller rather than from an archiver lookup. A result of 0 is also
    /// what any caught failure returns.
    /// </summary>
    public int FindNamedProperty(ExchangeInfo exchangeInfo, bool isPublic, string emailAddress, string mailboxDN, string entryID, string propertyName, int propertySet, int propertyType)
    {
      MAPIService mapiService = null;
      MsgOperations msgOperations = null;
      expEMail email = null;

      try
      {
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> FindNamedProperty >> Entered >> " + entryID);

        // emailAddress fills both Email and Alias.
        ExpMailboxInfo mailBoxInfo = new ExpMailboxInfo
        {
          Email = emailAddress,
          Alias = emailAddress,
          ServerName = exchangeInfo.ServerName,
          MailboxDN = mailboxDN,
          ServerDN = exchangeInfo.ServerDN
        };

        ExpServerInfo serverInfo = new ExpServerInfo
        {
          ExchangeVersion = exchangeInfo.Version,
          ExprServerExclusiveConnect = exchangeInfo.ExprServerExclusiveConnect,
          ExprServer = exchangeInfo.ExprServer,
          ExprSSL = exchangeInfo.ExprSSL,
          AuthPackage = exchangeInfo.AuthPackage
        };

        // This builder produces the message-handler form of connect info (tagConnect_Info), not
        // the Connect_Info used by MoveMessage.
        tagConnect_Info mapiConnectInfo = MapiHelper.BuildPamMsgHandlerConnectInfo(mailBoxInfo, serverInfo, isPublic);

        mapiService = new MAPIServiceClass();
        // The handler at index 0 is cast to MsgOperations. If the cast fails, the
        // InvalidCastException is caught below and 0 is returned.
        msgOperations = (MsgOperations) mapiService.GetHandler(0);

        // Bit flags for OpenMessage: isPublic true gives openMode 1, and false leaves it 0.
        int openMode = 0;

        if (isPublic)
        {
          openMode |= 1;
        }

        // Connect must come before OpenMessage, which runs in the session opened here.
        msgOperations.Connect(ref mapiConnectInfo);

        email = (expEMail)msgOperations.OpenMessage(entryID, openMode, string.Empty);
        // The lookup is by name, so the numeric id argument is 0.
        int propertyID = email.FindNamedProperty(propertySet, propertyName, 0, propertyType);
        
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> FindNamedProperty >> " + propertyID.ToString());
        return propertyID;
      }
      catch (Exception e)
      {
        _lastError = e.Message;
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> FindNamedProperty >> " + e.ToString());
        return 0;
      }
      finally
      {
        // Objects are released in reverse order of creation: the message first, then the handler
        // after Disconnect, then the service.
        if (email != null)
        {
          Marshal.ReleaseComObject(email);
          email = null;
        }

        if (msgOperations != null)
        {
          // Disconnect ends the session opened by Connect before the handler's COM reference is
          // released.
          msgOperations.Disconnect();
          Marshal.ReleaseComObject(msgOperations);
          msgOperations = null;
        }

        if (mapiService != null)
        {
          Marshal.ReleaseComObject(mapiService);
          mapiService = null;
        }
      }
    }

    /// <summary>
    /// Overload that identifies the property by numeric propertyID and an empty name instead of by
    /// name. It holds the handler as the concrete MsgOperationsClass type.
    /// </summary>
    public int FindNamedProperty(ExchangeInfo exchangeInfo, bool isPublic, string emailAddress, string mailboxDN, string entryID, int propertyID, int propertySet, int propertyType)
    {
      MAPIServiceClass mapiService = null;
      MsgOperationsClass msgOperations = null;
      expEMail email = null;

      try
      {
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> FindNamedProperty >> Entered >> " + entryID);

        ExpMailboxInfo mailBoxInfo = new ExpMailboxInfo
        {
          Email = emailAddress,
          Alias = emailAddress,
          ServerName = exchangeInfo.ServerName,
          MailboxDN = mailboxDN,
          ServerDN = exchangeInfo.ServerDN
        };

        ExpServerInfo serverInfo = new ExpServerInfo
        {
          ExchangeVersion = exchangeInfo.Version,
          ExprServerExclusiveConnect = exchangeInfo.ExprServerExclusiveConnect,
          ExprServer = exchangeInfo.ExprServer,
          ExprSSL = exchangeInfo.ExprSSL,
          AuthPackage = exchangeInfo.AuthPackage
        };

        tagConnect_Info mapiConnectInfo = MapiHelper.BuildPamMsgHandlerConnectInfo(mailBoxInfo, serverInfo, isPublic);

        mapiService = new MAPIServiceClass();
        msgOperations = (MsgOperationsClass)mapiService.GetHandler(0);

        int openMode = 0;

        if (isPublic)
        {
          openMode |= 1;
        }

        msgOperations.Connect(ref mapiConnectInfo);

        email = (expEMail)msgOperations.OpenMessage(entryID, openMode, string.Empty);
        // The result is returned directly and not traced, unlike the name-based overload.
        return email.FindNamedProperty(propertySet, string.Empty, propertyID, propertyType);
      }
      catch (Exception e)
      {
        _lastError = e.Message;
        Trace.WriteLine("ScriptAPI >> ScriptMailbox >> FindNamedProperty >> " + e.ToString());
        return 0;
      }
      finally
      {
        if (email != null)
        {
          Marshal.ReleaseComObject(email);
          email = null;
        }

        if (msgOperations != null)
        {
          // Same teardown as the name-based overload: disconnect, then release the handler.
          msgOperations.Disconnect();
          Marshal.ReleaseComObject(msgOperations);
          msgOperations = null;
        }

        if (mapiService != null)
        {
          Marshal.ReleaseComObject(mapiService);
          mapiService = null;
        }
      }
    }
  }
}
