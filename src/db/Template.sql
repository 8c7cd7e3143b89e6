-- The template database (Access file <StartupPath>\db\Template.adt): every schema upgrade copies from it.
CREATE TABLE Versions ([Version] TEXT(255) PRIMARY KEY, [UpdateDate] DATETIME);
INSERT INTO Versions VALUES ('Drarivan Shop Manager 4.5', '2026-08-01 00:00:00');
