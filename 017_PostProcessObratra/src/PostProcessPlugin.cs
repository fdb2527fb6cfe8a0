/*
 * Post-processes one archived Exchange document in three steps. It clears a temp table of
 * attachment type codes, fills that table with one row per attachment of the document, then calls
 * a stored procedure with the document's and message's fields and the number of rows inserted.
 * ProcessMessage drives this order. Each database step opens its own connection from the
 * per-program settings in _config (db type, connection string, schema), all keyed by _programID.
 * Clear and insert errors are traced and swallowed, but a failure reading the attachment list or
 * running the procedure makes the message FAILED.
 */
using System;
using System.Diagnostics;

using ScriptAPI;
using PAMPostProcessAssembly;
using BraroRo.Data;

namespace PostProcessObratra
{
    /// <summary>
    /// Uses _config, _programID, _pluginId and TraceError from ExchangePAMPostProcessBase, and adds
    /// only ProcessMessage and its database helpers.
    /// </summary>
    public class PostProcessPlugin : ExchangePAMPostProcessBase
    {
        #region Protected Methods

        /// <summary>
        /// Handles one message and returns OK only if the stored procedure call in CopyToPAM4
        /// succeeds. The clear has to come first, because the delete has no filter and rows left by
        /// earlier calls would otherwise remain beside this document's rows.
        /// </summary>
        protected override PostProcessBase.ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            try
            {
                //Delete ConTentType Tmp Table
                DelTmpContentTypeTab();

                // ProcessMailDocContents is evaluated as the argument, so the temp table is filled
                // and the count is known before the procedure runs.
                return CopyToPAM4(ppMsg, ppDoc, ProcessMailDocContents(ppDoc.DocSeqId));
            }
            catch (Exception ex)
            {
                // Exceptions not caught lower down, such as a read error thrown by
                // ProcessMailDocContents, end here as FAILED.
                String szMessage = "PostProcessObratra >> PostProcessPlugin >> ProcessMessage >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
                return PostProcessBase.ProcessResult.FAILED;
            }
        }

        /// <summary>
        /// Removes every row of PAM_TMPCONIMPORTTYPES in the configured schema, whatever document
        /// it belongs to. Errors are only traced, so the caller carries on with whatever rows
        /// remain.
        /// </summary>
        protected void DelTmpContentTypeTab()
        {
            BraroRo.Data.PamDBCommand objCmd = null;
            try
            {
                objCmd = new BraroRo.Data.PamDBCommand();
                objCmd.Connection = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);
                objCmd.Connection.ConnectionString = this._config.connString[this._programID];

                string szSql = "DELETE FROM " + _config.schema[this._programID] + ".PAM_TMPCONIMPORTTYPES";

                //EXECUTE
                objCmd.CommandText = szSql;
                objCmd.Connection.Open();
                objCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                String szMessage = "PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> DelTmpContentTypeTab >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
            }
            finally
            {
                objCmd.Connection.Close();
            }
        }

        /// <summary>
        /// Inserts one row pairing contentId with a code built from the last three characters of
        /// the file name. Returns true on success, and false after tracing any exception, so the
        /// caller can count successes.
        /// </summary>
        protected Boolean InsIntoTmpContentTypeTab(Int64 contentId, String fileName)
        {
            Boolean bRetVal = true;
            BraroRo.Data.PamDBCommand objCmd = null;
            try
            {
                objCmd = new BraroRo.Data.PamDBCommand();
                objCmd.Connection = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);
                objCmd.Connection.ConnectionString = this._config.connString[this._programID];

                String szSql = String.Empty;
                // The statements differ only in the bind prefix: ':' for Oracle and '@' for SQL
                // Server. The parameters themselves are added below by name without a prefix.
                if ((int)this._config.dbType[this._programID] == (int)DatabaseType.ORACLE)
                {
                    szSql = "INSERT INTO " + _config.schema[this._programID] + ".PAM_TMPCONIMPORTTYPES ";
                    szSql += "(CONTENTID, CONIMPORTTYPE)";
                    szSql += " VALUES ";
                    szSql += "(:CONTENTID, :CONIMPORTTYPE)";
                }
                else if ((int)this._config.dbType[this._programID] == (int)DatabaseType.MSSQL)
                {
                    szSql = "INSERT INTO " + _config.schema[this._programID] + ".PAM_TMPCONIMPORTTYPES ";
                    szSql += "(CONTENTID, CONIMPORTTYPE)";
                    szSql += " VALUES ";
                    szSql += "(@CONTENTID, @CONIMPORTTYPE)";

                }

                objCmd.CommandText = szSql;
                // The values are set by index below, so index 0 is CONTENTID and index 1 is
                // CONIMPORTTYPE, and this AddParameter order must stay.
                objCmd.AddParameter("CONTENTID", FieldType.LONGINT);
                objCmd.AddParameter("CONIMPORTTYPE", FieldType.INTEGER);

                objCmd.Connection.Open();

                Int32 iContentType = 0;
                String szFileExt = String.Empty;
                // Only names longer than three characters yield an extension, so "abc" or an empty
                // name gives code 0. The last three characters are taken whether or not they
                // follow a dot, so "a.docx" gives "ocx" and "a.js" gives ".js".
                if (fileName.Length > 3)
                {
                    szFileExt = fileName.Substring(fileName.Length - 3, 3).ToLower();
                }
                // Packs the characters into bytes 3, 2 and 1 of the Int32 and leaves the low byte
                // zero. For "pdf" that is 0x70<<24 + 0x64<<16 + 0x66<<8 = 0x70646600. The
                // lowercasing above makes "PDF" give the same code.
                for (int i = 0; i < szFileExt.Length; i++)
                    iContentType += (int)(szFileExt.ToCharArray(i, 1)[0]) << (8 * (szFileExt.Length - i));

                objCmd.SetParameter(0, contentId);
                objCmd.SetParameter(1, iContentType);
                objCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                String szMessage = "PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> InsIntoTmpContentTypeTab >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
                bRetVal = false;
            }
            finally
            {
                objCmd.Connection.Close();
            }

            return bRetVal;
        }

        /// <summary>
        /// Types the document's attachments (its EXCHANGEPAMCONTENTS rows other than the message
        /// itself) in the temp table and returns how many went in. A read error is thrown.
        /// </summary>
        protected Int32 ProcessMailDocContents(Int64 docSeqId)
        {
            Int32 iCount = 0;
            // The using blocks dispose the connection and command even when an exception escapes.
            // Unlike the other helpers there is no catch here, so read errors reach
            // ProcessMessage.
            using (BraroRo.Data.PamDBConnection objConn = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]))
            using (BraroRo.Data.PamDBCommand objCmd = new BraroRo.Data.PamDBCommand())
            {
                objCmd.Connection = objConn;
                objCmd.Connection.ConnectionString = this._config.connString[this._programID];
                String szSql = "SELECT CONTENTID, ATTACHMENTFILENAME FROM " + _config.schema[this._programID] + ".EXCHANGEPAMCONTENTS WHERE DOCSEQID = ";
                if ((int)this._config.dbType[this._programID] == (int)DatabaseType.ORACLE)
                    szSql += ":DOCSEQID AND ATTACHMENTINDEX != -1";
                else if ((int)this._config.dbType[this._programID] == (int)DatabaseType.MSSQL)
                    szSql += "@DOCSEQID AND ATTACHMENTINDEX != -1";
                objCmd.CommandText = szSql;
                objCmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                objCmd.SetParameter("DOCSEQID", docSeqId);
                objCmd.Connection.Open();
                // While this reader holds its connection open, each row's insert opens a separate
                // connection inside InsIntoTmpContentTypeTab. Only rows whose insert returned true
                // are counted.
                using (System.Data.IDataReader objReader = objCmd.ExecuteReader())
                    while (objReader.Read())
                        if (InsIntoTmpContentTypeTab(Convert.ToInt64(objReader["CONTENTID"]), Convert.ToString(objReader["ATTACHMENTFILENAME"])))
                            iCount++;
            }
            // A document with no attachment rows returns 0.
            return iCount;
        }

        /// <summary>
        /// Passes the document and message fields to SP_PAM_DOCSFROMEXPAMTOPAM4 in a single call.
        /// Returns FAILED when the call fails.
        /// </summary>
        protected PostProcessBase.ProcessResult CopyToPAM4(SMessageInfo ppMsg, PostProcessDocument ppDoc, Int32 contentsCnt)
        {
            // Stays OK unless something in the try block throws.
            PostProcessBase.ProcessResult status = PostProcessBase.ProcessResult.OK;
            Trace.WriteLine("PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> CopyToPAM4 >> ENTERED >> DOCSEQID=" + ppDoc.DocSeqId.ToString() + ", ENTRYID=" + ppDoc.EntryId.ToString());
            BraroRo.Data.PamDBCommand cmd = null;
            try
            {
                cmd = new BraroRo.Data.PamDBCommand();
                cmd.Connection = new BraroRo.Data.PamDBConnection(_config.dbType[_programID]);
                cmd.Connection.ConnectionString = _config.connString[_programID];

                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = _config.schema[_programID] + ".SP_PAM_DOCSFROMEXPAMTOPAM4";

                // Twenty parameters are added by name, and SetParameter below fills them by
                // position, so index i must match the i-th AddParameter call.
                cmd.AddParameter("DOCSEQID", FieldType.LONGINT);
                cmd.AddParameter("ENTRYID", FieldType.VARCHAR);
                cmd.AddParameter("MBXID", FieldType.INTEGER);
                cmd.AddParameter("DOCVERSION", FieldType.INTEGER);
                cmd.AddParameter("CREATIONDATE", FieldType.DATE);
                cmd.AddParameter("ISPUBLICFOLDER", FieldType.BOOLEAN);  
                cmd.AddParameter("PARENTFOLDER", FieldType.VARCHAR);  
                cmd.AddParameter("MESSAGECLASS", FieldType.VARCHAR); 
                cmd.AddParameter("CONTENTCLASS", FieldType.VARCHAR);
                cmd.AddParameter("SUBJECT", FieldType.VARCHAR); 
                cmd.AddParameter("DISPLAYFROM", FieldType.VARCHAR);  
                cmd.AddParameter("DISPLAYTO", FieldType.VARCHAR); 
                cmd.AddParameter("DISPLAYBCC", FieldType.VARCHAR);
                cmd.AddParameter("DISPLAYCC", FieldType.VARCHAR);
                cmd.AddParameter("REPLYTO", FieldType.VARCHAR);
                cmd.AddParameter("RECEIVED", FieldType.DATE);
                cmd.AddParameter("MESSAGESIZE", FieldType.INTEGER);
                cmd.AddParameter("ARCHIVESIZE", FieldType.INTEGER);
                cmd.AddParameter("ATTACHMENTCOUNT", FieldType.INTEGER);
                cmd.AddParameter("MBXDISPLAYNAME", FieldType.VARCHAR);

                cmd.Connection.Open();

                cmd.SetParameter(0, ppDoc.DocSeqId);
                cmd.SetParameter(1, ppDoc.EntryId);
                cmd.SetParameter(2, ppDoc.MBXID);
                cmd.SetParameter(3, ppDoc.DocVersion);
                cmd.SetParameter(4, ppDoc.CreationDate);
                // ISPUBLICFOLDER is always passed as 0 here rather than taken from the document.
                cmd.SetParameter(5, 0);
                cmd.SetParameter(6, ppDoc.ParentFolder);
                cmd.SetParameter(7, ppMsg.MessageClass);
                cmd.SetParameter(8, ppMsg.ContentClass);
                cmd.SetParameter(9, ppMsg.Subject);
                cmd.SetParameter(10, ppMsg.DisplayFrom);
                cmd.SetParameter(11, ppMsg.DisplayTo);
                cmd.SetParameter(12, ppMsg.DisplayBcc);
                cmd.SetParameter(13, ppMsg.DisplayCc);
                cmd.SetParameter(14, ppMsg.ReplyTo);
                cmd.SetParameter(15, ppMsg.ReceivedDate);
                cmd.SetParameter(16, ppDoc.MessageSize);
                cmd.SetParameter(17, ppDoc.ArchiveSize);
                // ATTACHMENTCOUNT receives the number of successful temp-table inserts, not a
                // document property. If some inserts failed it is lower than the number of
                // attachment rows.
                cmd.SetParameter(18, contentsCnt);
                cmd.SetParameter(19, ppDoc.MbxDisplayName);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                String szMessage = "PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> CopyToPAM4 >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
                status = PostProcessBase.ProcessResult.FAILED;
            }
            finally
            {
                // The connection is closed whether or not the procedure succeeded.
                cmd.Connection.Close();
            }

            return status;
        }

        #endregion    
    }
}
