using System;

using PAMPostProcessAssembly;
using ScriptAPI;

namespace PostProcessBelberelFax
{
	///
	/// BelberelFax is a post process plugin for the gateway. It processes all documents
	/// from the mailbox and inserts them into the DB for the fax vendor to collect.
	///
	public class BelberelFax : ExchangePAMPostProcessBase
	{
		#region private database object

		private DBBelberelFax _db;

		/// <summary>
		/// Created on first use from the config entries for _programID, then reused for every later
		/// message.
		/// </summary>
		private DBBelberelFax DB
		{
			get
			{
				if (_db == null)
					_db = new DBBelberelFax(
						_config.DebugPlugin[_programID],
						_config.dbType[_programID],
						_config.connString[_programID],
						_config.schema[_programID],
						_pluginId);

				return _db;
			}
		}

		#endregion

		#region Process Function

		override protected ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
		{
			try
			{
				System.Diagnostics.Trace.WriteLine("PostProcessBelberelFax >> Processing document");

				return InsIntoCwdEventStore(ppMsg, ppDoc);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("PostProcessBelberelFax >> ProcessMessage >> Exception: " + ex.ToString());

				return ProcessResult.FAILED;
			}
		}

		#endregion

		protected ProcessResult InsIntoCwdEventStore(SMessageInfo ppMsg, PostProcessDocument ppDoc)
		{
			try
			{
				string primaryRecipient = string.Empty;

				// Recipient
				if (ppMsg.ContactsList != null && ppMsg.ContactsList.Count > 0)
				{
					foreach (SContactInfo ci in ppMsg.ContactsList)
					{
						// Only the first contact with Type 1 is used; the loop breaks after it.
						// With no such contact, primaryRecipient stays empty, and the mapping
						// lookup then runs with an empty address.
						if (ci.Type == 1)
						{
							// Example: ci.DisplayName = "faxnumber/g=Belberel/s=FAX" use ci.DisplayName instead of Email Address ci.Address = "Belberel/s=FAX/g=faxnumber"
							primaryRecipient = ci.DisplayName;

							// A display name containing "/o=" is treated as a mailbox DN and
							// replaced by the mailbox's display name. If the lookup finds nothing,
							// the raw DN is kept.
							if (ci.DisplayName.IndexOf("/o=", StringComparison.InvariantCultureIgnoreCase) >= 0)
							{
								System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax [{0}] >> InsIntoCwdEventStore >> The recipient is in mailboxDN format: {1}", _pluginId, ci.DisplayName));
								string type = DB.FindMailboxNameByMailboxDN(ci.DisplayName);
								if (!string.IsNullOrEmpty(type))
									primaryRecipient = type;
							}

							break;
						}
					}
				}

				// This query return only one value
				string hsmid = DB.GetHsmIdFromDOCSEQID(ppDoc.DocSeqId);

				// This query return only one value
				string messageType = DB.GetEmailMessagetypeMapping(primaryRecipient);

				System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax [{0}] >> InsIntoCwdEventStore >> Message type mapping: {1} - {2}", _pluginId, primaryRecipient, messageType));

				// Event status 0 and the local current time mark a newly queued event.
				DB.InsertIntoCWDEventStore(DateTime.Now, 0, hsmid, ppMsg.DOCGUID, ppMsg.DisplayFrom, primaryRecipient, messageType, ppMsg.SentDate);

				System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax [{0}] >> InsIntoCwdEventStore >> Object Key ({1}) inserted to the 'CwdEventStore' table !", _pluginId, ppDoc.DocSeqId));
				// Returning OK after the insert tells the gateway the document is
				// finished. Any exception above yields FAILED instead.
				return ProcessResult.OK;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(string.Format("PostProcessBelberelFax [{0}] >> InsIntoCwdEventStore >> Exception: {1}", _pluginId, ex.ToString()));
				return ProcessResult.FAILED;
			}
		}
	}
}
