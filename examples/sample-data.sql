-- Sample data for the example host (examples/start.sh): two mailboxes with archived documents in
-- a few folders (their messages in examples/exchangestore/archive), and the mail archive's plug-ins.
INSERT INTO dbo.ppplugins (pluginid, programid, displayname, description, assemblyname, classname) VALUES
    (1, 1, 'External hierarchy', 'Records archived documents under their external folders',
     'PostProcessExtHierarchyAssembly.dll', 'PostProcessExtHierarchyAssembly.PostProcessPlugin'),
    (2, 1, 'Auto-tagging', 'Tags archived messages by rules', 'PostProcessAutoTagging.dll', 'PostProcessAutoTagging.AutoTagging'),
    (3, 1, 'CRM events', 'Records each archived message for the CRM', 'PostProcessBelberelCRM.dll', 'PostProcessBelberelCRM.BelberelCRM'),
    (4, 1, 'Fax events', 'Queues each archived message for the fax vendor', 'PostProcessBelberelFax.dll', 'PostProcessBelberelFax.BelberelFax'),
    (5, 1, 'Second archive', 'Copies each archived message into the second archive', 'PostProcessObratra.dll', 'PostProcessObratra.PostProcessPlugin'),
    (6, 1, 'eDiscovery', 'Records each archived message with its recipients for eDiscovery', 'JalvaTo.dll', 'JalvaTo.FrontlineDiscovery'),
    (7, 1, 'Recipients', 'Stores the sender and recipients of each archived message', 'PostProcessRecipients.dll', 'PostProcessRecipients.PostProcessPlugin'),
    (8, 1, 'Case links', 'Copies each archived message into the second archive, linked to its case', 'PostProcessSelvono.dll', 'PostProcessSelvono.PostProcessPlugin'),
    (9, 1, 'Offensive words', 'Alerts by mail to archived messages with offensive words', 'PostProcessNotifier.dll', 'PostProcessNotifier.PostProcessPlugin'),
    (10, 1, 'Search index', 'Indexes each archived message in the search server', 'PostProcessPAMSearchIndex.dll', 'PostProcessPAMSearchIndex.SearchIndexPlugin'),
    (11, 1, 'Search index of deleted messages', 'Indexes each deleted message again', 'PostProcessPAMSearchIndex.dll', 'PostProcessPAMSearchIndex.SearchIndexPluginDel'),
    (12, 1, 'Search index of deleted messages (2)', 'Indexes each deleted message again', 'PostProcessPAMSearchIndexDel.dll', 'PostProcessPAMSearchIndexDel.SearchIndexPluginDel'),
    (13, 1, 'Search index of purged messages', 'Removes each purged message from the search server', 'PostProcessPAMSearchIndex.dll', 'PostProcessPAMSearchIndex.SearchIndexPluginPurged'),
    (14, 0, 'File search index', 'Indexes each archived file with its readers in the search server', 'PFPostProcessLuceneIndex.dll', 'PFPostProcessLuceneIndex.PFPPLuceneIndexPlugin');

INSERT INTO dbo.exchangepammailboxes (mbxid, rdn, displayname, mailboxdn, emailaddress) VALUES
    (1, 'alice', 'Alice Example', '/o=Example/ou=Exchange/cn=Recipients/cn=alice', 'alice@example.com'),
    (2, 'bob', 'Bob Example', '/o=Example/ou=Exchange/cn=Recipients/cn=bob', 'bob@example.com');

INSERT INTO dbo.exchangepamdocuments (docguid, message_size, archive_size, mbxid, parentfolder, creationdate, entryid) VALUES
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F1', 2048, 1024, 1, '/Inbox/', '2024-01-10 09:00:00', '00000001'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F2', 4096, 2048, 1, '/Inbox/Projects/', '2024-01-10 09:05:00', '00000002'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F3', 1024, 512, 1, '/Sent Items/', '2024-01-11 14:30:00', '00000003'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F4', 8192, 4096, 2, '/Inbox/', '2024-01-12 08:15:00', '00000004'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F5', 3072, 1536, 2, '/Archive/2023/', '2024-01-12 08:20:00', '00000005'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F6', 1536, 768, 2, '/Sent Items/', '2024-01-15 10:01:00', '00000006'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F7', 6144, 3072, 2, '/Inbox/', '2024-01-15 11:31:00', '00000007'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F8', 1024, 512, 1, '/Sent Items/', '2024-01-16 09:01:00', '00000008'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F9', 2048, 1024, 1, '/Inbox/', '2024-01-16 12:01:00', '00000009'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8FA', 1024, 512, 1, '/Inbox/', '2024-01-17 08:01:00', '0000000A');

-- The stored parts: each message (ATTACHMENTINDEX -1) and the attachments of the first, third and seventh
INSERT INTO dbo.exchangepamcontents (docseqid, attachmentindex, attachmentfilename, hsmid)
SELECT d.docseqid, c.attachmentindex, c.filename, c.hsmid FROM dbo.exchangepamdocuments d JOIN (VALUES
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F1', -1, NULL, 1001), ('0A1B2C3D4E5F60718293A4B5C6D7E8F1', 0, 'invoice.pdf', 1002),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F2', -1, NULL, 1003),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F3', -1, NULL, 1004), ('0A1B2C3D4E5F60718293A4B5C6D7E8F3', 0, 'order.doc', 1005),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F4', -1, NULL, 1006),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F5', -1, NULL, 1007),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F6', -1, NULL, 1008),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F7', -1, NULL, 1009), ('0A1B2C3D4E5F60718293A4B5C6D7E8F7', 0, 'minutes.txt', 1010),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F7', 1, 'actions.txt', 1011),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F8', -1, NULL, 1012),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F9', -1, NULL, 1013),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8FA', -1, NULL, 1014)) AS c (docguid, attachmentindex, filename, hsmid) USING (docguid)
ORDER BY c.hsmid;

-- Their types (search index, 014 and 015): the first message kept as its envelope, the others as the
-- original, the second in GUID storage, the attachments as attachments; and the fifth's vCard
UPDATE dbo.exchangepamcontents SET attachmenttype = CASE WHEN attachmentindex >= 0 THEN 0 WHEN hsmid = 1001 THEN -2 ELSE -1 END;
UPDATE dbo.exchangepamcontents SET hsmid = NULL, externalid = '8D2C1F0A6B3E4D59A7C8B9E0F1A2B3C4' WHERE hsmid = 1003;
INSERT INTO dbo.exchangepamcontents (docseqid, attachmentindex, attachmentfilename, hsmid, attachmenttype)
SELECT docseqid, 0, 'contact.vcf', 1015, 11 FROM dbo.exchangepamdocuments WHERE docguid = '0A1B2C3D4E5F60718293A4B5C6D7E8F5';

-- Two deleted documents with their parts; the second is purged as well
INSERT INTO dbo.exchangepamdeldocuments (docseqid, docversion, docguid, message_size, archive_size, mbxid, parentfolder, creationdate, entryid) VALUES
    (101, 1, '0A1B2C3D4E5F60718293A4B5C6D7E901', 2048, 1024, 1, '/Deleted Items/', '2023-12-01 10:00:00', '00000101'),
    (102, 1, '0A1B2C3D4E5F60718293A4B5C6D7E902', 1024, 512, 2, '/Deleted Items/', '2023-12-02 10:00:00', '00000102');
INSERT INTO dbo.exchangepamdelcontents (contentid, docseqid, attachmentindex, attachmentfilename, hsmid, attachmenttype) VALUES
    (901, 101, -1, NULL, 2001, -1), (902, 101, 0, 'report.xls', 2002, 0), (903, 102, -1, NULL, 2003, -1);
INSERT INTO dbo.exchangepampurgeddocuments SELECT * FROM dbo.exchangepamdeldocuments WHERE docseqid = 102;

-- Auto-tagging (007): invoices in subject and body for the owner and mailbox 2, and fax messages
INSERT INTO dbo.tagconditions (id, conditionoperand, tag, tagowner, additionalusers, condition) VALUES
    (1, 1, 'Invoice', 1, '2', '<ArrayOfConditionItem><ConditionItem Property="SUBJECT" Op="CONTAINS" Value="invoice" />' ||
        '<ConditionItem Property="BODY" Op="CONTAINS" Value="invoice" /></ArrayOfConditionItem>'),
    (2, 0, 'Fax', 1, NULL, '<ArrayOfConditionItem><ConditionItem Property="SENDER" Op="CONTAINS" Value="Fax Gateway" />' ||
        '<ConditionItem Property="BODY" Op="CONTAINS" Value="by fax" /></ArrayOfConditionItem>');
INSERT INTO dbo.tags (tag_name, tag_commonguid) VALUES ('Invoice', '6F1C0A56D2A44B0C9E1B3F5A7C9D2E41');

-- Fax events (012): the message type of the fax gateway
INSERT INTO dbo.pp_messagetype_mapping (email_to, messagetype) VALUES ('Fax Gateway', 'FAX');

-- Case links (008): the case of the second document's subject; the sixth names an unknown one
INSERT INTO dbo.ec_stamm_sv_vorgang (sv_vorgang_id, vorgangsnummer) VALUES (7, 'K1-SV-2024-00042-20240110090000123');

-- Offensive words (013): in the fifth document's body and the eighth's subject
INSERT INTO dbo.expamnotifier_word (id, word) VALUES (1, 'idiot'), (2, 'Stupid'), (3, 'moron');

-- The file archive (006): a file on a share, one on a SharePoint site, and one whose parts are only
-- among the earlier versions' (an attachment, FLAGS 1); each part of TYPE 1 is the file's metadata,
-- which the archive web service answers from examples/filestore/HSM_ID.meta
INSERT INTO dbo.pam_fs_document (pam_fs_doc_id, guid, doc_version, filenamea, filepath, file_size, created_on, created_by, owner, machinename) VALUES
    (1, '3F2504E0-4F89-41D3-9A0C-0305E82C3301', 1, 'budget.xlsx', '\\fileserver\finance', 4096, '2024-01-20 10:00:00', 'EXAMPLE\alice', 'EXAMPLE\alice', 'FILESERVER'),
    (2, '3F2504E0-4F89-41D3-9A0C-0305E82C3302', 1, 'policy.docx', 'https://sharepoint.example/sites/hr/Shared Documents', 2048, '2024-01-21 10:00:00', 'EXAMPLE\bob', 'EXAMPLE\bob', 'SHAREPOINT'),
    (3, '3F2504E0-4F89-41D3-9A0C-0305E82C3303', 2, 'notes.txt', '\\fileserver\projects', 512, '2024-01-22 10:00:00', 'EXAMPLE\alice', 'EXAMPLE\alice', 'FILESERVER');
INSERT INTO dbo.pam_fs_content (pam_fs_doc_id, hsm_id, type, flags) VALUES (1, 3001, 0, NULL), (1, 3002, 1, NULL), (2, 3011, 0, NULL), (2, 3012, 1, NULL);
INSERT INTO dbo.pam_fs_document_ver (pam_fs_doc_id, doc_version, filepath, filenamea) VALUES (3, 1, '\\fileserver\projects', 'notes.txt');
INSERT INTO dbo.pam_fs_content_ver (pam_fs_doc_id, doc_version, hsm_id, type, flags) VALUES (3, 1, 3021, 0, 1), (3, 1, 3022, 1, NULL);
