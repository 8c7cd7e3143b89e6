-- The empty SQLite database (<StartupPath>\DB\New.dbl) that a new SQLite database is copied from.
CREATE TABLE Versions (Version TEXT PRIMARY KEY, UpdateDate DATETIME);
INSERT INTO Versions VALUES ('Drarivan Shop Manager 4.5', '2026-08-01 00:00:00');
