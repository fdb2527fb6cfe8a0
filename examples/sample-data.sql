-- Sample data for the example host (examples/start.sh): two mailboxes with archived documents in
-- a few folders, and the external hierarchy plug-in (009) registered for the mail archive.
INSERT INTO dbo.ppplugins (pluginid, programid, displayname, description, assemblyname, classname) VALUES
    (1, 1, 'External hierarchy', 'Records archived documents under their external folders',
     'PostProcessExtHierarchyAssembly.dll', 'PostProcessExtHierarchyAssembly.PostProcessPlugin');

INSERT INTO dbo.mailboxes (mbxid, rdn, displayname) VALUES (1, 'alice', 'Alice Example'), (2, 'bob', 'Bob Example');

INSERT INTO dbo.documents (docguid, message_size, archive_size, mbxid, parentfolder, creationdate, entryid) VALUES
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F1', 2048, 1024, 1, '/Inbox/', '2024-01-10 09:00:00', '00000001'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F2', 4096, 2048, 1, '/Inbox/Projects/', '2024-01-10 09:05:00', '00000002'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F3', 1024, 512, 1, '/Sent Items/', '2024-01-11 14:30:00', '00000003'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F4', 8192, 4096, 2, '/Inbox/', '2024-01-12 08:15:00', '00000004'),
    ('0A1B2C3D4E5F60718293A4B5C6D7E8F5', 3072, 1536, 2, '/Archive/2023/', '2024-01-12 08:20:00', '00000005');
