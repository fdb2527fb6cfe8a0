/*
 * Builds an SMessageInfo from a message file, either from a local path through an OWA renderer and
 * message reader, or by fetching the file for a document id. On the id path a journal report is
 * detected, its envelope is reread, and the recipients parsed from its text body are merged into
 * the MAPI recipient list. COM objects are released in finally blocks, failures are traced and
 * return null, and a fetched file is deleted after use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using EXCHANGEPAMATTACHMENTLib;
using PAMEXHANDLERLib;
using SharedClasses.MAPI;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScriptAPI
{
	public class MessageInfo
	{
		public MessageInfo()
		{
		}

		#region journal

		/// <summary>
		/// Parses recipients from a journal envelope body. It sets envelopeType to 1 when a marker
		/// below occurs anywhere in the body, and to 0 otherwise; only lines that start with a
		/// marker are parsed.
		/// </summary>
		private List<SContactInfo> ParseRecipients(String body, ref int envelopeType)
		{
			envelopeType = 0; // old

			List<SContactInfo> recipients = new List<SContactInfo>();

			if (body.IndexOf("Recipient:") >= 0 ||
				body.IndexOf("To:") >= 0 ||
				body.IndexOf("Cc:") >= 0 ||
				body.IndexOf("Bcc:") >= 0)
			{
				envelopeType = 1; // exchange 2003

				StringReader reader = new StringReader(body);

				String line;
				do
				{
					line = reader.ReadLine();
					if (line != null)
					{
						#region Receiver types
						String address = null;
						int recipientType = -1;

						// The Substring offsets are the prefix lengths: 10, 3 and 4. 'Recipient:'
						// lines keep type -1 for AnalyseJournalEx to fill in, while To, Cc and Bcc
						// map to 1, 2 and 3.
						if (line.StartsWith("Recipient:"))
						{
							address = line.Substring(10);
						}
						else
						{
							if (line.StartsWith("To:"))
							{
								address = line.Substring(3);
								recipientType = 1;
							}
							if (line.StartsWith("Cc:"))
							{
								address = line.Substring(3);
								recipientType = 2;
							}
							if (line.StartsWith("Bcc:"))
							{
								address = line.Substring(4);
								recipientType = 3;
							}
						}
						#endregion

						if (address != null)
						{
							String expandedAddress = String.Empty;

							String email = address.Trim();
							// The address is cut at ', Expanded:' or, if that is absent, at ',
							// Forwarded:', and the text after the next colon becomes
							// ExpandedAddress. For example, 'x, Expanded: y' gives email 'x' and
							// expanded address 'y'.
							int splitPos = email.IndexOf(", Expanded:");
							if (splitPos < 0)
							{
								splitPos = email.IndexOf(", Forwarded:");
							}

							if (splitPos >= 0)
							{
								email = email.Substring(0, splitPos);
								System.Diagnostics.Trace.WriteLine("Email address: " + email);
								expandedAddress = address.Substring(splitPos);
								expandedAddress = expandedAddress.Substring(expandedAddress.IndexOf(":") + 1);
								expandedAddress = expandedAddress.Trim();
							}

							SContactInfo sInfo = new SContactInfo("SMTP", email, email, recipientType, 0);
							sInfo.ExpandedAddress = expandedAddress;

							recipients.Add(sInfo);
						}
					}
				}
				while (line != null);
			}
			else
			{
				// execute websdk - 2007, 2010

				body = body.Remove(0, body.IndexOf("Recipients:"));

				// The body now starts at 'Recipients:', and the ReadLine below skips that line. If
				// that text is missing, the Remove call throws and AnalyseJournalEx returns null.
				StringReader reader = new StringReader(body);

				reader.ReadLine();
				String line = "";
				// Takes the quoted text as name and the text between a lowercase '<smtp:' and '>'
				// as mail, so '"N" <smtp:m>' gives name N and mail m. Lines that do not match are
				// skipped.
				Regex regex = new Regex(".*\"(?<name>.*)\".*<smtp:(?<mail>.*)>.*");

				while ((line = reader.ReadLine()) != null)
				{
					Match match = regex.Match(line);
					if (match.Success)
					{
						SContactInfo sInfo = new SContactInfo("SMTP", match.Groups["name"].Value, match.Groups["mail"].Value, 0, 0);

						// A recipient is dropped as a duplicate only when both email and display
						// name match, ignoring case; every recipient added here gets type 0.
						bool run = false;
						foreach (SContactInfo scontact in recipients)
						{
							if (String.Compare(scontact.Email, sInfo.Email, true) == 0 && String.Compare(scontact.DisplayName, sInfo.DisplayName, true) == 0)
							{
								run = true;
								break;
							}
						}

						if (!run)
						{
							recipients.Add(sInfo);
						}
					}
				}
			}

			return recipients;
		}

		/// <summary>
		/// Rereads the file as an envelope, passing 7 where Analyse passes 1, copies the received
		/// date from msgInfo and merges the parsed recipients into it. The caller owns and releases
		/// the result; on an exception the envelope is released here and null is returned.
		/// </summary>
		private MsgInfo AnalyseJournalEx(String msgPath, String body, MsgInfo msgInfo)
		{
			Trace.WriteLine("MessageInfo >> AnalyseJournalEx");
			MsgReader msgReaderObject = null;
			MsgInfo envInfo = null;

			try
			{
				msgReaderObject = new MsgReaderClass();
				envInfo = msgReaderObject.ReadMessage(msgPath, 7) as MsgInfo;
				envInfo.ReceivedDate = msgInfo.ReceivedDate;

				int envelopeType = 0;
				List<SContactInfo> recipients = ParseRecipients(body, ref envelopeType);

				// Parsed recipients whose email matches a MAPI recipient are dropped, with each
				// MAPI recipient removing at most one. The rest are added with type 3, the value
				// ParseRecipients gives Bcc lines.
				if (envelopeType == 0)
				{
					#region Exchange 2010

					// remove all recipients which are already in the 'to', 'cc' or 'bcc' list

					for (int index = 0; index < envInfo.RecipientCount(); ++index)
					{
						structContactInfo toRemove = envInfo.GetRecipientByIndex(index);

						SContactInfo exists = null;
						foreach (SContactInfo rec in recipients)
						{
							if (String.Compare(rec.Email, toRemove.bsEmail, true) == 0)
							{
								exists = rec;
								break;
							}
						}

						if (exists != null)
						{
							recipients.Remove(exists);
						}
					}

					foreach (SContactInfo rec in recipients)
					{
						envInfo.AddRecipient(3, rec.DisplayName, rec.Email, rec.AddressType, rec.DisplayType);
					}

					#endregion
				}
				else if (envelopeType == 1)
				{
					#region Exchange 2003

					// update the old entries

					for (int i = 0; i < envInfo.RecipientCount(); i++)
					{
						structContactInfo entry = envInfo.GetRecipientByIndex(i);

						// A match by email or by expanded address copies the display name, and the
						// type if it is still -1, before any removal happens. Contacts matched
						// only by expanded address survive the removal and are added with that
						// type and name.
						foreach (SContactInfo contact in recipients)
						{
							if (String.Compare(contact.Email, entry.bsEmail, true) == 0 ||
								String.Compare(contact.ExpandedAddress, entry.bsEmail, true) == 0)
							{
								if (contact.Type == -1)
								{
									contact.Type = entry.lType;
								}

								contact.DisplayName = entry.bsDisplayName;
							}
						}
					}

					// remove entries which are still in the main mapi list

					for (int index = 0; index < envInfo.RecipientCount(); ++index)
					{
						structContactInfo toRemove = envInfo.GetRecipientByIndex(index);

						SContactInfo exists = null;
						foreach (SContactInfo rec in recipients)
						{
							if (String.Compare(rec.Email, toRemove.bsEmail, true) == 0)
							{
								exists = rec;
								break;
							}
						}

						if (exists != null)
						{
							recipients.Remove(exists);
						}
					}

					// add the new entries

					foreach (SContactInfo rec in recipients)
					{
						envInfo.AddRecipient(rec.Type, rec.DisplayName, rec.Email, rec.AddressType, rec.DisplayType);
					}

					#endregion
				}

				return envInfo;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> AnalyseJournal >> " + ex.ToString());
				if (envInfo != null)
					Marshal.ReleaseComObject(envInfo);
				return null;
			}
			finally
			{
				if (msgReaderObject != null)
				{
					Marshal.ReleaseComObject(msgReaderObject);
					msgReaderObject = null;
				}
			}
		}

		#endregion

		public SMessageInfo Analyse(String filePath)
		{
			EXCHANGEPAMATTACHMENTLib.MsgReaderClass msgReader = null;
			EXCHANGEPAMATTACHMENTLib.OWARenderer owa = null;
			EXCHANGEPAMATTACHMENTLib.MsgInfo info = null;

			try
			{
				SMessageInfo sinfo = new SMessageInfo(String.Empty);

				owa = new OWARendererClass();
				owa.AnalyseMSG(filePath, Path.GetDirectoryName(filePath), 1);

				msgReader = new MsgReaderClass();
				object message = msgReader.ReadMessage(filePath, 1);

				try
				{
					// A failed cast leaves info null. ReadFromExternOWA then catches its own
					// exception, so the result keeps empty lists and default values.
					info = (MsgInfo)message;
				}
				catch (Exception pex)
				{
					System.Diagnostics.Trace.WriteLine("Error MsgInfo >> " + pex.ToString());
				}

				sinfo.ReadFromExternOWA(info, owa);

				return sinfo;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> " + ex.ToString());
				return null;
			}
			finally
			{
				if (owa != null)
				{
					Marshal.ReleaseComObject(owa);
					owa = null;
				}				
				
				if (info != null)
				{
					Marshal.ReleaseComObject(info);
					info = null;
				}

				if (msgReader != null)
				{
					Marshal.ReleaseComObject(msgReader);
					msgReader = null;
				}
			}
		}

		/// <summary>
		/// Fetches the file for docguid through the handler, reads it and, for a journal report,
		/// merges its envelope. The fetched file is deleted in finally on every exit, including
		/// success.
		/// </summary>
		public SMessageInfo Analyse(string docguid, int flag)
		{
			PAMEXHANDLERLib.AspHandlerClass aspHandler = null;
			EXCHANGEPAMATTACHMENTLib.MsgReaderClass msgReader = null;
			EXCHANGEPAMATTACHMENTLib.MsgInfo info = null;
			EXCHANGEPAMATTACHMENTLib.MsgInfo jinfo = null;

			String filePath = null;

			try
			{
				SMessageInfo sinfo = new SMessageInfo(docguid);
				aspHandler = new PAMEXHANDLERLib.AspHandlerClass();

				filePath = aspHandler.GetMSGFileOnly(docguid, 0, 0, "");

				msgReader = new MsgReaderClass();
				object message = msgReader.ReadMessage(filePath, 1);

				try
				{
					info = (MsgInfo)message;
				}
				catch (Exception pex)
				{
					System.Diagnostics.Trace.WriteLine("Error MsgInfo >> " + pex.ToString());
				}

				bool isJournalReport = false;

				// A journal report is recognised by the property value 'EXJOURNALREPORT', ignoring
				// case, or else by 'X-MS-Journal-Report:' in the internet header. A null info
				// makes this call throw, so the method returns null.
				String journal = FindJournalProperty(info);
				if (journal != null && journal.ToUpper() == "EXJOURNALREPORT")
				{
					isJournalReport = true;
				}

				if (!isJournalReport)
				{
					String internetHeader = FindInternetHeader(info);
					if (internetHeader != null && internetHeader.Contains("X-MS-Journal-Report:"))
					{
						isJournalReport = true;
					}
				}

				if (isJournalReport)
				{
					jinfo = AnalyseJournalEx(filePath, info.TextBody, info);
				}

				// A null jinfo, whether from a plain message or a failed envelope analysis, falls
				// back to copying the message itself. Journal results keep the message's text as
				// the envelope body.
				if (jinfo != null)
				{
					sinfo.ReadFromExtern(jinfo);
					sinfo.SetJournalMessage(info.TextBody);
				}
				else
				{
					sinfo.ReadFromExtern(info);
				}

				return sinfo;
			}
			catch (ThreadAbortException ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> " + ex.ToString());
				return null;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> " + ex.ToString());
				return null;
			}
			finally
			{
				if (aspHandler != null)
				{
					Marshal.ReleaseComObject(aspHandler);
					aspHandler = null;
				}
	
				if (msgReader != null)
				{
					Marshal.ReleaseComObject(msgReader);
					msgReader = null;
				}
				
				if (info != null)
				{
					Marshal.ReleaseComObject(info);
					info = null;
				}

				if (jinfo != null)
				{
					Marshal.ReleaseComObject(jinfo);
					jinfo = null;
				}

				if (filePath != null)
				{
					File.Delete(filePath);
					filePath = null;
				}
			}
		}

		/// <summary>
		/// Tries the first property name and falls back to the second only when the first returns
		/// null; returns null if neither exists. FindJournalProperty uses the same pattern.
		/// </summary>
		private String FindInternetHeader(MsgInfo info)
		{
			String internetHeader = null;

			object header = info.GetPropertyByName("007D001F");
			if (header == null)
			{
				object ansiHeader = info.GetPropertyByName("007D001E");
				if (ansiHeader != null)
				{
					internetHeader = ansiHeader.ToString();
				}
			}
			else
			{
				internetHeader = header.ToString();
			}

			return internetHeader;
		}

		private String FindJournalProperty(MsgInfo info)
		{
			String property = null;

			object obj = info.GetPropertyByName("0008001F");
			if (obj == null)
			{
				obj = info.GetPropertyByName("0008001E");
				if (obj != null)
				{
					property = obj.ToString();
				}
			}
			else
			{
				property = obj.ToString();
			}

			return property;
		}

		private void ParseInternetHeaders(String headers)
		{
			if (!string.IsNullOrEmpty(headers))
			{
				// http://en.wikipedia.org/wiki/Email#Message_header
				String sender = null;

				StringReader reader = new StringReader(headers);
				while (true)
				{
					String line = reader.ReadLine();
					if (line == null)
					{
						break;
					}

					if (line.ToLower().StartsWith("from:"))
					{
						int pos = line.IndexOf(":");
						sender = line.Substring(pos + 1).Trim();
					}

					if (line.ToLower().StartsWith("return-path:"))
					{
						int pos = line.IndexOf(":");
						sender = line.Substring(pos + 1).Trim();
					}

				}

				if (sender != null)
				{
					int pos = sender.IndexOf("<");
					if (pos >= 0)
					{
						String part = sender.Substring(pos + 1);
						pos = part.IndexOf(">");
						if (pos > 0)
						{
							part = part.Substring(0, pos);
						}
						sender = part;
					}
				}

			}
		}
	}
}
