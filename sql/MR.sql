-- MR database: the telecommand table that RepliCliWS updates.
create table tTelecomando (IdSequencia bigint, StatusEnvio int, DataHoraRec datetime, IP varchar(50), Port int,
    Operadora int, CallProgress int, Tentativas int)
GO
