using System;
using System.Collections;
using System.Globalization;

using PAMPostProcessAssembly;
using BraroRo.Data;
using ScriptAPI;

namespace PostProcessSelvono
{
    /// <summary>
    /// Copies each archived message into the second archive, the file archive's database
    /// (DBConfiguration's program 0, section file), and links it to the case number in its subject.
    /// </summary>
    public partial class PostProcessPlugin
    {
        private const int PAM4Program = 0;

        protected DatabaseType PAM4DBType
        {
            get { return _config.dbType[PAM4Program]; }
        }

        protected string PAM4Schema
        {
            get
            {
                if (_pam4schema == string.Empty)
                {
                    _pam4schema = _config.schema[PAM4Program];
                }
                return _pam4schema;
            }
        }

        private string GetPAM4ConnectionString()
        {
            return _config.connString[PAM4Program];
        }

        /// <summary>
        /// A ContentInfo per EXCHANGEPAMCONTENTS row of the document (no HSMID or type read as 0),
        /// or null when they cannot be read.
        /// </summary>
        protected ArrayList GetDocContents(long docSeqId)
        {
            PamDBCommand sqlCmd = null;
            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(_config.dbType[_programID]);
                sqlCmd.Connection.ConnectionString = _config.connString[_programID];
                sqlCmd.CommandText = "SELECT HSMID, CONTENTID, ATTACHMENTTYPE FROM " + _config.schema[_programID] +
                    ".EXCHANGEPAMCONTENTS WHERE DOCSEQID = :DOCSEQID";
                sqlCmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                sqlCmd.Connection.Open();
                sqlCmd.SetParameter(0, docSeqId);

                ArrayList contents = new ArrayList();
                using (PamDBDataReader dr = sqlCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        contents.Add(new ContentInfo(dr.IsDBNull(0) ? 0 : Convert.ToInt64(dr.GetValue(0)),
                            Convert.ToInt64(dr.GetValue(1)), dr.IsDBNull(2) ? 0 : Convert.ToInt32(dr.GetValue(2))));
                    }
                }
                return contents;
            }
            catch (Exception excp)
            {
                TraceError("PostProcessSelvono >> PostProcessPlugin [" + this._pluginId + "] >> GetDocContents >> Exception : " + excp.ToString(), excp);
                return null;
            }
            finally
            {
                sqlCmd.Connection.Close();
            }
        }

        /// <summary>
        /// The document (DOCID: creation date and DOCSEQID, the shape of a content ID) and its
        /// contents, then the link to the subject's case number, or the number as unknown.
        /// </summary>
        protected override ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            string vorgangsnummer = LookForVorgangsnummer(ppMsg.Subject);
            string pam4DocId = ppDoc.CreationDate.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo)
                + ppDoc.DocSeqId.ToString().PadLeft(14, '0');

            ArrayList contents = GetDocContents(ppDoc.DocSeqId);
            if (contents == null || !InsertDocumentToPAM4(pam4DocId, ppDoc.CreationDate, contents.Count)
                || !ProcessDocContents(contents, pam4DocId, ppDoc.CreationDate))
            {
                return ProcessResult.FAILED;
            }
            if (vorgangsnummer.Length == 0)
            {
                return ProcessResult.OK;
            }

            int vorgangId = GetVorgangId(vorgangsnummer);
            bool linked = vorgangId >= 0 ? InsertDocVorgangLink(pam4DocId, vorgangId) : InsertUnknownVorgangsnummer(pam4DocId, vorgangsnummer);
            return linked ? ProcessResult.OK : ProcessResult.FAILED;
        }
    }
}
