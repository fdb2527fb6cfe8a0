/*
 * Copies an imported document into the PAM4 database through PamDBCommand. InsertDocumentToPAM4
 * writes the PAMUNIT01DESC row, and ProcessDocContents adds one PAMUNIT01CONT row per ContentInfo.
 * GetVorgangId resolves a number, such as one LookForVorgangsnummer extracts from a subject, to
 * the ID that InsertDocVorgangLink takes, while InsertUnknownVorgangsnummer stores the raw number
 * with the document. Each database method makes its own connection from the lazily cached
 * PAM4ConnString, binds values by position in the order the parameters were added, and closes the
 * connection in finally. Database errors are traced and reported as false, or -1 for the lookup,
 * never rethrown.
 */
#define TRACE
using System;
using System.Collections;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Security.Cryptography;

using PAMPostProcessAssembly;
using BraroRo.Data;
using ScriptAPI;

namespace PostProcessSelvono
{
    public partial class PostProcessPlugin : ExchangePAMPostProcessBase
    {
        /// <summary>
        /// Written literally into the SQL text of the description insert, as both creator and
        /// last-modified name.
        /// </summary>
        private string _docCreatorname = "exchange@pam";
        /// <summary>
        /// Written literally into the SQL text of each content insert, as both creator and
        /// last-modified name.
        /// </summary>
        private string _conCreatorname = "exchange@pam";

        private DatabaseType _pam4dbType;

        private string _pam4connString = string.Empty;
        /// <summary>
        /// Read from GetPAM4ConnectionString on first access and cached in the field, so later
        /// commands reuse the same string.
        /// </summary>
        protected string PAM4ConnString
        {
            get
            {
                if (_pam4connString == string.Empty)
                {
                    _pam4connString = GetPAM4ConnectionString();
                }
                return _pam4connString;
            }
        }

        private string _pam4schema = string.Empty;

        private string decrypt(string dbPassword)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        
        /// <summary>
        /// Inserts one PAMUNIT01CONT row per ContentInfo for document pam4DocId, reusing a single
        /// command and connection for all rows. Returns true on success or when there is nothing to
        /// insert, and false after any exception.
        /// </summary>
        protected bool ProcessDocContents(ArrayList docContents
            , string pam4DocId, DateTime docCreationDate)
        {
            bool retVal = true;
            // A null or empty list returns true at once, so no connection is opened.
            if ((docContents == null) || (docContents.Count == 0))
            {
                return retVal;
            }
            PamDBCommand sqlCmd = null;
            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(PAM4DBType);
                sqlCmd.Connection.ConnectionString = this.PAM4ConnString;

                // The creator name is concatenated into the text, while the other values go in as
                // bind parameters; DOCVER is fixed at 1.
                string sqlInsert = "INSERT INTO " + this.PAM4Schema + ".PAMUNIT01CONT ";
                sqlInsert += "(DOCID, CONID, CONCREATORNAME, CONCREATIONDATE, DOCVER, CONLASTMODIFIEDDATE, CONLASTMODIFIEDNAME, HSM_ID)";
                sqlInsert += " VALUES ";
                sqlInsert += "(:DOCID, :CONID, '" + _conCreatorname + "', :CONCREATIONDATE, 1, :CONLASTMODIFIEDDATE, '" + _conCreatorname + "', :HSMID)";
                sqlCmd.CommandText = sqlInsert;

                // SetParameter addresses these by position, so indexes 0 to 4 below follow this
                // order: DOCID, CONID, CONCREATIONDATE, CONLASTMODIFIEDDATE, HSMID.
                sqlCmd.AddParameter("DOCID", FieldType.CHAR);
                sqlCmd.AddParameter("CONID", FieldType.CHAR);
                sqlCmd.AddParameter("CONCREATIONDATE", FieldType.DATE);
                sqlCmd.AddParameter("CONLASTMODIFIEDDATE", FieldType.DATE);
                sqlCmd.AddParameter("HSMID", FieldType.LONGINT);

                sqlCmd.Connection.Open();

                // Each element is cast to ContentInfo, and any other type throws, which the catch
                // turns into false. Only the parameter values change between executions.
                foreach (ContentInfo ci in docContents)
                {
                    // The content ID is the creation time as 14 digits followed by HSMID
                    // left-padded with zeros to 14 characters. For example, HSMID 123 becomes
                    // 00000000000123 after the timestamp, 28 characters in all. PadLeft never
                    // truncates, so an HSMID longer than 14 characters gives a longer ID.
                    string contId = String.Format("{0}{1}"
                        , docCreationDate.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo)
                        , ci.HSMID.ToString().PadLeft(14, '0'));
                    sqlCmd.SetParameter(0, pam4DocId);
                    sqlCmd.SetParameter(1, contId);
                    // Creation and last-modified dates both take the document creation date.
                    sqlCmd.SetParameter(2, docCreationDate);
                    sqlCmd.SetParameter(3, docCreationDate);
                    sqlCmd.SetParameter(4, ci.HSMID);

                    sqlCmd.ExecuteNonQuery();
                }
                Trace.WriteLine("PostProcessSelvono >> PostProcessPlugin [" + 
                    this._pluginId + "] >> ProcessDocContents >> " + pam4DocId + 
                    " document >> " + docContents.Count + 
                    " contents of inserted into PAMUNIT01CONT table) !");
            }
            catch (Exception excp)
            {
                string errMsg = "PostProcessSelvono >> PostProcessPlugin [" + 
                    this._pluginId + "] >> ProcessDocContents >> Exception : " + excp.ToString();
                TraceError(errMsg
                    , excp);
                // Rows executed before the failure are not undone here; the caller only sees
                // false.
                retVal = false;
            }
            finally
            {
                // Runs on success and on failure, so the connection opened above is released
                // either way.
                sqlCmd.Connection.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Inserts the single PAMUNIT01DESC row for the document, with contentsCnt as its content
        /// count, version 1, and docCreationDate as both creation and last-modified date. Returns
        /// false after any exception.
        /// </summary>
        protected bool InsertDocumentToPAM4(string pam4DocId, DateTime docCreationDate
                , int contentsCnt)
        {
            bool retVal = true;
            PamDBCommand sqlCmd = null;
            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(PAM4DBType);
                sqlCmd.Connection.ConnectionString = this.PAM4ConnString;

                string sqlInsert = "INSERT INTO " + this.PAM4Schema + ".PAMUNIT01DESC ";
                sqlInsert += "(DOCID, DOCCONTENTCOUNT, DOCCREATORNAME, DOCCREATIONDATE, DOCVER, DOCLASTMODIFIEDDATE, DOCLASTMODIFIEDNAME)";
                sqlInsert += " VALUES ";
                sqlInsert += "(:DOCID, :DOCCONTENTCOUNT, '" + _docCreatorname + "', :DOCCREATIONDATE, 1, :DOCLASTMODIFIEDDATE, '" + _docCreatorname + "')";
                sqlCmd.CommandText = sqlInsert;

                // The positional indexes 0 to 3 used below follow this order of adding.
                sqlCmd.AddParameter("DOCID", FieldType.CHAR);
                sqlCmd.AddParameter("DOCCONTENTCOUNT", FieldType.INTEGER);
                sqlCmd.AddParameter("DOCCREATIONDATE", FieldType.DATE);
                sqlCmd.AddParameter("DOCLASTMODIFIEDDATE", FieldType.DATE);

                sqlCmd.Connection.Open();

                sqlCmd.SetParameter(0, pam4DocId);
                sqlCmd.SetParameter(1, contentsCnt);
                sqlCmd.SetParameter(2, docCreationDate);
                sqlCmd.SetParameter(3, docCreationDate);

                sqlCmd.ExecuteNonQuery();

                Trace.WriteLine("PostProcessSelvono >> PostProcessPlugin [" + this._pluginId + 
                    "] >> InsertDocumentToPAM4 >> " + pam4DocId + 
                    " document inserted into the PAMUNIT01DESC table) !");
            }
            catch (Exception excp)
            {
                string errMsg = "PostProcessSelvono >> PostProcessPlugin [" + 
                    this._pluginId + "] >> InsertDocumentToPAM4 >> Exception : " + excp.ToString();
                TraceError(errMsg
                    , excp);
                retVal = false;
            }
            finally
            {
                sqlCmd.Connection.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Looks up SV_VORGANG_ID in EC_STAMM_SV_VORGANG for the exact VORGANGSNUMMER given.
        /// Returns -1 both when no row matches and when an exception occurs, so the caller cannot
        /// tell the two apart.
        /// </summary>
        protected int GetVorgangId(string vorgangsnummer)
        {
            int retVal = -1;
            PamDBDataReader dr = null;
            PamDBCommand sqlCmd = null;

            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(PAM4DBType);
                sqlCmd.Connection.ConnectionString = this.PAM4ConnString;

                string sqlInsert = "SELECT SV_VORGANG_ID FROM " + this.PAM4Schema + 
                    ".EC_STAMM_SV_VORGANG ";
                sqlInsert += "WHERE VORGANGSNUMMER = :VORGANGSNUMMER";
                sqlCmd.CommandText = sqlInsert;

                sqlCmd.AddParameter("VORGANGSNUMMER", FieldType.CHAR);

                sqlCmd.Connection.Open();

                sqlCmd.SetParameter(0, vorgangsnummer);

                dr = sqlCmd.ExecuteReader();
                // Only the first row is read; any further rows with the same number are ignored.
                if (dr.Read())
                {
                    retVal = dr.GetInt32(0);
                }
                // Closed and nulled here on success, so finally does not close it again. After an
                // exception dr is still set, and finally closes it.
                dr.Close();
                dr = null;
            }
            catch (Exception excp)
            {
                string errMsg = "PostProcessSelvono >> PostProcessPlugin [" +
                    this._pluginId + "] >> GetVorgangId >> Exception : " + excp.ToString();
                TraceError(errMsg
                    , excp);
                // Reset so that a failure after the value was read still returns -1 rather than
                // that value.
                retVal = -1;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                sqlCmd.Connection.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Inserts one PAMDOCTREELINK_SV_VORGANG row tying the document to an SV_VORGANG_ID of the
        /// kind GetVorgangId returns. Returns false after any exception.
        /// </summary>
        protected bool InsertDocVorgangLink(string pam4DocId, int vorgangId)
        {
            bool retVal = true;
            // Records whether the connection was already open before this method ran; finally
            // closes it only when this method opened it.
            bool connectionOpen = true;
            PamDBCommand sqlCmd = null;
            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(PAM4DBType);
                sqlCmd.Connection.ConnectionString = this.PAM4ConnString;

                string sqlInsert = "INSERT INTO " + this.PAM4Schema + ".PAMDOCTREELINK_SV_VORGANG ";
                sqlInsert += "(DOCID, SV_VORGANG_ID)";
                sqlInsert += " VALUES ";
                sqlInsert += "(:DOCID, :SV_VORGANG_ID)";
                sqlCmd.CommandText = sqlInsert;

                sqlCmd.AddParameter("DOCID", FieldType.CHAR);
                sqlCmd.AddParameter("SV_VORGANG_ID", FieldType.INTEGER);

                if (sqlCmd.Connection.State != ConnectionState.Open)
                {
                    connectionOpen = false;
                    sqlCmd.Connection.Open();
                }

                sqlCmd.SetParameter(0, pam4DocId);
                sqlCmd.SetParameter(1, vorgangId);

                sqlCmd.ExecuteNonQuery();

                Trace.WriteLine("PostProcessSelvono >> PostProcessPlugin [" + this._pluginId +
                    "] >> InsertDocVorgangLink >> [" + pam4DocId + "] document <-> [" + vorgangId +
                    "] vorgang ID relation inserted into the PAMDOCTREELINK_SV_VORGANG table) !");
            }
            catch (Exception excp)
            {
                string errMsg = "PostProcessSelvono >> PostProcessPlugin [" +
                    this._pluginId + "] >> InsertDocVorgangLink >> Exception : " + excp.ToString();
                TraceError(errMsg
                    , excp);
                retVal = false;
            }
            finally
            {
                if (!connectionOpen)
                {
                    sqlCmd.Connection.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Stores the document ID together with the raw number string in UNKNOWNVORGANGSNUMMER.
        /// Returns false after any exception.
        /// </summary>
        protected bool InsertUnknownVorgangsnummer(string pam4DocId, string vorgangsnummer)
        {
            bool retVal = true;
            PamDBCommand sqlCmd = null;

            try
            {
                sqlCmd = new PamDBCommand();
                sqlCmd.Connection = new PamDBConnection(PAM4DBType);
                sqlCmd.Connection.ConnectionString = this.PAM4ConnString;

                string sqlInsert = "INSERT INTO " + this.PAM4Schema + ".UNKNOWNVORGANGSNUMMER ";
                sqlInsert += "(DOCID, VORGANGSNUMMER)";
                sqlInsert += " VALUES ";
                sqlInsert += "(:DOCID, :VORGANGSNUMMER)";
                sqlCmd.CommandText = sqlInsert;

                sqlCmd.AddParameter("DOCID", FieldType.CHAR);
                sqlCmd.AddParameter("VORGANGSNUMMER", FieldType.CHAR);

                sqlCmd.Connection.Open();

                sqlCmd.SetParameter(0, pam4DocId);
                sqlCmd.SetParameter(1, vorgangsnummer);

                sqlCmd.ExecuteNonQuery();

                Trace.WriteLine("PostProcessSelvono >> PostProcessPlugin [" + this._pluginId +
                    "] >> InsertUnknownVorgangsnummer >> [" + pam4DocId + "] document <-> [" +
                    vorgangsnummer + "] vorgangsnummer relation inserted into the UNKNOWNVORGANGSNUMMER table) !");
            }
            catch (Exception excp)
            {
                string errMsg = "PostProcessSelvono >> PostProcessPlugin [" +
                    this._pluginId + "] >> InsertUnknownVorgangsnummer >> Exception : " + excp.ToString();
                TraceError(errMsg
                    , excp);
                retVal = false;
            }
            finally
            {
                sqlCmd.Connection.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first substring of subject that matches the pattern below. Returns an empty
        /// string when subject is shorter than 28 characters or when nothing matches.
        /// </summary>
        private string LookForVorgangsnummer(string subject)
        {
            string retVal = string.Empty;

            // 28 is the shortest possible match: "-SV-" is 4 characters, "-" plus 5 digits is 6,
            // and "-" plus 17 digits is 18. That count assumes the leading run and the lazy middle
            // are both empty. Shorter subjects skip the regex entirely.
            if (subject.Length >= 28)
            {
                // The leading [^ ]* takes the run of non-space characters just before "-SV-", so
                // the match starts at a word boundary. The .*? is lazy, so the match ends at the
                // first "-5 digits-17 digits" group after it.
                Match m = Regex.Match(subject, "[^ ]*-SV-.*?-\\d{5}-\\d{17}");
                if (m.Success)
                {
                    // The pattern has no groups, so the whole matched text is returned, including
                    // the non-space run before "-SV-".
                    retVal = m.Value;
                }
            }
            return retVal;
        }
    }
}
