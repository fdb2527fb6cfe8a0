/*
 * Holds a flat copy of one message's fields, attachments and recipients, filled from COM message
 * objects by ReadFromExtern or ReadFromExternOWA and then read through properties. Both read
 * methods reset the lists before copying and catch every exception, so a failure leaves the object
 * partly filled rather than throwing. Journal state is added afterwards through SetJournalMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EXCHANGEPAMATTACHMENTLib;
using PAMEXHANDLERLib;
using SharedClasses.MAPI;
using System.Diagnostics;

namespace ScriptAPI
{
	public class SMessageInfo
	{
		private String _docguid = String.Empty;
		private String _subject = String.Empty;
		
		private String _contentClass = String.Empty;
		private String _displayBcc = String.Empty;
		private String _displayCc = String.Empty;
		private String _displayFrom = String.Empty;
		private String _displayTo = String.Empty;
		private String _replyTo = String.Empty;
		private int _action;
		private DateTime _actionDate;
		private String _entryID;
		/// <summary>
		/// Importance starts at 1, and keeps that value if no read method assigns it.
		/// </summary>
		private int _importance = 1;
		
		private bool _hasAttachment;
		private String _htmlBody;
		private String _textBody;
		
		private String _messageClass = String.Empty;
		private int _messageFlags;
		private int _messageSize;
		private int _messageStatus;
		private DateTime _modifiedDate;
		private DateTime _receivedDate;
		private DateTime _sentDate;

		private String _senderAddressType = String.Empty;
		private String _senderEmailAddress = String.Empty;

		/// <summary>
		/// Set only by ReadFromExtern. It stays null after ReadFromExternOWA, or when neither
		/// header property exists.
		/// </summary>
		String _internetHeader;

		/// <summary>
		/// Each list pair holds the same object instances, so a change made to an item through one
		/// list shows in the other. All four lists are null until a read method runs.
		/// </summary>
		private ArrayList _attachments;
		private ArrayList _recipients; // arraylist of SContactInfo

		private List<SAttachmentInfo> _attachmentsList; // list of SAttachmentInfo
		private List<SContactInfo> _recipientsList; // List of SContactInfo

		private bool _isJournalMessage;
		private String _envelopeBody; //body of envelope in case of journaling

		/// <summary>
		/// Only the document id is set here; every other field keeps its initializer until a read
		/// method runs. Analyse for a local path passes an empty id.
		/// </summary>
		public SMessageInfo(String docguid)
		{
			_docguid = docguid;
		}

		/// <summary>
		/// Copies message fields and recipients from info, and attachments from the renderer, whose
		/// count and per-index getters are read in step.
		/// </summary>
		public void ReadFromExternOWA(MsgInfo info, OWARenderer owa)
		{
			try
			{
				// Each call creates new lists, so lists a caller got from an earlier read keep
				// their old contents.
				_attachments = new ArrayList();
				_recipients = new ArrayList();
				_attachmentsList = new List<SAttachmentInfo>();
				_recipientsList = new List<SContactInfo>();


				// If a property read throws, fields assigned before it keep their new values and
				// later ones keep their old values. The lists hold whatever was added so far.
				_subject = info.Subject;
				_action = info.Action;
				_actionDate = MapiHelper.GetDateTimeFromVariant(info.ActionDate);
				_contentClass = info.ContentClass;
				_displayBcc = info.DisplayBcc;
				_displayCc = info.DisplayCc;
				_displayFrom = info.DisplayFrom;
				_displayTo = info.DisplayTo;
				_replyTo = info.ReplyTo;
				_entryID = info.EntryID;
				// Any nonzero HasAttachment counts as true.
				_hasAttachment = info.HasAttachment != 0;
				_htmlBody = info.HTMLBody;
				_textBody = info.TextBody;
				_importance = info.Importance;
				_messageClass = info.MessageClass;
				_messageFlags = info.MessageFlags;
				_messageSize = info.MessageSize;
				_messageStatus = info.MessageStatus;
				_modifiedDate = MapiHelper.GetDateTimeFromVariant(info.ModifiedDate);
				_receivedDate = MapiHelper.GetDateTimeFromVariant(info.ReceivedDate);
				_sentDate = MapiHelper.GetDateTimeFromVariant(info.SentDate);

				_senderAddressType = info.SenderAddressType;
				_senderEmailAddress = info.SenderEmailAddress;

				#region attachments

				int attcount = owa.AttachmentCount;
				for (int a = 0; a < attcount; a++)
				{
					// Here FileName receives the renderer's long file name, and LongFileName
					// receives its saved path.
					SAttachmentInfo sainfo = new SAttachmentInfo(owa.get_AttachmentNumber(a), owa.get_AttachmentMethod(a), owa.get_AttachmentSize(a), owa.get_AttachmentExtension(a), owa.get_AttachmentLongFileName(a), owa.get_AttachmentSavedPath(a));
					_attachments.Add(sainfo);
					_attachmentsList.Add(sainfo);
				}

				#endregion

				#region contacts

				int contacts = info.RecipientCount();
				for (int r = 0; r < contacts; r++)
				{
					// Recipients are copied in index order, with each struct field passed to the
					// matching SContactInfo constructor argument.
					structContactInfo cinfo = info.GetRecipientByIndex(r);
					SContactInfo sinfo = new SContactInfo(cinfo.bsAddressType, cinfo.bsDisplayName, cinfo.bsEmail, cinfo.lType, cinfo.lDisplayType);
					_recipients.Add(sinfo);
					_recipientsList.Add(sinfo);
				}

				#endregion
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> ReadFromExternOWA >> " + ex.ToString());
			}
		}

		/// <summary>
		/// Performs the same copy as ReadFromExternOWA, but attachments come from info's own
		/// attachment records, and the internet header is read as well.
		/// </summary>
		public void ReadFromExtern(MsgInfo info)
		{
			try
			{
				_attachments = new ArrayList();
				_recipients = new ArrayList();
				_attachmentsList = new List<SAttachmentInfo>();
				_recipientsList = new List<SContactInfo>();


				_subject = info.Subject;
				_action = info.Action;
				_actionDate = MapiHelper.GetDateTimeFromVariant(info.ActionDate);
				_contentClass = info.ContentClass;
				_displayBcc = info.DisplayBcc;
				_displayCc = info.DisplayCc;
				_displayFrom = info.DisplayFrom;
				_displayTo = info.DisplayTo;
				_replyTo = info.ReplyTo;
				_entryID = info.EntryID;
				_hasAttachment = info.HasAttachment != 0;
				_htmlBody = info.HTMLBody;
				_textBody = info.TextBody;
				_importance = info.Importance;
				_messageClass = info.MessageClass;
				_messageFlags = info.MessageFlags;
				_messageSize = info.MessageSize;
				_messageStatus = info.MessageStatus;
				_modifiedDate = MapiHelper.GetDateTimeFromVariant(info.ModifiedDate);
				_receivedDate = MapiHelper.GetDateTimeFromVariant(info.ReceivedDate);
				_sentDate = MapiHelper.GetDateTimeFromVariant(info.SentDate);

				_senderAddressType = info.SenderAddressType;
				_senderEmailAddress = info.SenderEmailAddress;

				#region attachments

				int attcount = info.AttachmentCount();
				for (int a = 0; a < attcount; a++)
				{
					structAttachmentInfo ainfo = info.GetAttachmentByIndex(a);
					// Here each attachment name field maps to the field of the same name.
					SAttachmentInfo sainfo = new SAttachmentInfo(ainfo.lNumber, ainfo.lMethod, ainfo.lSize, ainfo.bsExtension, ainfo.bsFileName, ainfo.bsLongFileName);
					_attachments.Add(sainfo);
					_attachmentsList.Add(sainfo);
				}

				#endregion

				#region contacts

				int contacts = info.RecipientCount();
				for (int r = 0; r < contacts; r++)
				{
					structContactInfo cinfo = info.GetRecipientByIndex(r);
					SContactInfo sinfo = new SContactInfo(cinfo.bsAddressType, cinfo.bsDisplayName, cinfo.bsEmail, cinfo.lType, cinfo.lDisplayType);
					_recipients.Add(sinfo);
					_recipientsList.Add(sinfo);
				}

				#endregion

				object value = null;
				
				// Uses the same two-step lookup as FindInternetHeader in MessageInfo: the second
				// property name is tried only when the first returns null.
				value = info.GetPropertyByName("007D001F");
				if (value == null)
				{
					object ansiHeader = info.GetPropertyByName("007D001E");
					if (ansiHeader != null)
					{
						_internetHeader = ansiHeader.ToString();
					}
				}
				else
				{
					_internetHeader = value.ToString();
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("MessageInfo >> ReadFromExtern >> " + ex.ToString());
			}
		}

		public String DOCGUID
		{
			get
			{
				return _docguid;
			}
		}

		public String Subject
		{
			set { _subject = value;}
			get { return _subject;}
		}

		public String ContentClass
		{
			set { _contentClass = value; }
			get { return _contentClass; }
		}

		public String MessageClass
		{
			set { _messageClass = value;}
			get { return _messageClass;}
		}

		public String DisplayBcc
		{
			set { _displayBcc = value;}
			get { return _displayBcc;}
		}

		public String DisplayCc
		{
			set { _displayCc = value;}
			get { return _displayCc;}
		}

		public String DisplayFrom
		{
			set { _displayFrom = value;}
			get { return _displayFrom;}
		}

		public String DisplayTo
		{
			set { _displayTo = value;}
			get { return _displayTo;}
		}

		public String ReplyTo
		{
			set { _replyTo = value;}
			get { return _replyTo;}
		}

		public String ENTRYID
		{
			set { _entryID = value;}
			get { return _entryID;}
		}

		public String HTML
		{
			set { _htmlBody = value;}
			get { return _htmlBody;}
		}

		public String TEXT
		{
			set { _textBody = value;}
			get { return _textBody;}
		}

		public String SenderAddressType
		{
			get { return _senderAddressType; }
			set { _senderAddressType = value; }
		}

		public String SenderEmailAddress
		{
			get { return _senderEmailAddress; }
			set { _senderEmailAddress = value; }
		}

		#region int values

		public int Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public int Importance
		{
			get { return _importance;}
			set { _importance = value; }
		}

		public int MessageFlags
		{
			get { return _messageFlags; }
			set { _messageFlags = value; }
		}

		public int MessageSize
		{
			get { return _messageSize; }
			set { _messageSize = value; }
		}

		public int MessageStatus
		{
			get { return _messageStatus; }
			set { _messageStatus = value; }
		}

		#endregion

		#region date values

		public DateTime ModifiedDate
		{
			get { return _modifiedDate; }
			set { _modifiedDate = value; }
		}

		public DateTime ReceivedDate
		{
			get { return _receivedDate; }
			set { _receivedDate = value; }
		}

		public DateTime SentDate
		{
			get { return _sentDate; }
			set { _sentDate = value; }
		}

		public DateTime ActionDate
		{
			get { return _actionDate; }
			set { _actionDate = value; }
		}

		#endregion

		#region lists

		/// <summary>
		/// The ArrayList views and the typed List views expose the same items, and each read call
		/// replaces both.
		/// </summary>
		public ArrayList Attachments
		{
			get { return _attachments; }
		}

		public ArrayList Contacts
		{
			get { return _recipients; }
		}

		public List<SAttachmentInfo> AttachmentsList
		{
			get { return _attachmentsList; }
		}

		public List<SContactInfo> ContactsList
		{
			get { return _recipientsList; }
		}

		#endregion

		/// <summary>
		/// Null when ReadFromExtern found no header or has not run.
		/// </summary>
		public string InternetHeader
		{
			get { return _internetHeader; }
		}

		public bool IsJournalMessage
		{
			get { return _isJournalMessage; }
		}

		public string EnvelopeBody
		{
			get { return _envelopeBody; }
		}

		/// <summary>
		/// Marks the object as a journal message and stores the envelope body; nothing clears the
		/// flag afterwards. Analyse calls this after ReadFromExtern has copied the envelope result.
		/// </summary>
		public void SetJournalMessage(String body)
		{
			_isJournalMessage = true;
			_envelopeBody = body;
		}
	}
}
