-- Base database: the tables, type and procedure that RepliCliWS uses.
create table tIpSeqWS (NroSeq bigint not null)
GO
insert into tIpSeqWS (NroSeq) values (0)
GO
create table tPost (NroSeq bigint, idVeic bigint, TipoPost char(1), idCC int, idBase int, Post nvarchar(4000))
GO
create table tComandoJupter (idVeiculo bigint, idOperacao bigint)
GO
create table tComandoSegmentado (idMsgCC bigint, idVeiculo bigint, NroSeq bigint)
GO
create table tEvtPost01 (idBase int, ModCom varchar(10), Post nvarchar(4000), DHEntrada datetime, CodMsg int)
GO
create table tEvtPostCtrl01 (idBase int, ModCom varchar(10), Post nvarchar(4000), DHEntrada datetime, CodMsg int)
GO
create table tEvtPostPartition (idBase int, ModCom varchar(10), Post nvarchar(4000), DHEntrada datetime, CodMsg int)
GO
create table tEvtPostPartitionCtrl (idBase int, ModCom varchar(10), Post nvarchar(4000), DHEntrada datetime, CodMsg int)
GO
create type MyTableType as table (idBase int, Post nvarchar(max), CodMsg int)
GO
create procedure spEInserePostRep @idBase int, @TipoPost char(1), @idVeic bigint, @Param4 int, @NroSeq bigint,
    @Post nvarchar(4000), @Param7 nvarchar(100), @Param8 int, @Param9 int
as
    insert into tPost (NroSeq, idVeic, TipoPost, idBase, Post) values (@NroSeq, @idVeic, @TipoPost, @idBase, @Post)
GO
