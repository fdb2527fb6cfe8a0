using System;
using SharedClasses.Common;

namespace SharedClasses.MAPI
{
	/// <summary>
	/// Conversions between the script API and the native mail handlers' connection records and
	/// variant values.
	/// </summary>
	public static class MapiHelper
	{
		/// <summary>
		/// Null, DBNull or values that cannot be converted return DateTime.MinValue. Years before
		/// 1800 are clamped to 1800-01-01.
		/// </summary>
		public static DateTime GetDateTimeFromVariant(object comDate)
		{
			try
			{
				if (comDate == null || comDate == DBNull.Value)
				{
					return DateTime.MinValue;
				}
				DateTime result = Convert.ToDateTime(comDate);
				if (result.Year < 1800)
				{
					result = new DateTime(1800, 1, 1);
				}
				return result;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("MapiHelper >> GetDateTimeFromVariant >> Exception >> " + e.ToString());
				return DateTime.MinValue;
			}
		}

		public static PAMMAPISERVICESLib.Connect_Info BuildPamMapiServicesConnectInfo(ExpMailboxInfo mailbox, ExpServerInfo server, bool isPublic)
		{
			PAMMAPISERVICESLib.Connect_Info info = new PAMMAPISERVICESLib.Connect_Info();
			info.bsEmail = mailbox.Email;
			info.bsAlias = mailbox.Alias;
			info.bsServer = mailbox.ServerName;
			info.bsMailboxDN = mailbox.MailboxDN;
			info.bsServerDN = mailbox.ServerDN;
			info.lVersion = server.ExchangeVersion;
			info.lExprExclusiveConnect = server.ExprServerExclusiveConnect ? 1 : 0;
			info.bsExprServer = server.ExprServer;
			info.lExprSSL = server.ExprSSL ? 1 : 0;
			info.bsAuthPackage = server.AuthPackage;
			info.lPublic = isPublic ? 1 : 0;
			return info;
		}

		public static PAMMSGHANDLERLib.tagConnect_Info BuildPamMsgHandlerConnectInfo(ExpMailboxInfo mailbox, ExpServerInfo server, bool isPublic)
		{
			PAMMSGHANDLERLib.tagConnect_Info info = new PAMMSGHANDLERLib.tagConnect_Info();
			info.bsEmail = mailbox.Email;
			info.bsAlias = mailbox.Alias;
			info.bsServer = mailbox.ServerName;
			info.bsMailboxDN = mailbox.MailboxDN;
			info.bsServerDN = mailbox.ServerDN;
			info.lVersion = server.ExchangeVersion;
			info.lExprExclusiveConnect = server.ExprServerExclusiveConnect ? 1 : 0;
			info.bsExprServer = server.ExprServer;
			info.lExprSSL = server.ExprSSL ? 1 : 0;
			info.bsAuthPackage = server.AuthPackage;
			info.lPublic = isPublic ? 1 : 0;
			return info;
		}
	}
}
