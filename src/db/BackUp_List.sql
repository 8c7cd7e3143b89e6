-- The backup list database (Access file <StartupPath>\db\BackUp_List.adt).
CREATE TABLE BackupList ([FileName] TEXT(255), [FilePath] TEXT(255), [BackupTime] DATETIME, [ServerName] TEXT(255));
CREATE TABLE Setting ([AutoBackup] YESNO, [Daily] YESNO, [Weekly] YESNO, [BackUpPath] TEXT(255));
INSERT INTO Setting VALUES (0, 0, 0, '');
