-- Seed of the SQL Server stand-in's Common database. PapPassword is what GetHash returns under Mono:
-- u1's password is "secret", u2's is "p@ss2".
create table Common.___uUsers(userID text primary key, PapPassword text);
insert into Common.___uUsers values
  ('u1', char(94,65533,34,65533,65533,65533,65533,65533,65533,118,65533,1190,65533,105)),
  ('u2', char(65533,65533,65533,45,76,88,65533,65533,65533,114,87,21,62244,62));
-- PermittedVersion: major * 1000000 + minor * 1000 + build
create table Common.___uSystemLocation(SystemLocationSN text primary key, PermittedVersion integer);
insert into Common.___uSystemLocation values ('Tehran', 1002003), ('Mashhad', 2000010);
