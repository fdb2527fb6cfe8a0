/*
 * Byte-order helpers and a GUID decoder sit beside two abstract post-processing bases and a class
 * that maps a data row to a document object. Each base's ProcessWorkItem reads the document id
 * from the work item's row. It then runs the error stored procedure through
 * DocumentPostProcessFailed, which stores its RESULT in item.errCount. Next it hands the item to
 * the subclass's ProcessDocument, and finally records success through DocumentPostProcessed when
 * the item was not aborted. Both database helpers build a new command and connection from
 * per-program config entries indexed by _programID. FPDocument copies row columns into typed
 * properties, using defaults for DBNull and GetOracleGuid when the GUID column holds bytes.
 */
using System;
using System.Data;
using System.Diagnostics;

namespace PAMPostProcessAssembly
{
    /// <summary>
    /// Static helpers that reverse the byte order of 16-, 32- and 64-bit integers, used by
    /// GetOracleGuid to rebuild a Guid from a raw 16-byte array.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Reverses the four bytes of a 32-bit value, for example 0x11223344 becomes 0x44332211;
        /// applying it twice returns the original value.
        /// </summary>
        public static Int32 SwapByteOrder(Int32 value)
        {
            // The unchecked block keeps the signed/unsigned casts from throwing when the high bit
            // is set, whatever the project's overflow-checking setting; 0x000000FF swaps to
            // 0xFF000000, which is negative as an Int32.
            unchecked
            {
                // Working on the unsigned form makes the right shifts logical, so no sign bits are
                // copied into the vacated high bytes.
                UInt32 num = (UInt32)value;
                // Each mask isolates one byte, and the shift moves it to the mirrored position:
                // byte 0 goes to byte 3, byte 1 goes to byte 2, and so on. The OR then reassembles
                // the four bytes.
                return (int)((num & 0xFF000000) >> 24 | (num & 0x00FF0000) >> 8 | (num & 0x0000FF00) << 8 | (num & 0x000000FF) << 24);
            }
        }

        /// <summary>
        /// Reverses all eight bytes of a 64-bit value, for example 0x0102030405060708 becomes
        /// 0x0807060504030201.
        /// </summary>
        public static Int64 SwapByteOrder(Int64 value)
        {
            unchecked
            {
                UInt64 num = (UInt64)value;
                // Pairs of bytes swap places symmetrically: the outermost bytes move by 56 bits,
                // the next pair by 40, then 24, then the two middle bytes by 8.
                return (Int64)((num & 0xFF00000000000000L) >> 56 | (num & 0x00FF000000000000L) >> 40 | (num & 0x0000FF0000000000L) >> 24 | (num & 0x000000FF00000000L) >> 8 | (num & 0x00000000FF000000L) << 8 | (num & 0x0000000000FF0000L) << 24 | (num & 0x000000000000FF00L) << 40 | (num & 0x00000000000000FFL) << 56);
            }
        }

        /// <summary>
        /// Swaps the two bytes of a 16-bit value, for example 0x1234 becomes 0x3412.
        /// </summary>
        public static Int16 SwapByteOrder(Int16 value)
        {
            unchecked
            {
                UInt16 num = (UInt16)value;
                // The ushort operands are promoted to int for the mask and shift, so the result is
                // cast back to Int16. Inside unchecked this cast wraps instead of throwing, for
                // example when 0x00FF becomes 0xFF00.
                return (Int16)((num & 0xFF00) >> 8 | (num & 0x00FF) << 8);
            }
        }

        /// <summary>
        /// Builds a Guid from a 16-byte array whose first three fields are stored most-significant
        /// byte first. The array needs at least 16 bytes, or the BitConverter calls and indexing
        /// throw.
        /// </summary>
        public static Guid GetOracleGuid(Byte[] bytes)
        {
            // On a little-endian machine, BitConverter reads bytes 00 11 22 33 as 0x33221100, and
            // the swap turns it into 0x00112233. The Guid string therefore shows the bytes in
            // array order, for example 00112233-4455-6677-8899-AABBCCDDEEFF. Bytes 8 to 15 are
            // passed one by one, so their order is unchanged.
            return new Guid(SwapByteOrder(BitConverter.ToInt32(bytes, 0)),
                SwapByteOrder(BitConverter.ToInt16(bytes, 4)),
                SwapByteOrder(BitConverter.ToInt16(bytes, 6)),
                bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
        }
    }

    /// <summary>
    /// Same pipeline as BraroRoPostProcessBase. The only difference is that the constructor sets
    /// base.Document to false.
    /// </summary>
    public abstract class BraroRoPostProcessBaseVersion : PostProcessBase
    {

        /// <summary>
        /// Subclass hook that does the work for one item; returning false makes ProcessWorkItem
        /// report SuccessMarkAsFailed without recording success.
        /// </summary>
        protected abstract bool ProcessDocument(Documents.WorkItem item);

        public BraroRoPostProcessBaseVersion()
        {

            base.Document = false;

        }

        /// <summary>
        /// Returns OK only when the error procedure call succeeds, ProcessDocument returns true,
        /// item.Abort is false, and the success procedure call succeeds. Every other path,
        /// including any exception, returns SuccessMarkAsFailed.
        /// </summary>
        public override PostProcessBase.ProcessResult ProcessWorkItem(int workerId, Documents.WorkItem item)
        {


            try
            {

                // doc_Id must be set first, because DocumentPostProcessFailed and the log lines
                // read it from the item. A DBNull or non-numeric id throws here and goes to the
                // catch, where doc_Id still holds whatever value the item had before.
                item.doc_Id = Convert.ToInt64(item.dr["PAM_FS_DOC_ID"]);

                // This value is read even when debug logging is off; a DBNull FILE_SIZE counts as
                // 0, as in FPDocument. Integer division truncates, so 1536 bytes logs as "1.00" KB.
                Int64 fileSize = item.dr["FILE_SIZE"] != System.DBNull.Value ? Convert.ToInt64(item.dr["FILE_SIZE"]) : 0;

                // The debug flag is looked up per program, so one program can trace its incoming
                // documents while another stays quiet.
                if (this._config.DebugPlugin[this._programID])
                {
                    Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> ProcessWorkItem >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Incoming document to process: [{3}], size: [{4} KB]",
                                    this._config.ProgramsNames[this._programID],
                                    this._pluginId.ToString(),
                                    workerId.ToString(),
                                    item.doc_Id.ToString(),
                                    (fileSize / 1024).ToString("N")));
                }

                // The error procedure runs before any processing, and ProcessDocument is reached
                // only if that database call completed without an exception.
                if (this.DocumentPostProcessFailed(item))
                {

                    if (this.ProcessDocument(item))
                    {

                        // A subclass can set item.Abort during ProcessDocument to skip recording
                        // success even though it returned true.
                        if (!item.Abort)
                        {
                            // A failure to record success turns an otherwise finished item into
                            // SuccessMarkAsFailed.
                            if (this.DocumentPostProcessed(workerId, item.doc_Id))
                            {
                                return ProcessResult.OK;
                            }
                            else
                            {
                                return ProcessResult.SuccessMarkAsFailed;
                            }

                        }

                        // Reached when ProcessDocument returned true but the item was aborted.
                        return ProcessResult.SuccessMarkAsFailed;

                    }
                    else
                    {
                        return ProcessResult.SuccessMarkAsFailed;
                    }

                }

                // Reached when the error procedure call failed, so ProcessDocument never ran for
                // this item.
                return ProcessResult.SuccessMarkAsFailed;

            }
            catch (Exception ex)
            {

                // Exceptions from the id conversion, the FILE_SIZE read, ProcessDocument or the
                // trace call itself are logged here and not rethrown.
                Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> ProcessWorkItem >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Fialed to process documenet: {3}Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                item.doc_Id.ToString(),
                                ex.ToString()));

                return ProcessResult.SuccessMarkAsFailed;

            }

        }

        /// <summary>
        /// Runs the per-database error stored procedure for item.doc_Id with the plugin id and the
        /// configured attempt limit. It stores the RESULT output in item.errCount and returns true
        /// only if everything, including that conversion, succeeded. Exceptions are logged and
        /// turned into false.
        /// </summary>
        public virtual bool DocumentPostProcessFailed(Documents.WorkItem item)
        {
            BraroRo.Data.PamDBCommand cmd = null;
            // Stays false unless the try block reaches its last statement, so any exception yields
            // false.
            bool blnResult = false;
            BraroRo.Data.PamDBConnection conn = null;

            if (this._config.DebugPlugin[this._programID])
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> DocumentPostProcessedFailed >> Entered >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document[{3}]",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                item.workID.ToString(),
                                item.doc_Id.ToString()));
            }

            // True means the connection was already open before this method ran; only a connection
            // opened here is closed in finally.
            bool blnClosed = true;

            try
            {
                // Read inside the try, so a missing config entry for this program is logged and
                // returns false instead of escaping.
                int maxProcessingAttempts = this._config.MaxDocProcAttempts[this._programID];

                // A new command and connection are built on every call, so no connection is shared
                // between items or workers.
                cmd = new BraroRo.Data.PamDBCommand();

                conn = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);

                cmd.Connection = conn;

                cmd.Connection.ConnectionString = this._config.connString[this._programID];
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = this._config.CommandTimeout[this._programID];

                // The procedure name is the configured schema plus a vendor-specific name; ORACLE
                // procedures are addressed through the BRARORO_POST package.
                switch (this._config.dbType[this._programID])
                {
                    case BraroRo.Data.DatabaseType.MSSQL:
                        cmd.CommandText = this._config.schema[this._programID] + ".SP_PAM_FSPPADDERROR";
                        break;
                    case BraroRo.Data.DatabaseType.ORACLE:
                        cmd.CommandText = this._config.schema[this._programID] + ".BRARORO_POST.FSPPADDERROR";
                        break;
                    // For any other database type no CommandText is set, and the outcome is left
                    // to the command when it executes.
                    default:
                        break;
                }

                // Parameters are declared before the connection opens and given values only after
                // it is open; RESULT is an output parameter sized to 20 characters.
                cmd.AddParameter("PAM_FS_DOC_ID", BraroRo.Data.FieldType.LONGINT);
                cmd.AddParameter("PLUGINID", BraroRo.Data.FieldType.NVARCHAR);
                cmd.AddParameter("MAXDOCPROCATTEMPTS", BraroRo.Data.FieldType.NVARCHAR);
                cmd.AddParameter("RESULT", BraroRo.Data.FieldType.NVARCHAR, 20);
                cmd.SetParameterDirection("RESULT", System.Data.ParameterDirection.Output);

                // Opening only when the state is not Open lets the finally block tell whether this
                // method owns the open connection.
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    blnClosed = false;
                    cmd.Connection.Open();
                }

                cmd.SetParameter("PAM_FS_DOC_ID", item.doc_Id);
                cmd.SetParameter("PLUGINID", this._pluginId);
                // The attempt limit comes from MaxDocProcAttempts for this program; the stored
                // procedure receives it together with the document and plugin ids.
                cmd.SetParameter("MAXDOCPROCATTEMPTS", maxProcessingAttempts);

                cmd.ExecuteNonQuery();

                // The RESULT output must convert to an Int32; a non-numeric or empty value throws
                // and makes the method return false even though the procedure has already run.
                item.errCount = Convert.ToInt32(cmd.GetParameterValueEx("RESULT"));

                blnResult = true;

            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> DocumentPostProcessedFailed >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Failed to process document: [{3}]Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                item.workID.ToString(),
                                item.doc_Id.ToString(),
                                exp.ToString()));

                blnResult = false;
            }
            finally
            {
                // Closes the connection only when this method opened it.
                if (!blnClosed)
                {
                    cmd.Connection.Close();
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Runs the per-database processed-document stored procedure with SUCCESS set to 1 for the
        /// given document and plugin. It returns true if the call completed and false after logging
        /// any exception. Unlike the error call, its RESULT output is declared but never read.
        /// </summary>
        protected virtual bool DocumentPostProcessed(int workerId, long DocId)
        {
            BraroRo.Data.PamDBCommand cmd = null;
            bool blnResult = false;
            BraroRo.Data.PamDBConnection conn = null;

            if (this._config.DebugPlugin[this._programID])
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> DocumentPostProcessed >> Entered >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document[{3}]",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString()));
            }

            // Same ownership flag as in DocumentPostProcessFailed: finally closes only what this
            // method opened.
            bool blnClosed = true;

            try
            {
                cmd = new BraroRo.Data.PamDBCommand();

                conn = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);

                cmd.Connection = conn;
                cmd.Connection.ConnectionString = this._config.connString[this._programID];
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = this._config.CommandTimeout[this._programID];

                // Chooses between the MSSQL and ORACLE names of the processed-document procedure;
                // other database types leave CommandText unset.
                switch (this._config.dbType[this._programID])
                {
                    case BraroRo.Data.DatabaseType.MSSQL:
                        cmd.CommandText = this._config.schema[this._programID] + ".SP_PAM_FSPPADDPROCESSEDDOC";
                        break;
                    case BraroRo.Data.DatabaseType.ORACLE:
                        cmd.CommandText = this._config.schema[this._programID] + ".BRARORO_POST.FSPPADDPROCESSEDDOC";
                        break;
                    default:
                        break;
                }

                cmd.AddParameter("PAM_FS_DOC_ID", BraroRo.Data.FieldType.LONGINT);
                cmd.AddParameter("PLUGINID", BraroRo.Data.FieldType.NVARCHAR);
                // SUCCESS is declared as BOOLEAN and given the integer 1 below; converting it is
                // left to the command's parameter handling.
                cmd.AddParameter("SUCCESS", BraroRo.Data.FieldType.BOOLEAN);
                cmd.AddParameter("RESULT", BraroRo.Data.FieldType.NVARCHAR, 20);
                cmd.SetParameterDirection("RESULT", System.Data.ParameterDirection.Output);

                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    blnClosed = false;
                    cmd.Connection.Open();
                }

                cmd.SetParameter("PAM_FS_DOC_ID", DocId);
                cmd.SetParameter("PLUGINID", this._pluginId);
                cmd.SetParameter("SUCCESS", 1);

                cmd.ExecuteNonQuery();

                // The success trace is written only after ExecuteNonQuery returns, so it is
                // skipped when the procedure throws.
                if (this._config.DebugPlugin[this._programID])
                {
                    Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> DocumentPostProcessed >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document [{3}] saved to [PPROCESSED] with success status.",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString()));
                }

                // Reached only when ExecuteNonQuery returned without an exception.
                blnResult = true;

            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBaseVersion >> DocumentPostProcessed >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Failed to process document: [{3}]Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString(),
                                exp.ToString()));

                blnResult = false;
            }
            finally
            {
                // Closes the connection only when this method opened it.
                if (!blnClosed)
                {
                    cmd.Connection.Close();
                }
            }

            return blnResult;
        }

    }

    /// <summary>
    /// Base for plugins whose ProcessDocument does the actual work. The pipeline and the stored
    /// procedure calls are the same as in BraroRoPostProcessBaseVersion.
    /// </summary>
    public abstract class BraroRoPostProcessBase : PostProcessBase
    {

        /// <summary>
        /// Subclass hook that does the work for one item; ProcessWorkItem reaches it only after the
        /// error procedure succeeds, and a false result is reported as SuccessMarkAsFailed.
        /// </summary>
        protected abstract bool ProcessDocument(Documents.WorkItem item);

        /// <summary>
        /// Leaves the inherited Document setting as PostProcessBase sets it.
        /// </summary>
        public BraroRoPostProcessBase()
        {

        }

        /// <summary>
        /// Reports OK only when the error call, ProcessDocument and the success call all succeed
        /// and the item is not aborted; otherwise, including on any exception, it reports
        /// SuccessMarkAsFailed.
        /// </summary>
        public override PostProcessBase.ProcessResult ProcessWorkItem(int workerId, Documents.WorkItem item)
        {

            try
            {

                // Must be set before the helper calls below, which read item.doc_Id for their
                // parameters and log lines.
                item.doc_Id = Convert.ToInt64(item.dr["PAM_FS_DOC_ID"]);

                // This is read outside the debug check, so a missing column throws, which the catch
                // below handles; DBNull counts as 0. KB is computed with integer division.
                Int64 fileSize = item.dr["FILE_SIZE"] != System.DBNull.Value ? Convert.ToInt64(item.dr["FILE_SIZE"]) : 0;

                if (this._config.DebugPlugin[this._programID])
                {
                    Trace.WriteLine(string.Format("BraroRoPostProcessBase >> ProcessWorkItem >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Incoming document to process: [{3}], size: [{4} KB]", 
                                    this._config.ProgramsNames[this._programID], 
                                    this._pluginId.ToString(),
                                    workerId.ToString(),
                                    item.doc_Id.ToString(),
                                    (fileSize / 1024).ToString("N")));
                }

                // The error procedure's outcome gates the whole pipeline; when it fails,
                // ProcessDocument and the success call are skipped.
                if (this.DocumentPostProcessFailed(item))
                {

                    if (this.ProcessDocument(item))
                    {

                        // An aborted item returns SuccessMarkAsFailed even though ProcessDocument
                        // returned true, and no success row is written.
                        if (!item.Abort)
                        {
                            if (this.DocumentPostProcessed(workerId, item.doc_Id))
                            {
                                return ProcessResult.OK;
                            }
                            else
                            {
                                return ProcessResult.SuccessMarkAsFailed;
                            }

                        }

                        return ProcessResult.SuccessMarkAsFailed;

                    }
                    else
                    {
                        return ProcessResult.SuccessMarkAsFailed;
                    }

                }

                return ProcessResult.SuccessMarkAsFailed;

            }
            catch (Exception ex)
            {

                // Any exception from the row reads, ProcessDocument or the helpers is logged with
                // the document id and handled as SuccessMarkAsFailed.
                Trace.WriteLine(string.Format("BraroRoPostProcessBase >> ProcessWorkItem >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Failed to process document: [{3}]Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                item.doc_Id.ToString(),
                                ex.ToString()));

                return ProcessResult.SuccessMarkAsFailed;

            }

        }

        /// <summary>
        /// Runs the error stored procedure for item.doc_Id with the plugin id and the attempt
        /// limit, and stores the RESULT output in item.errCount. It returns true only when the
        /// whole sequence finishes; exceptions are logged and turned into false.
        /// </summary>
        public virtual bool DocumentPostProcessFailed(Documents.WorkItem item)
        {
            BraroRo.Data.PamDBCommand cmd = null;
            bool blnResult = false;

            BraroRo.Data.PamDBConnection conn = null;

            if (this._config.DebugPlugin[this._programID])
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBase >> DocumentPostProcessedFailed >> Entered >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document[{3}]",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                item.workID.ToString(),
                                item.doc_Id.ToString()));
            }

            bool blnClosed = true;

            try
            {
                // A missing attempt-limit entry for this program throws inside the try and is
                // reported as false.
                int maxProcessingAttempts = this._config.MaxDocProcAttempts[this._programID];

                cmd = new BraroRo.Data.PamDBCommand();

                conn = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);

                cmd.Connection = conn;
                cmd.Connection.ConnectionString = this._config.connString[this._programID];
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = this._config.CommandTimeout[this._programID];

                switch (this._config.dbType[this._programID])
                {
                    case BraroRo.Data.DatabaseType.MSSQL:
                        cmd.CommandText = this._config.schema[this._programID] + ".SP_PAM_FSPPADDERROR";
                        break;
                    case BraroRo.Data.DatabaseType.ORACLE:
                        cmd.CommandText = this._config.schema[this._programID] + ".BRARORO_POST.FSPPADDERROR";
                        break;
                    default:
                        break;
                }

                cmd.AddParameter("PAM_FS_DOC_ID", BraroRo.Data.FieldType.LONGINT);
                cmd.AddParameter("PLUGINID", BraroRo.Data.FieldType.NVARCHAR);
                cmd.AddParameter("MAXDOCPROCATTEMPTS", BraroRo.Data.FieldType.NVARCHAR);
                cmd.AddParameter("RESULT", BraroRo.Data.FieldType.NVARCHAR, 20);
                cmd.SetParameterDirection("RESULT", System.Data.ParameterDirection.Output);

                // blnClosed is set to false only when this method opens the connection, which
                // decides whether finally closes it.
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    blnClosed = false;
                    cmd.Connection.Open();
                }

                cmd.SetParameter("PAM_FS_DOC_ID", item.doc_Id);
                cmd.SetParameter("PLUGINID", this._pluginId);
                cmd.SetParameter("MAXDOCPROCATTEMPTS", maxProcessingAttempts);

                cmd.ExecuteNonQuery();

                // errCount is overwritten on each call with the procedure's RESULT output; a value
                // that does not convert to Int32 makes the method return false after the procedure
                // has already run.
                item.errCount = Convert.ToInt32(cmd.GetParameterValueEx("RESULT"));
                              
                blnResult = true;

            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBase >> DocumentPostProcessedFailed >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Failed to process document: [{3}]Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                item.workID.ToString(),
                                item.doc_Id.ToString(),
                                exp.ToString()));

                blnResult = false;
            }
            finally
            {
                // Closes only a connection that this method opened itself.
                if (!blnClosed)
                {
                    cmd.Connection.Close();
                }
            }

            return blnResult;
        }

        /// <summary>
        /// Records a successful post-process by running the processed-document procedure with
        /// SUCCESS set to 1. It returns false after logging if the call throws; the RESULT output
        /// parameter is not read.
        /// </summary>
        protected virtual bool DocumentPostProcessed(int workerId, long DocId)
        {
            BraroRo.Data.PamDBCommand cmd = null;
            bool blnResult = false;
            BraroRo.Data.PamDBConnection conn = null;

            if (this._config.DebugPlugin[this._programID])
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBase >> DocumentPostProcessed >> Entered >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document [{3}]",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString()));
            }

            bool blnClosed = true;

            try
            {
                cmd = new BraroRo.Data.PamDBCommand();

                conn = new BraroRo.Data.PamDBConnection(this._config.dbType[this._programID]);

                cmd.Connection = conn;
                cmd.Connection.ConnectionString = this._config.connString[this._programID];
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = this._config.CommandTimeout[this._programID];

                switch (this._config.dbType[this._programID])
                {
                    case BraroRo.Data.DatabaseType.MSSQL:
                        cmd.CommandText = this._config.schema[this._programID] + ".SP_PAM_FSPPADDPROCESSEDDOC";
                        break;
                    case BraroRo.Data.DatabaseType.ORACLE:
                        cmd.CommandText = this._config.schema[this._programID] + ".BRARORO_POST.FSPPADDPROCESSEDDOC";
                        break;
                    default:
                        break;
                }

                cmd.AddParameter("PAM_FS_DOC_ID", BraroRo.Data.FieldType.LONGINT);
                cmd.AddParameter("PLUGINID", BraroRo.Data.FieldType.NVARCHAR);
                cmd.AddParameter("SUCCESS", BraroRo.Data.FieldType.BOOLEAN);
                cmd.AddParameter("RESULT", BraroRo.Data.FieldType.NVARCHAR, 20);
                cmd.SetParameterDirection("RESULT", System.Data.ParameterDirection.Output);

                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    blnClosed = false;
                    cmd.Connection.Open();
                }

                cmd.SetParameter("PAM_FS_DOC_ID", DocId);
                cmd.SetParameter("PLUGINID", this._pluginId);
                // The integer 1 is passed for the BOOLEAN SUCCESS parameter.
                cmd.SetParameter("SUCCESS", 1);

                cmd.ExecuteNonQuery();

                if (this._config.DebugPlugin[this._programID])
                {
                    Trace.WriteLine(string.Format("BraroRoPostProcessBase >> DocumentPostProcessed >> [programID: {0}, pluginID: {1}] >> Worker[{2}]: Document [{3}] saved to [PPROCESSED] with success status.",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString()));
                }

                blnResult = true;

            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("BraroRoPostProcessBase >> DocumentPostProcessed >> [programID: {0}, pluginID: {1}] >>  Worker[{2}]: Failed to process document: [{3}]Exception: {4}",
                                this._config.ProgramsNames[this._programID],
                                this._pluginId.ToString(),
                                workerId.ToString(),
                                DocId.ToString(),
                                exp.ToString()));

                blnResult = false;
            }
            finally
            {
                // Closes only a connection that this method opened itself.
                if (!blnClosed)
                {
                    cmd.Connection.Close();
                }
            }

            return blnResult;
        }
    }

    /// <summary>
    /// Plain holder for one document's row data, with a property over each private field; the
    /// WorkItem constructor fills it from the row's columns.
    /// </summary>
    public class FPDocument
    {
        public long DocID
        {
            get { return this._docID; }
            set { this._docID = value; }
        }

        public Int32 DocVersion
        {
            get { return this._docVersion; }
            set { this._docVersion = value; }
        }

        public string DocGuid
        {
            get { return this._docguid; }
            set { this._docguid = value; }
        }

        public string DocCreatedBy
        {
            get { return this._docCreatedBy; }
            set { this._docCreatedBy = value; }
        }

        public DateTime CreatedOn
        {
            get { return this._createdOn; }
            set { this._createdOn = value; }
        }

        public Int32 ContentCount
        {
            get { return this._contentCount; }
            set { this._contentCount = value; }
        }

        public string FilePath
        {
            get { return this._filePath; }
            set { this._filePath = value; }
        }

        public string FileName
        {
            get { return this._fileName; }
            set { this._fileName = value; }
        }

        /// <summary>
        /// Holds DateTime.MaxValue when the DELETED column is DBNull, so a not-deleted document
        /// compares later than any real date.
        /// </summary>
        public DateTime Deleted
        {
            get { return this._deleted; }
            set { this._deleted = value; }
        }

        public string Owner
        {
            get { return this._owner; }
            set { this._owner = value; }
        }

        /// <summary>
        /// Stored as short; MACHINE_ID values outside the Int16 range make the constructor throw.
        /// </summary>
        public short MachineID
        {
            get { return this._machineID; }
            set { this._machineID = value; }
        }

        public string MachineName
        {
            get { return this._machineName; }
            set { this._machineName = value; }
        }

        public Int64 FileSize
        {
            get { return this._fileSize; }
            set { this._fileSize = value; }
        }

        public Int64 FileSizeOnDisc
        {
            get { return this._fileSizeOnDisc; }
            set { this._fileSizeOnDisc = value; }
        }

        public Int64 ShortcutSize
        {
            get { return this._shortcutSize; }
            set { this._shortcutSize = value; }
        }

        /// <summary>
        /// These four strings start empty, so the parameterless constructor yields empty strings
        /// for them, while _docguid and _machineName stay null.
        /// </summary>
        private string _docCreatedBy = string.Empty;
        private string _filePath = string.Empty;
        private string _fileName = string.Empty;
        private string _owner = string.Empty;

        private long _docID;
        private Int32 _docVersion;
        private string _docguid;
        private DateTime _createdOn;
        private Int32 _contentCount;
        private DateTime _deleted;
        private short _machineID;
        private string _machineName;
        private Int64 _fileSize;
        private Int64 _fileSizeOnDisc;
        private Int64 _shortcutSize;

        /// <summary>
        /// Creates an object with default field values, for callers that set the properties
        /// themselves.
        /// </summary>
        public FPDocument()
        {
        }
        /// <summary>
        /// Copies one row's columns into the fields. Missing columns or bad conversions are logged
        /// and rethrown, so a half-filled object is never returned.
        /// </summary>
        public FPDocument(Documents.WorkItem item)
        {

            try
            {
                // Most nullable columns fall back to a default: 0 for counts and sizes, an empty
                // string for text, and MinValue or MaxValue for dates.
                this._contentCount = item.dr["DOC_CONTENT_COUNT"] != System.DBNull.Value ? Convert.ToInt32(item.dr["DOC_CONTENT_COUNT"]) : 0;
                // A DBNull CREATED_ON becomes DateTime.MinValue.
                this._createdOn = item.dr["CREATED_ON"] != System.DBNull.Value ? Convert.ToDateTime(item.dr["CREATED_ON"]) : DateTime.MinValue;
                this._deleted = item.dr["DELETED"] != System.DBNull.Value ? Convert.ToDateTime(item.dr["DELETED"]) : DateTime.MaxValue;
                this._docCreatedBy = item.dr["CREATED_BY"] != System.DBNull.Value ? item.dr["CREATED_BY"].ToString() : "";

                // PAM_FS_DOC_ID has no DBNull check; Convert.ToInt64 throws on DBNull, and the
                // catch below rethrows.
                this._docID = Convert.ToInt64(item.dr["PAM_FS_DOC_ID"]);
                this._docVersion = item.dr["DOC_VERSION"] != System.DBNull.Value ? Convert.ToInt32(item.dr["DOC_VERSION"]) : 0;
                // A byte-array GUID is decoded with GetOracleGuid into standard Guid text; any
                // other value is stored through ToString, so a DBNull GUID becomes an empty
                // string.
                this._docguid = item.dr["GUID"] is Byte[] ? Conversions.GetOracleGuid(item.dr["GUID"] as Byte[]).ToString() : item.dr["GUID"].ToString();
                this._fileName = item.dr["FILENAMEA"] != System.DBNull.Value ? item.dr["FILENAMEA"].ToString() : "";
                this._filePath = item.dr["FILEPATH"] != System.DBNull.Value ? item.dr["FILEPATH"].ToString() : "";
                this._fileSize = item.dr["FILE_SIZE"] != System.DBNull.Value ? Convert.ToInt64(item.dr["FILE_SIZE"]) : 0;
                this._fileSizeOnDisc = item.dr["FILE_SIZE_ONDISC"] != System.DBNull.Value ? Convert.ToInt64(item.dr["FILE_SIZE_ONDISC"]) : 0;
                // MACHINE_ID is converted without a DBNull check, so a null machine id throws and
                // the object is not created.
                this._machineID = Convert.ToInt16(item.dr["MACHINE_ID"]);
                // MACHINENAME uses ToString directly, so a DBNull value becomes an empty string
                // instead of throwing.
                this._machineName = item.dr["MACHINENAME"].ToString();
                this._owner = item.dr["OWNER"] != System.DBNull.Value ? item.dr["OWNER"].ToString() : "";
                this._shortcutSize = item.dr["SHORTCUT_SIZE_ONDISC"] != System.DBNull.Value ? Convert.ToInt64(item.dr["SHORTCUT_SIZE_ONDISC"]) : 0;
            }
            catch (Exception exp)
            {
                // The trace keeps the full exception text before it is passed back to the caller.
                Trace.WriteLine("PAMPostProcessAssembly >> BraroRoPostProcessBase >> FPDocument >> Error when creating FPDocument object: " + exp.ToString());
                // Rethrows to the caller, so a row that cannot be mapped never produces an
                // FPDocument.
                throw exp;
            }

        }
    }



}
