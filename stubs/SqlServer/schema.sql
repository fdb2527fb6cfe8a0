-- The archive database for the SQL Server stand-in (TdsServer.cs), in PostgreSQL's dialect:
-- the tables and procedures that the code uses, written from their callers. A procedure is a
-- function of the same name in lower case; its OUT arguments are the procedure's output
-- parameters, and a set-returning function gives the procedure's rows.

-- T-SQL functions that the code's SQL text calls
CREATE OR REPLACE FUNCTION scope_identity() RETURNS numeric LANGUAGE sql AS 'SELECT CAST(lastval() AS numeric)';
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
