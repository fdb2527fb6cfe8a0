-- The archive database for the SQL Server stand-in (TdsServer.cs), in PostgreSQL's dialect:
-- the tables and procedures that the code uses, written from their callers. A procedure is a
-- function of the same name in lower case; its OUT arguments are the procedure's output
-- parameters, and a set-returning function gives the procedure's rows.

-- T-SQL functions that the code's SQL text calls
CREATE OR REPLACE FUNCTION scope_identity() RETURNS numeric LANGUAGE sql AS 'SELECT CAST(lastval() AS numeric)';
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';

-- The archive's post-processing tables, in the schema that the sections' dbschema names
CREATE SCHEMA IF NOT EXISTS dbo;

-- Plug-ins the host runs: PROGRAMID 1 is the mail archive, 0 the file archive; ASSEMBLYNAME is
-- the plug-in's file in pluginspath and CLASSNAME the class the host creates.
CREATE TABLE dbo.ppplugins (
    pluginid integer PRIMARY KEY, programid integer NOT NULL, displayname varchar(255) NOT NULL,
    description varchar(1000), assemblyname varchar(255) NOT NULL, classname varchar(255) NOT NULL,
    active boolean NOT NULL DEFAULT true);

CREATE TABLE dbo.exchangepammailboxes (mbxid integer PRIMARY KEY, rdn varchar(255), displayname varchar(255),
    mailboxdn varchar(1000), emailaddress varchar(255));

CREATE TABLE dbo.exchangepamdocuments (
    docseqid bigserial PRIMARY KEY, docversion integer NOT NULL DEFAULT 1, docguid varchar(32) NOT NULL,
    message_size integer NOT NULL DEFAULT 0, archive_size integer NOT NULL DEFAULT 0,
    mbxid integer NOT NULL REFERENCES dbo.exchangepammailboxes, parentfolder varchar(2000), creationdate timestamp NOT NULL,
    entryid varchar(255));

-- The stored parts of a document: ATTACHMENTINDEX -1 is the message itself, 0.. its attachments;
-- ATTACHMENTTYPE -2 the envelope, -1 the original message, 10 a stream, 11 a vCard, others attachments;
-- HSMID on the file server, or EXTERNALID in GUID storage
CREATE TABLE dbo.exchangepamcontents (contentid bigserial PRIMARY KEY, docseqid bigint NOT NULL, attachmentindex integer NOT NULL,
    attachmentfilename varchar(1000), hsmid bigint, attachmenttype integer, externalid varchar(255));

-- Earlier versions of documents with their parts, the deleted documents (DEL) and the purged ones
CREATE TABLE dbo.exchangepamdocuments_ver (docverseqid bigserial PRIMARY KEY, docseqid bigint NOT NULL, docversion integer NOT NULL);
CREATE TABLE dbo.exchangepamcontents_ver (docverseqid bigint NOT NULL, LIKE dbo.exchangepamcontents);
CREATE TABLE dbo.exchangepamdeldocuments (LIKE dbo.exchangepamdocuments);
CREATE TABLE dbo.exchangepamdelcontents (LIKE dbo.exchangepamcontents);
CREATE TABLE dbo.exchangepamdeldocuments_ver (LIKE dbo.exchangepamdocuments_ver);
CREATE TABLE dbo.exchangepamdelcontents_ver (LIKE dbo.exchangepamcontents_ver);
CREATE TABLE dbo.exchangepampurgeddocuments (LIKE dbo.exchangepamdocuments);

-- DOCVER is 0 where a plug-in works on documents rather than their versions
CREATE TABLE dbo.ppprocessed (
    pluginid integer, docseqid bigint, docver integer, docguid varchar(32), success boolean, processed timestamp,
    PRIMARY KEY (pluginid, docseqid, docver));
CREATE TABLE dbo.pperrors (
    pluginid integer, docseqid bigint, docver integer, docguid varchar(32), errcount integer NOT NULL, lasterror timestamp,
    PRIMARY KEY (pluginid, docseqid, docver));
CREATE TABLE dbo.ppbookmarks (pluginid integer PRIMARY KEY, bookmarkdate timestamp NOT NULL);

-- Accounts (SIDs) with access to a mailbox, or to one of its folders where FOLDER is set
CREATE TABLE dbo.mailboxaccessors (mbxid integer NOT NULL, folder varchar(2000), sid varchar(255) NOT NULL);

CREATE FUNCTION dbo.sp_expam_getppplugins()
RETURNS TABLE (pluginid integer, displayname varchar, description varchar, assemblyname varchar, classname varchar)
LANGUAGE sql AS $$
    SELECT p.pluginid, p.displayname, p.description, p.assemblyname, p.classname FROM dbo.ppplugins p
    WHERE p.active AND p.programid = 1 ORDER BY p.pluginid $$;

-- The columns of a fetched document that the bases read
CREATE TYPE dbo.ppdoc AS (docseqid bigint, docversion integer, docguid varchar, message_size integer,
    archive_size integer, mbxid integer, rdn varchar, displayname varchar, parentfolder varchar,
    creationdate timestamp, processeddocseqid bigint, entryid varchar);

-- The documents of a round: those from the plug-in's bookmark on, in creation order, processed ones
-- included (PROCESSEDDOCSEQID set: they only move the bookmark), leaving out documents that failed
-- MAXDOCPROCATTEMPTS times. ver: match processed rows by the document's version, not 0.
CREATE FUNCTION dbo.seldocs(p_pluginid integer, p_max integer, p_attempts integer, ver boolean)
RETURNS SETOF dbo.ppdoc
LANGUAGE sql AS $$
    SELECT d.docseqid, d.docversion, d.docguid, d.message_size, d.archive_size, d.mbxid, m.rdn, m.displayname,
        d.parentfolder, d.creationdate, p.docseqid, d.entryid
    FROM dbo.exchangepamdocuments d JOIN dbo.exchangepammailboxes m ON m.mbxid = d.mbxid
    LEFT JOIN dbo.ppprocessed p ON p.pluginid = p_pluginid AND p.docseqid = d.docseqid
        AND p.docver = CASE WHEN ver THEN d.docversion ELSE 0 END
    LEFT JOIN dbo.pperrors e ON e.pluginid = p_pluginid AND e.docseqid = d.docseqid
        AND e.docver = CASE WHEN ver THEN d.docversion ELSE 0 END
    WHERE d.creationdate >= coalesce((SELECT b.bookmarkdate FROM dbo.ppbookmarks b WHERE b.pluginid = p_pluginid), '-infinity')
        AND (p.docseqid IS NOT NULL OR coalesce(e.errcount, 0) < p_attempts)
    ORDER BY d.creationdate, d.docseqid LIMIT p_max $$;

-- The error round: documents not processed whose error count is still under MAXDOCPROCATTEMPTS
CREATE FUNCTION dbo.seldocserr(p_pluginid integer, p_max integer, p_attempts integer, ver boolean)
RETURNS SETOF dbo.ppdoc
LANGUAGE sql AS $$
    SELECT d.docseqid, d.docversion, d.docguid, d.message_size, d.archive_size, d.mbxid, m.rdn, m.displayname,
        d.parentfolder, d.creationdate, NULL::bigint, d.entryid
    FROM dbo.pperrors e JOIN dbo.exchangepamdocuments d ON d.docseqid = e.docseqid
        AND e.docver = CASE WHEN ver THEN d.docversion ELSE 0 END
    JOIN dbo.exchangepammailboxes m ON m.mbxid = d.mbxid
    WHERE e.pluginid = p_pluginid AND e.errcount < p_attempts AND NOT EXISTS (SELECT 1 FROM dbo.ppprocessed p
        WHERE p.pluginid = e.pluginid AND p.docseqid = e.docseqid AND p.docver = e.docver)
    ORDER BY d.creationdate, d.docseqid LIMIT p_max $$;

CREATE FUNCTION dbo.sp_expam_seldocsforppplugin(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.seldocs(pluginid, maxdocsperround, maxdocprocattempts, false)';
CREATE FUNCTION dbo.sp_expam_seldocspppluginerr(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.seldocserr(pluginid, maxdocsperround, maxdocprocattempts, false)';
CREATE FUNCTION dbo.sp_expam_seldocsforpppluginex(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.seldocs(pluginid, maxdocsperround, maxdocprocattempts, true)';
CREATE FUNCTION dbo.sp_expam_seldocspppluginexerr(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.seldocserr(pluginid, maxdocsperround, maxdocprocattempts, true)';

-- The deleted or purged documents of a round, in creation order and with no bookmark (deletion and
-- purge do not follow creation order): those this plug-in has not tried (each attempt adds an error row
-- first), or for the error round those tried, not processed and under MAXDOCPROCATTEMPTS errors
CREATE FUNCTION dbo.selgonedocs(p_pluginid integer, p_max integer, p_attempts integer, purged boolean, err boolean)
RETURNS SETOF dbo.ppdoc
LANGUAGE sql AS $$
    SELECT d.docseqid, d.docversion, d.docguid, d.message_size, d.archive_size, d.mbxid, m.rdn, m.displayname,
        d.parentfolder, d.creationdate, NULL::bigint, d.entryid
    FROM (SELECT * FROM dbo.exchangepamdeldocuments WHERE NOT purged
          UNION ALL SELECT * FROM dbo.exchangepampurgeddocuments WHERE purged) d
    LEFT JOIN dbo.exchangepammailboxes m ON m.mbxid = d.mbxid
    LEFT JOIN dbo.pperrors e ON e.pluginid = p_pluginid AND e.docseqid = d.docseqid AND e.docver = d.docversion
    WHERE CASE WHEN err THEN e.errcount < p_attempts AND NOT EXISTS (SELECT 1 FROM dbo.ppprocessed p
        WHERE p.pluginid = p_pluginid AND p.docseqid = d.docseqid AND p.docver = d.docversion) ELSE e.pluginid IS NULL END
    ORDER BY d.creationdate, d.docseqid LIMIT p_max $$;
CREATE FUNCTION dbo.sp_expam_seldeldocsforpppluginex(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.selgonedocs(pluginid, maxdocsperround, maxdocprocattempts, false, false)';
CREATE FUNCTION dbo.sp_expam_seldeldocspppluginexerr(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.selgonedocs(pluginid, maxdocsperround, maxdocprocattempts, false, true)';
CREATE FUNCTION dbo.sp_expam_selpurgeddocsforpppluginex(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.selgonedocs(pluginid, maxdocsperround, maxdocprocattempts, true, false)';
CREATE FUNCTION dbo.sp_expam_selpurgeddocspppluginexerr(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.ppdoc LANGUAGE sql AS 'SELECT * FROM dbo.selgonedocs(pluginid, maxdocsperround, maxdocprocattempts, true, true)';

-- An attempt at a document: RESULT is its error count so far
CREATE FUNCTION dbo.adderror(p_docseqid bigint, p_docver integer, p_docguid varchar, p_pluginid integer)
RETURNS integer LANGUAGE sql AS $$
    INSERT INTO dbo.pperrors AS e VALUES (p_pluginid, p_docseqid, p_docver, p_docguid, 1, localtimestamp)
    ON CONFLICT (pluginid, docseqid, docver) DO UPDATE SET errcount = e.errcount + 1, lasterror = localtimestamp
    RETURNING errcount $$;
CREATE FUNCTION dbo.sp_expam_addpperror(docseqid bigint, docguid varchar, pluginid integer, maxdocprocattempts integer, OUT result integer)
LANGUAGE sql AS 'SELECT dbo.adderror(docseqid, 0, docguid, pluginid)';
CREATE FUNCTION dbo.sp_expam_addpperrorex(docseqid bigint, docver integer, docguid varchar, pluginid integer, maxdocprocattempts integer, OUT result integer)
LANGUAGE sql AS 'SELECT dbo.adderror(docseqid, docver, docguid, pluginid)';

-- A document done: recorded as processed, and the plug-in's bookmark set to BOOKMARKDATE
CREATE FUNCTION dbo.sp_expam_setppbookmark_ex(pluginid integer, bookmarkdate timestamp)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO dbo.ppbookmarks AS b VALUES (pluginid, bookmarkdate)
    ON CONFLICT (pluginid) DO UPDATE SET bookmarkdate = excluded.bookmarkdate $$;
CREATE FUNCTION dbo.addprocessed(p_docseqid bigint, p_docver integer, p_docguid varchar, p_pluginid integer, p_success boolean, p_bookmark timestamp)
RETURNS integer LANGUAGE sql AS $$
    INSERT INTO dbo.ppprocessed AS p VALUES (p_pluginid, p_docseqid, p_docver, p_docguid, p_success, localtimestamp)
    ON CONFLICT (pluginid, docseqid, docver) DO UPDATE SET success = excluded.success, processed = excluded.processed;
    SELECT dbo.sp_expam_setppbookmark_ex(p_pluginid, p_bookmark);
    SELECT 0 $$;
CREATE FUNCTION dbo.sp_expam_addppprocesseddoc(docseqid bigint, docguid varchar, pluginid integer, success boolean, bookmarkdate timestamp, OUT result integer)
LANGUAGE sql AS 'SELECT dbo.addprocessed(docseqid, 0, docguid, pluginid, success, bookmarkdate)';
CREATE FUNCTION dbo.sp_expam_addppprocesseddocex(docseqid bigint, docver integer, docguid varchar, pluginid integer, success boolean, bookmarkdate timestamp, OUT result integer)
LANGUAGE sql AS 'SELECT dbo.addprocessed(docseqid, docver, docguid, pluginid, success, bookmarkdate)';

CREATE FUNCTION dbo.sp_expam_getmailboxaccessorssid(mbxid integer, parentfolder varchar)
RETURNS TABLE (sid varchar) LANGUAGE sql AS $$
    SELECT a.sid FROM dbo.mailboxaccessors a WHERE a.mbxid = sp_expam_getmailboxaccessorssid.mbxid
        AND (a.folder IS NULL OR a.folder = parentfolder) $$;

-- The file archive's documents and their post-processing
CREATE TABLE dbo.pam_fs_document (
    pam_fs_doc_id bigserial PRIMARY KEY, guid varchar(36) NOT NULL, doc_version integer NOT NULL DEFAULT 1,
    filenamea varchar(1000), filepath varchar(2000), file_size bigint DEFAULT 0, file_size_ondisc bigint,
    shortcut_size_ondisc bigint, doc_content_count integer, created_on timestamp, created_by varchar(255),
    owner varchar(255), deleted timestamp, machine_id smallint NOT NULL DEFAULT 1, machinename varchar(255));
-- The stored parts of a file (TYPE 0 the file, any other its metadata; FLAGS 1 an attachment), and
-- earlier versions of files with their parts
CREATE TABLE dbo.pam_fs_content (pam_fs_doc_id bigint NOT NULL, hsm_id bigint NOT NULL, type integer NOT NULL, flags integer);
CREATE TABLE dbo.pam_fs_document_ver (pam_fs_doc_id bigint NOT NULL, doc_version integer NOT NULL, filepath varchar(2000), filenamea varchar(1000));
CREATE TABLE dbo.pam_fs_content_ver (pam_fs_doc_id bigint NOT NULL, doc_version integer NOT NULL, hsm_id bigint NOT NULL,
    type integer NOT NULL, flags integer);
CREATE TABLE dbo.fsprocessed (pluginid integer, pam_fs_doc_id bigint, success boolean, processed timestamp,
    PRIMARY KEY (pluginid, pam_fs_doc_id));
CREATE TABLE dbo.fserrors (pluginid integer, pam_fs_doc_id bigint, errcount integer NOT NULL, lasterror timestamp,
    PRIMARY KEY (pluginid, pam_fs_doc_id));

CREATE FUNCTION dbo.sp_pam_fsppgetplugins()
RETURNS TABLE (pluginid integer, displayname varchar, description varchar, assemblyname varchar, classname varchar)
LANGUAGE sql AS $$
    SELECT p.pluginid, p.displayname, p.description, p.assemblyname, p.classname FROM dbo.ppplugins p
    WHERE p.active AND p.programid = 0 ORDER BY p.pluginid $$;

-- Documents the plug-in has not processed whose error count is under MAXDOCPROCATTEMPTS; the error
-- round uses the same procedure
CREATE FUNCTION dbo.sp_pam_fsppgetdocsforplugin(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.pam_fs_document LANGUAGE sql AS $$
    SELECT d.* FROM dbo.pam_fs_document d
    WHERE NOT EXISTS (SELECT 1 FROM dbo.fsprocessed p WHERE p.pluginid = sp_pam_fsppgetdocsforplugin.pluginid AND p.pam_fs_doc_id = d.pam_fs_doc_id)
        AND coalesce((SELECT e.errcount FROM dbo.fserrors e WHERE e.pluginid = sp_pam_fsppgetdocsforplugin.pluginid
            AND e.pam_fs_doc_id = d.pam_fs_doc_id), 0) < maxdocprocattempts
    ORDER BY d.pam_fs_doc_id LIMIT maxdocsperround $$;
CREATE FUNCTION dbo.sp_pam_fsppgetdocsforpluginver(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS SETOF dbo.pam_fs_document LANGUAGE sql AS 'SELECT * FROM dbo.sp_pam_fsppgetdocsforplugin(pluginid, maxdocsperround, maxdocprocattempts)';

CREATE FUNCTION dbo.sp_pam_fsppadderror(pam_fs_doc_id bigint, pluginid integer, maxdocprocattempts integer, OUT result integer)
LANGUAGE sql AS $$
    INSERT INTO dbo.fserrors AS e VALUES (pluginid, pam_fs_doc_id, 1, localtimestamp)
    ON CONFLICT ON CONSTRAINT fserrors_pkey DO UPDATE SET errcount = e.errcount + 1, lasterror = localtimestamp
    RETURNING errcount $$;
CREATE FUNCTION dbo.sp_pam_fsppaddprocesseddoc(pam_fs_doc_id bigint, pluginid integer, success boolean, OUT result integer)
LANGUAGE sql AS $$
    INSERT INTO dbo.fsprocessed AS p VALUES (pluginid, pam_fs_doc_id, success, localtimestamp)
    ON CONFLICT ON CONSTRAINT fsprocessed_pkey DO UPDATE SET success = excluded.success, processed = excluded.processed;
    SELECT 0 $$;

-- External folder trees of the mailboxes, and the archived documents recorded under them
CREATE TABLE dbo.extarchivefolders (folderid serial PRIMARY KEY, mbxid integer NOT NULL, folderpath varchar(2000) NOT NULL,
    UNIQUE (mbxid, folderpath));
CREATE TABLE dbo.extdocuments (extdocseqid bigserial PRIMARY KEY, docseqid bigint NOT NULL, folderid integer NOT NULL REFERENCES dbo.extarchivefolders);

CREATE FUNCTION dbo.sp_expam_getextarchivefolders(mbxid integer)
RETURNS TABLE (folderid integer, folderpath varchar) LANGUAGE sql AS $$
    SELECT f.folderid, f.folderpath FROM dbo.extarchivefolders f WHERE f.mbxid = sp_expam_getextarchivefolders.mbxid
    ORDER BY f.folderpath $$;

-- Records the document under the mailbox's folder PARENTFOLDER, which is added when new;
-- RESULT 0 on success, 1 when there is no such document
CREATE FUNCTION dbo.sp_expam_insertextdocumentnew(docseqid bigint, mbxid integer, parentfolder varchar,
    OUT extdocseqid bigint, OUT result integer)
LANGUAGE plpgsql AS $$
DECLARE v_folderid integer;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM dbo.exchangepamdocuments d WHERE d.docseqid = sp_expam_insertextdocumentnew.docseqid) THEN
        result := 1;
        RETURN;
    END IF;
    INSERT INTO dbo.extarchivefolders (mbxid, folderpath) VALUES (sp_expam_insertextdocumentnew.mbxid, parentfolder)
        ON CONFLICT DO NOTHING;
    SELECT f.folderid INTO v_folderid FROM dbo.extarchivefolders f
        WHERE f.mbxid = sp_expam_insertextdocumentnew.mbxid AND f.folderpath = parentfolder;
    INSERT INTO dbo.extdocuments (docseqid, folderid) VALUES (sp_expam_insertextdocumentnew.docseqid, v_folderid)
        RETURNING extdocuments.extdocseqid INTO extdocseqid;
    result := 0;
END $$;

-- Auto-tagging (007): rules, tags (OWNER_MBXID null for a global tag) and the tags of documents per mailbox.
-- CONDITIONOPERAND 1 is AND, else OR; TAGOWNER 1 tags the owner's mailbox; ADDITIONALUSERS is a comma
-- list of MBXIDs; CONDITION an XmlSerializer ArrayOfConditionItem
CREATE TABLE dbo.tagconditions (id integer PRIMARY KEY, conditionoperand integer NOT NULL, tag varchar(255) NOT NULL,
    tagowner integer NOT NULL, additionalusers varchar(1000), condition text);
CREATE TABLE dbo.tags (tag_id serial PRIMARY KEY, tag_name varchar(255) NOT NULL, tag_commonguid varchar(32), owner_mbxid integer);
CREATE TABLE dbo.doctags (tag_id integer NOT NULL, docseqid bigint NOT NULL, mbxid integer NOT NULL,
    PRIMARY KEY (tag_id, docseqid, mbxid));

CREATE FUNCTION dbo.sp_expam_gettags(mbxid integer)
RETURNS TABLE (tag_id integer, tag_name varchar, tag_commonguid varchar, doccount integer, owner_mbxid integer)
LANGUAGE sql AS $$
    SELECT t.tag_id, t.tag_name, t.tag_commonguid, (SELECT count(*)::integer FROM dbo.doctags d
        WHERE d.tag_id = t.tag_id AND d.mbxid = sp_expam_gettags.mbxid), t.owner_mbxid
    FROM dbo.tags t WHERE t.owner_mbxid IS NULL OR t.owner_mbxid = sp_expam_gettags.mbxid ORDER BY t.tag_id $$;
CREATE FUNCTION dbo.sp_expam_addtag(mbxid integer, tag_name varchar, tag_commonguid varchar)
RETURNS void LANGUAGE sql AS 'INSERT INTO dbo.tags (tag_name, tag_commonguid, owner_mbxid) VALUES (tag_name, tag_commonguid, mbxid)';
CREATE FUNCTION dbo.sp_expam_adddoctag(tag_id integer, docseqid bigint, mbxid integer)
RETURNS void LANGUAGE sql AS 'INSERT INTO dbo.doctags VALUES (tag_id, docseqid, mbxid) ON CONFLICT DO NOTHING';

-- CRM events (011), one a message by EID
CREATE TABLE dbo.expamcrmevent (eid varchar(255) PRIMARY KEY, subject varchar(256), receive_date timestamp, maildate timestamp,
    sender varchar(2048), reply_to varchar(256), recipient varchar(1000), bcc varchar(1000), cc varchar(1000), archdate timestamp,
    mailbox varchar(255), bodytext text, attachment_count integer, modifieddate timestamp, actiondate timestamp,
    messageclass varchar(255), parentfolder varchar(2000), mbxid integer, entryid varchar(255), messagesize integer,
    messageflags integer, htmlbody text, importance integer, action integer);

-- Fax events (012): the message type of a primary recipient, and the events the fax vendor collects
CREATE TABLE dbo.pp_messagetype_mapping (email_to varchar(255) PRIMARY KEY, messagetype varchar(255));
CREATE TABLE dbo.cwdeventstore (event_time timestamp, event_status integer, hsmid text, docguid varchar(32),
    email_from varchar(2048), email_to varchar(2048), messagetype varchar(255), received_at timestamp);

-- Copy into the second archive (017): attachments' types by CONTENTID, filled before each copy
CREATE TABLE dbo.pam_tmpconimporttypes (contentid bigint, conimporttype integer);
CREATE TABLE dbo.pam4documents (docseqid bigint, entryid varchar(255), mbxid integer, docversion integer, creationdate timestamp,
    ispublicfolder boolean, parentfolder varchar(2000), messageclass varchar(255), contentclass varchar(255), subject varchar(2048),
    displayfrom varchar(2048), displayto varchar(4000), displaybcc varchar(4000), displaycc varchar(4000), replyto varchar(2048),
    received timestamp, messagesize integer, archivesize integer, attachmentcount integer, mbxdisplayname varchar(255),
    PRIMARY KEY (docseqid, docversion));
CREATE TABLE dbo.pam4contents (docseqid bigint NOT NULL, contentid bigint NOT NULL, hsmid bigint, filename varchar(1000),
    conimporttype integer);

CREATE FUNCTION dbo.sp_pam_docsfromexpamtopam4(docseqid bigint, entryid varchar, mbxid integer, docversion integer,
    creationdate timestamp, ispublicfolder boolean, parentfolder varchar, messageclass varchar, contentclass varchar,
    subject varchar, displayfrom varchar, displayto varchar, displaybcc varchar, displaycc varchar, replyto varchar,
    received timestamp, messagesize integer, archivesize integer, attachmentcount integer, mbxdisplayname varchar)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO dbo.pam4documents VALUES (docseqid, entryid, mbxid, docversion, creationdate, ispublicfolder, parentfolder,
        messageclass, contentclass, subject, displayfrom, displayto, displaybcc, displaycc, replyto, received, messagesize,
        archivesize, attachmentcount, mbxdisplayname);
    INSERT INTO dbo.pam4contents SELECT c.docseqid, c.contentid, c.hsmid, c.attachmentfilename, t.conimporttype
    FROM dbo.exchangepamcontents c LEFT JOIN dbo.pam_tmpconimporttypes t ON t.contentid = c.contentid
    WHERE c.docseqid = sp_pam_docsfromexpamtopam4.docseqid AND c.attachmentindex <> -1 $$;

-- eDiscovery (010): one event a message by EID, the recipients by address, and the event's recipients
-- by type (0 from, 1 to, 2 cc, 3 bcc, 4 reply-to; RECIPID -1 for an address not known)
CREATE TABLE dbo.expamediscoveryevent (eventid bigserial PRIMARY KEY, eid varchar(255) NOT NULL, subject varchar(2048),
    receive_date timestamp, maildate timestamp, mailbox varchar(255), messageclass varchar(255), parentfolder varchar(2000),
    bodytext text, attachments text, attachment_count integer, mbxid integer, messagesize integer, messageflags integer,
    importance integer, action integer);
CREATE TABLE dbo.expamdiscoveryrecipients (recipid bigserial PRIMARY KEY, recipname varchar(255), address varchar(255));
CREATE TABLE dbo.expamediscoveryrecipref (eventid bigint NOT NULL REFERENCES dbo.expamediscoveryevent, recipid bigint NOT NULL,
    reciptype integer NOT NULL);

-- Recipients (016): one row an address in any case (ADDRESS_TYPE 0 other, 1 EX, 2 SMTP), the documents'
-- recipients by RECIP_TYPE (0 from, 1 to, 2 cc, 3 bcc), the member sets of distribution lists and the
-- documents' sets
CREATE TABLE dbo.recipients (id serial PRIMARY KEY, recip_name varchar(256), address varchar(1000) NOT NULL, address_type integer);
CREATE UNIQUE INDEX recipients_address ON dbo.recipients (lower(address));
CREATE TABLE dbo.docrecipients (docseqid bigint NOT NULL, recipient_id integer NOT NULL, recip_type integer NOT NULL,
    PRIMARY KEY (docseqid, recipient_id, recip_type));
CREATE TABLE dbo.recmembers (dl_recipid varchar(36) NOT NULL, recipient_id integer NOT NULL, sid varchar(184), displayname varchar(256));
CREATE TABLE dbo.docrecmembers (docseqid bigint NOT NULL, dl_recipid varchar(36) NOT NULL, PRIMARY KEY (docseqid, dl_recipid));

-- Links the document to the known addresses of the '|'-separated list; ERRORLIST gives the 0-based
-- positions of the others, ';'-separated
CREATE FUNCTION dbo.sp_expam_addrecipientattempt(docseqid bigint, addresslist varchar, recip_type integer, OUT errorlist varchar)
LANGUAGE plpgsql AS $$
DECLARE
    v_addresses text[] := string_to_array(addresslist, '|');
    v_id integer;
BEGIN
    errorlist := '';
    FOR i IN 1 .. coalesce(array_length(v_addresses, 1), 0) LOOP
        SELECT r.id INTO v_id FROM dbo.recipients r WHERE lower(r.address) = lower(v_addresses[i]);
        IF v_id IS NULL THEN
            errorlist := errorlist || (i - 1) || ';';
        ELSE
            INSERT INTO dbo.docrecipients VALUES (docseqid, v_id, recip_type) ON CONFLICT DO NOTHING;
        END IF;
    END LOOP;
END $$;

CREATE FUNCTION dbo.sp_expam_addrecipientdetails(docseqid bigint, name varchar, address varchar, address_type integer, recip_type integer)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO dbo.recipients (recip_name, address, address_type) VALUES (name, address, address_type)
        ON CONFLICT ((lower(address))) DO NOTHING;
    INSERT INTO dbo.docrecipients SELECT docseqid, r.id, recip_type FROM dbo.recipients r
        WHERE lower(r.address) = lower(sp_expam_addrecipientdetails.address) ON CONFLICT DO NOTHING $$;

CREATE FUNCTION dbo.sp_expam_getrecipients(recipient varchar, address_type integer)
RETURNS SETOF dbo.recipients LANGUAGE sql AS $$
    SELECT * FROM dbo.recipients r WHERE lower(r.address) = lower(recipient)
        AND (sp_expam_getrecipients.address_type = -1 OR r.address_type = sp_expam_getrecipients.address_type) $$;

CREATE FUNCTION dbo.sp_expam_getidrec_members(recipient_id integer)
RETURNS TABLE (dl_recipid varchar) LANGUAGE sql AS $$
    SELECT DISTINCT m.dl_recipid FROM dbo.recmembers m WHERE m.recipient_id = sp_expam_getidrec_members.recipient_id $$;

CREATE FUNCTION dbo.sp_expam_getonerec_members(dl_recipid varchar)
RETURNS SETOF dbo.recmembers LANGUAGE sql AS $$
    SELECT * FROM dbo.recmembers m WHERE m.dl_recipid = sp_expam_getonerec_members.dl_recipid $$;

-- A member of the set DL_RECIPID; no DL_RECIPID opens a new set. ODL_RECIPID is the member's set
CREATE FUNCTION dbo.sp_expam_addrec_members(dl_recipid varchar, recipient_id integer, sid varchar, displayname varchar,
    OUT odl_recipid varchar)
LANGUAGE sql AS $$
    INSERT INTO dbo.recmembers VALUES (coalesce(nullif(dl_recipid, ''), gen_random_uuid()::varchar), recipient_id, sid, displayname)
    RETURNING recmembers.dl_recipid $$;

CREATE FUNCTION dbo.sp_expam_adddocs_rmembers(docseqid bigint, dl_recipid varchar, OUT result integer)
LANGUAGE sql AS $$
    INSERT INTO dbo.docrecmembers VALUES (docseqid, dl_recipid) ON CONFLICT DO NOTHING;
    SELECT 0 $$;

-- The second archive (008), keyed by DOCID (creation date and DOCSEQID, 28 characters): documents,
-- their contents, the cases with their case numbers, the documents' cases and unknown case numbers
CREATE TABLE dbo.pamunit01desc (docid char(28), doccontentcount integer, doccreatorname varchar(255), doccreationdate timestamp,
    docver integer, doclastmodifieddate timestamp, doclastmodifiedname varchar(255));
CREATE TABLE dbo.pamunit01cont (docid char(28), conid char(28), concreatorname varchar(255), concreationdate timestamp,
    docver integer, conlastmodifieddate timestamp, conlastmodifiedname varchar(255), hsm_id bigint);
CREATE TABLE dbo.ec_stamm_sv_vorgang (sv_vorgang_id integer, vorgangsnummer varchar(255));
CREATE TABLE dbo.pamdoctreelink_sv_vorgang (docid char(28), sv_vorgang_id integer);
CREATE TABLE dbo.unknownvorgangsnummer (docid char(28), vorgangsnummer varchar(255));

-- Offensive-word alerts (013): the words, an alert a document (STATUS 0 waiting, 1 sent) and its words
CREATE TABLE dbo.expamnotifier_word (id integer PRIMARY KEY, word varchar(255) NOT NULL);
CREATE TABLE dbo.expamenotifier_alert (id serial PRIMARY KEY, docguid varchar(32) NOT NULL, mbxid integer, mailbox varchar(128),
    status integer NOT NULL DEFAULT 0);
CREATE TABLE dbo.expamnotifier_alertword (alert_id integer, word_id integer, PRIMARY KEY (alert_id, word_id));

-- The word on the document's waiting alert, which is added if there is none: RESULT 0, or 1 when it
-- had the word already; READY is the number of waiting alerts
CREATE FUNCTION dbo.sp_expamnotifier_insertword(wordid integer, docguid varchar, mbxid integer, mailbox varchar,
    OUT result integer, OUT ready integer)
LANGUAGE plpgsql AS $$
DECLARE v_alert integer;
BEGIN
    -- locked: an alert that another caller is sending gets no further word, which that mail would miss
    SELECT a.id INTO v_alert FROM dbo.expamenotifier_alert a WHERE a.docguid = sp_expamnotifier_insertword.docguid AND a.status = 0 FOR UPDATE;
    IF v_alert IS NULL THEN
        INSERT INTO dbo.expamenotifier_alert (docguid, mbxid, mailbox) VALUES (docguid, mbxid, mailbox) RETURNING id INTO v_alert;
    END IF;
    INSERT INTO dbo.expamnotifier_alertword VALUES (v_alert, wordid) ON CONFLICT DO NOTHING;
    result := CASE WHEN FOUND THEN 0 ELSE 1 END;
    SELECT count(*) INTO ready FROM dbo.expamenotifier_alert a WHERE a.status = 0;
END $$;

-- The words of the oldest TOPCOUNT waiting alerts, which are set to sent; alerts another caller is
-- taking are skipped, so none is sent twice
CREATE FUNCTION dbo.sp_expamnotifier_getready(topcount integer)
RETURNS TABLE (mbxid integer, docguid varchar, word_id integer, word varchar, mailbox varchar)
LANGUAGE sql AS $$
    WITH sent AS (UPDATE dbo.expamenotifier_alert a SET status = 1 WHERE a.id IN (SELECT b.id FROM dbo.expamenotifier_alert b
        WHERE b.status = 0 ORDER BY b.id LIMIT topcount FOR UPDATE SKIP LOCKED) RETURNING a.*)
    SELECT s.mbxid, s.docguid, w.id, w.word, s.mailbox FROM sent s JOIN dbo.expamnotifier_alertword aw ON aw.alert_id = s.id
        JOIN dbo.expamnotifier_word w ON w.id = aw.word_id ORDER BY s.id, w.id $$;

-- The pool of mailbox items not archived yet (002's general base): STATUS 0 waiting, 1 done, 2 failed
CREATE TABLE dbo.exchangepamindexpool (poolid bigserial PRIMARY KEY, entryid varchar(255) NOT NULL, insertdate timestamp NOT NULL,
    mbxid integer NOT NULL, parentfolder varchar(2000), status integer NOT NULL DEFAULT 0);

-- The waiting items this plug-in has not processed, oldest first, with the columns the dispatcher reads
CREATE FUNCTION dbo.sp_expam_selpooldocsforppplugin(pluginid integer, maxdocsperround integer, maxdocprocattempts integer)
RETURNS TABLE (poolid bigint, entryid varchar, insertdate timestamp, mbxid integer, parentfolder varchar,
    processeddocseqid bigint, creationdate timestamp)
LANGUAGE sql AS $$
    SELECT i.poolid, i.entryid, i.insertdate, i.mbxid, i.parentfolder, NULL::bigint, i.insertdate FROM dbo.exchangepamindexpool i
    WHERE i.status = 0 AND NOT EXISTS (SELECT 1 FROM dbo.ppprocessed p WHERE p.pluginid = sp_expam_selpooldocsforppplugin.pluginid
        AND p.docseqid = i.poolid AND p.docver = 0)
    ORDER BY i.insertdate, i.poolid LIMIT maxdocsperround $$;
CREATE FUNCTION dbo.sp_expam_updateindexpoolitem(poolid bigint, status integer)
RETURNS void LANGUAGE sql AS 'UPDATE dbo.exchangepamindexpool i SET status = sp_expam_updateindexpoolitem.status WHERE i.poolid = sp_expam_updateindexpoolitem.poolid';
CREATE FUNCTION dbo.sp_expam_deleteoldindexpoolitems(timelimit timestamp)
RETURNS void LANGUAGE sql AS 'DELETE FROM dbo.exchangepamindexpool i WHERE i.insertdate < timelimit';
CREATE FUNCTION dbo.sp_expam_deleteindexpoolitem(entryid varchar)
RETURNS void LANGUAGE sql AS 'DELETE FROM dbo.exchangepamindexpool i WHERE i.entryid = sp_expam_deleteindexpoolitem.entryid';
