using System;
using System.Diagnostics;

using ScriptAPI;
using PAMPostProcessAssembly;
using BraroRo.Constants;
using BraroRo.Data;

namespace PostProcessObratra
{
    public class PostProcessPlugin : ExchangePAMPostProcessBase
    {
        #region Protected Methods

        protected override PostProcessBase.ProcessResult ProcessMessage(SMessageInfo ppMsg, PostProcessDocument ppDoc)
        {
            try
            {
                //Delete ConTentType Tmp Table
                DelTmpContentTypeTab();

                // The temp table is always cleared first; DelTmpContentTypeTab logs and swallows
                // its own errors, so a failed clear does not stop the copy.
                return CopyToPAM4(ppMsg, ppDoc, ProcessMailDocContents(ppDoc.DocSeqId));
            }
            catch (Exception ex)
            {
                String szMessage = "PostProcessObratra >> PostProcessPlugin >> ProcessMessage >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
                return PostProcessBase.ProcessResult.bpResult_Error;
            }
        }

        /// <summary>
        /// Empties the whole PAM_TMPCONIMPORTTYPES table in the configured schema, not just rows
        /// for one message. Failures are only traced.
        /// </summary>
        protected void DelTmpContentTypeTab()
        {
            BraroRo.Data.PamDBCommand objCmd = null;
            try
            {
                objCmd = new BraroRo.Data.PamDBCommand();
                objCmd.Connection = new BraroRo.Data.PamDBConnection((DatabaseType)this._config.dbType[this._programID]);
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
        /// Adds one row that links a content id to a type code taken from the file extension.
        /// Returns false instead of throwing when anything fails.
        /// </summary>
        protected Boolean InsIntoTmpContentTypeTab(Int64 contentId, String fileName)
        {
            Boolean bRetVal = true;
            BraroRo.Data.PamDBCommand objCmd = null;
            try
            {
                objCmd = new BraroRo.Data.PamDBCommand();
                objCmd.Connection = new BraroRo.Data.PamDBConnection((DatabaseType)this._config.dbType[this._programID]);
                objCmd.Connection.ConnectionString = this._config.connString[this._programID];

                String szSql = String.Empty;
                // Oracle binds with ':' and SQL Server with '@'. Any other database type leaves
                // the SQL empty, so the command fails and the method returns false.
                if ((int)this._config.dbType[this._programID] == (int)enmDataSource.amORALCE)
                {
                    szSql = "INSERT INTO " + _config.schema[this._programID] + ".PAM_TMPCONIMPORTTYPES ";
                    szSql += "(CONTENTID, CONIMPORTTYPE)";
                    szSql += " VALUES ";
                    szSql += "(:CONTENTID, :CONIMPORTTYPE)";
                }
                else if ((int)this._config.dbType[this._programID] == (int)enmDataSource.amSQLSERVER)
                {
                    szSql = "INSERT INTO " + _config.schema[this._programID] + ".PAM_TMPCONIMPORTTYPES ";
                    szSql += "(CONTENTID, CONIMPORTTYPE)";
                    szSql += " VALUES ";
                    szSql += "(@CONTENTID, @CONIMPORTTYPE)";

                }

                objCmd.CommandText = szSql;
                objCmd.AddParameter("CONTENTID", FieldType.amINT_TYPE);
                objCmd.AddParameter("CONIMPORTTYPE", FieldType.amINT);

                objCmd.Connection.Open();

                Int32 iContentType = 0;
                String szFileExt = String.Empty;
                // Only names longer than three characters give an extension. For a name of three
                // characters or fewer, szFileExt stays empty and the type code is 0.
                if (fileName.Length > 3)
                {
                    // The last three characters are used whether or not a dot comes before them,
                    // and they are lowercased so "PDF" and "pdf" give the same code.
                    szFileExt = fileName.Substring(fileName.Length - 3, 3).ToLower();
                }
                // Packs the extension characters into one int, each shifted 8 bits further left.
                // For "a.pdf": 'p'(0x70)<<24 + 'd'(0x64)<<16 + 'f'(0x66)<<8 = 0x70646600. The
                // lowest byte is always 0.
                for (int i = 0; i < szFileExt.Length; i++)
                    iContentType += (int)(szFileExt.ToCharArray(i, 1)[0]) << (8 * (szFileExt.Length - i));

                // The indexes follow the order of the AddParameter calls above.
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
        /// Passes the document and message fields to SP_PAM_DOCSFROMEXPAMTOPAM4 in a single call.
        /// Returns bpResult_Error when the call fails.
        /// </summary>
        protected PostProcessBase.ProcessResult CopyToPAM4(SMessageInfo ppMsg, PostProcessDocument ppDoc, Int32 contentsCnt)
        {
            PostProcessBase.ProcessResult status = PostProcessBase.ProcessResult.bpResult_OK;
            Trace.WriteLine("PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> CopyToPAM4 >> ENTERED >> DOCSEQID=" + ppDoc.DocSeqId.ToString() + ", ENTRYID=" + ppDoc.EntryId.ToString());
            BraroRo.Data.PamDBCommand cmd = null;
            try
            {
                cmd = new BraroRo.Data.PamDBCommand();
                cmd.Connection = new BraroRo.Data.PamDBConnection((DatabaseType)_config.dbType[_programID]);
                cmd.Connection.ConnectionString = _config.connString[_programID];

                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = _config.schema[_programID] + ".SP_PAM_DOCSFROMEXPAMTOPAM4";

                // Parameters are bound by position: the SetParameter indexes below must stay in
                // the same order as these declarations.
                cmd.AddParameter("DOCSEQID", FieldType.amINT_TYPE);
                cmd.AddParameter("ENTRYID", FieldType.amSTRING);
                cmd.AddParameter("MBXID", FieldType.amINT_TYPE);
                cmd.AddParameter("DOCVERSION", FieldType.amINT);
                cmd.AddParameter("CREATIONDATE", FieldType.amDATETIME);
                cmd.AddParameter("ISPUBLICFOLDER", FieldType.amBOOLEAN);  
                cmd.AddParameter("PARENTFOLDER", FieldType.amSTRING);  
                cmd.AddParameter("MESSAGECLASS", FieldType.amSTRING); 
                cmd.AddParameter("CONTENTCLASS", FieldType.amSTRING);
                cmd.AddParameter("SUBJECT", FieldType.amSTRING); 
                cmd.AddParameter("DISPLAYFROM", FieldType.amSTRING);  
                cmd.AddParameter("DISPLAYTO", FieldType.amSTRING); 
                cmd.AddParameter("DISPLAYBCC", FieldType.amSTRING);
                cmd.AddParameter("DISPLAYCC", FieldType.amSTRING);
                cmd.AddParameter("REPLYTO", FieldType.amSTRING);
                cmd.AddParameter("RECEIVED", FieldType.amDATETIME);
                cmd.AddParameter("MESSAGESIZE", FieldType.amINT_TYPE);
                cmd.AddParameter("ARCHIVESIZE", FieldType.amINT_TYPE);
                cmd.AddParameter("ATTACHMENTCOUNT", FieldType.amBOOLEAN);
                cmd.AddParameter("MBXDISPLAYNAME", FieldType.amSTRING);

                // The connection is opened before the values are set, so a connection failure
                // skips all of the SetParameter calls.
                cmd.Connection.Open();

                cmd.SetParameter(0, ppDoc.DocSeqId);
                cmd.SetParameter(1, ppDoc.EntryId);
                cmd.SetParameter(2, ppDoc.MBXID);
                cmd.SetParameter(3, ppDoc.DocVersion);
                cmd.SetParameter(4, ppDoc.CreationDate);
                // ISPUBLICFOLDER is always passed as 0 here.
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
                // contentsCnt is the value ProcessMailDocContents returned for this document.
                cmd.SetParameter(18, contentsCnt);
                cmd.SetParameter(19, ppDoc.MbxDisplayName);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                String szMessage = "PostProcessObratra >> PostProcessPlugin [" + _pluginId + "] >> CopyToPAM4 >> Exception :" + ex.ToString();
                TraceError(szMessage, ex);
                status = PostProcessBase.ProcessResult.bpResult_Error;
            }
            finally
            {
                cmd.Connection.Close();
            }

            return status;
        }

        #endregion    
    }
}
