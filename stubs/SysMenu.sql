-- The system's menu table that the DB.SystemData stand-in reads, with this program's menu.
CREATE TABLE SysMenu (PK_MnuNo nvarchar(20), mnuMode nvarchar(100));
INSERT INTO SysMenu VALUES ('TRL01', 'prg=TrlDataCollection&mod=2');
