-- The empty SQL Server database (<StartupPath>\DB\New.bak) that a new SQL Server database is
-- restored from. On the SQL Server stand-in a backup is a SQLite file: the database, and in
-- backup_files its file list, the logical and physical names of its data (D) and log (L) file.
CREATE TABLE Versions ([Version] nvarchar(255) NOT NULL PRIMARY KEY, [UpdateDate] datetime);
INSERT INTO Versions VALUES ('Drarivan Shop Manager 4.5', '2026-08-01 00:00:00');
CREATE TABLE backup_files (LogicalName TEXT, PhysicalName TEXT, Type TEXT);
INSERT INTO backup_files VALUES ('New', 'New.mdf', 'D'), ('New_log', 'New_log.ldf', 'L');
