#!/usr/bin/env python3
"""SQL Server stand-in for RepliCliWS's tests and tries; it is not SQL Server.

It speaks just enough TDS 7.4 for System.Data.SqlClient (as Mono ships it) and runs each statement
in SQLite, one file per database name (Initial Catalog) in DATA_DIR:

    python3 stubs/sqlserver.py PORT DATA_DIR [SCHEMA.sql ...]

Each schema file runs, as any batch does, on a new database named after the file
(sql/Base.sql -> DATA_DIR/Base.db); an existing file is kept as it is. T-SQL is rewritten first:
top N -> limit N, isnull -> ifnull, getdate() -> the current time. create procedure and
create type ... as table are kept in the tables _proc and _type; exec puts its literal arguments in
place of the procedure's parameters by position, and a table-valued parameter is loaded into a
temporary table that stands in for @name. Every column comes back as nullable nvarchar(max).
"""
import os
import re
import socketserver
import sqlite3
import struct
import sys

COLACAO = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
CMD = {'select': 0xC1, 'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}


def fora_aspas(sql, funcao):
    """Applies funcao to the parts of sql outside quoted strings."""
    partes = re.split(r"('(?:[^']|'')*')", sql)
    partes[::2] = [funcao(p) for p in partes[::2]]
    return ''.join(partes)


def troca_parametros(sql, valores):
    """Puts valores[@name] in place of each @name it holds, outside quoted strings."""
    return fora_aspas(sql, lambda t: re.sub(r'@\w+', lambda m: valores.get(m.group(0).lower(), m.group(0)), t))


def reescreve(sql):
    limite = []

    def troca(t):
        t = re.sub(r'\btop\s+(\d+)\s*', lambda m: limite.append(m.group(1)) or '', t, flags=re.I)
        t = re.sub(r'\bisnull\s*\(', 'ifnull(', t, flags=re.I)
        return re.sub(r'\bgetdate\s*\(\s*\)', "datetime('now', 'localtime')", t, flags=re.I)
    sql = fora_aspas(sql, troca).strip().rstrip(';')
    return sql + (' limit ' + limite[0] if limite else '')


class Banco:
    def __init__(self, arquivo):
        self.db = sqlite3.connect(arquivo, timeout=30, isolation_level=None)
        self.db.execute('create table if not exists _proc (nome primary key, parametros, corpo)')
        self.db.execute('create table if not exists _type (nome primary key, colunas)')

    def lote(self, texto, parametros=None, tvps=None):
        """Runs each statement of a batch (split at GO lines); yields (columns, rows, command, count)."""
        for sql in re.split(r'^\s*go\s*$', texto, flags=re.I | re.M):
            if sql.strip():
                yield self.executa(sql, parametros or {}, tvps or {})

    def executa(self, sql, parametros, tvps):
        m = re.match(r'\s*create\s+proc(?:edure)?\s+(\w+)(.*?)\bas\b(.*)$', sql, re.I | re.S)
        if m:
            corpo = re.sub(r'^\s*begin\b(.*)\bend\s*$', r'\1', m.group(3).strip().rstrip(';'), flags=re.I | re.S)
            nomes = ','.join(re.findall(r'@\w+', m.group(2))).lower()
            self.db.execute('insert into _proc values (?, ?, ?)', (m.group(1).lower(), nomes, corpo))
            return None, [], 0, None
        m = re.match(r'\s*create\s+type\s+(\w+)\s+as\s+table\s*\((.*)\)\s*;?\s*$', sql, re.I | re.S)
        if m:
            colunas = re.findall(r'(?:^|,)\s*(\w+)', re.sub(r'\([^()]*\)', '', m.group(2)))
            self.db.execute('insert into _type values (?, ?)', (m.group(1).lower(), ','.join(colunas)))
            return None, [], 0, None
        m = re.match(r'\s*exec(?:ute)?\s+(\w+)\s*(.*)$', sql, re.I | re.S)
        if m:
            proc = self.db.execute('select parametros, corpo from _proc where nome = ?', (m.group(1).lower(),)).fetchone()
            if proc is None:
                raise sqlite3.OperationalError("Could not find stored procedure '%s'." % m.group(1))
            argumentos = [a.strip() for a in re.findall(r"(?:'(?:[^']|'')*'|[^,'])+", m.group(2))]
            sql = troca_parametros(proc[1], dict(zip(proc[0].split(','), argumentos)))
        try:
            for nome, (tipo, linhas) in tvps.items():
                colunas = self.db.execute('select colunas from _type where nome = ?', (tipo.lower(),)).fetchone()[0]
                tabela = 'tvp_' + nome[1:]
                self.db.execute('create temp table %s (%s)' % (tabela, colunas))
                self.db.executemany('insert into %s values (%s)' % (tabela, ','.join('?' * len(colunas.split(',')))), linhas)
            sql = reescreve(troca_parametros(sql, {n.lower(): 'tvp_' + n[1:] if n in tvps else ':' + n[1:]
                                                   for n in list(parametros) + list(tvps)}))
            cursor = self.db.execute(sql, {n[1:]: v for n, v in parametros.items()})
            comando = CMD.get(sql.split(None, 1)[0].lower(), 0)
            if cursor.description:
                linhas = cursor.fetchall()
                return [d[0] for d in cursor.description], linhas, comando, len(linhas)
            return None, [], comando, cursor.rowcount if comando else None
        finally:
            for nome in tvps:
                self.db.execute('drop table if exists temp.tvp_' + nome[1:])


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def done(token, estado, comando=0, contagem=None):
    if contagem is not None:
        estado |= 0x10
    return struct.pack('<BHHQ', token, estado, comando, contagem or 0)


def erro(mensagem, numero=50000):
    corpo = struct.pack('<iBBH', numero, 1, 16, len(mensagem)) + mensagem.encode('utf-16-le')
    corpo += b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(corpo)) + corpo


def envchange(tipo, novo, velho):
    corpo = bytes([tipo]) + novo + velho
    return struct.pack('<BH', 0xE3, len(corpo)) + corpo


def resultado(colunas, linhas):
    saida = struct.pack('<BH', 0x81, len(colunas))
    for nome in colunas:
        saida += struct.pack('<IHBH', 0, 1, 0xE7, 0xFFFF) + COLACAO + b_varchar(nome)
    for linha in linhas:
        saida += b'\xd1'
        for valor in linha:
            if valor is None:
                saida += b'\xff' * 8
            else:
                dado = str(valor).encode('utf-16-le')
                saida += struct.pack('<Q', len(dado)) + (struct.pack('<I', len(dado)) + dado if dado else b'') + b'\0' * 4
    return saida


class Leitor:
    """Reads the values of an RPC request."""

    def __init__(self, dados, posicao):
        self.d, self.p = dados, posicao

    def pega(self, n):
        self.p += n
        return self.d[self.p - n:self.p]

    def num(self, formato):
        return struct.unpack('<' + formato, self.pega(struct.calcsize(formato)))[0]

    def b_varchar(self):
        return self.pega(2 * self.num('B')).decode('utf-16-le')

    def tipo(self):
        tipo = self.num('B')
        if tipo in (0x26, 0x68, 0x6D):
            return tipo, self.num('B')
        if tipo in (0xE7, 0xEF, 0xA7, 0xAF):
            tamanho = self.num('H')
            self.pega(5)
            return tipo, tamanho
        if tipo == 0xA5:
            return tipo, self.num('H')
        if tipo == 0xF3:
            self.b_varchar(), self.b_varchar()
            return tipo, self.b_varchar()
        raise ValueError('tipo TDS nao suportado: 0x%02X' % tipo)

    def valor(self, tipo, tamanho):
        if tipo in (0x26, 0x68, 0x6D):
            dado = self.pega(self.num('B'))
            if not dado:
                return None
            return struct.unpack('<d' if len(dado) == 8 else '<f', dado)[0] if tipo == 0x6D else int.from_bytes(dado, 'little', signed=True)
        if tipo == 0xF3:
            return tamanho, self.tvp()
        if tamanho == 0xFFFF:
            total = self.num('Q')
            if total == 0xFFFFFFFFFFFFFFFF:
                return None
            dado = b''
            while True:
                pedaco = self.num('I')
                if not pedaco:
                    break
                dado += self.pega(pedaco)
        else:
            n = self.num('H')
            if n == 0xFFFF:
                return None
            dado = self.pega(n)
        return dado if tipo == 0xA5 else dado.decode('utf-16-le' if tipo in (0xE7, 0xEF) else 'cp1252')

    def tvp(self):
        colunas = []
        for _ in range(self.num('H') % 0xFFFF):
            self.pega(6)
            colunas.append(self.tipo())
            self.b_varchar()
        while self.d[self.p] != 0:
            token = self.num('B')
            self.pega(self.num('H') * (3 if token == 0x10 else 2))
        self.pega(1)
        linhas = []
        while self.num('B') == 1:
            linhas.append(tuple(self.valor(*c) for c in colunas))
        return linhas


class Conexao(socketserver.BaseRequestHandler):
    def recebe(self, n):
        dados = b''
        while len(dados) < n:
            parte = self.request.recv(n - len(dados))
            if not parte:
                raise EOFError
            dados += parte
        return dados

    def mensagem(self):
        dados = b''
        while True:
            tipo, estado, tamanho = struct.unpack('>BBH', self.recebe(8)[:4])
            dados += self.recebe(tamanho - 8)
            if estado & 0x01:
                return tipo, dados

    def envia(self, dados):
        for i in range(0, len(dados), 4088):
            parte = dados[i:i + 4088]
            self.request.sendall(struct.pack('>BBHHBB', 4, int(i + 4088 >= len(dados)), len(parte) + 8, 0, 1, 0) + parte)

    def handle(self):
        self.banco = None
        try:
            while True:
                tipo, dados = self.mensagem()
                if tipo == 0x12:
                    # VERSION and ENCRYPTION 0x02: encryption is not supported, so the client sends in clear.
                    self.envia(struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([15, 0, 7, 0xD0, 0, 0, 0x02]))
                elif tipo == 0x10:
                    self.login(dados)
                elif tipo == 0x01:
                    texto = dados[struct.unpack('<I', dados[:4])[0]:].decode('utf-16-le')
                    self.responde(lambda: self.banco.lote(texto), 0xFD)
                elif tipo == 0x03:
                    self.rpc(dados)
                elif tipo == 0x06:
                    self.envia(done(0xFD, 0x20))
        except EOFError:
            pass

    def login(self, dados):
        inicio, n = struct.unpack('<HH', dados[68:72])
        nome = dados[inicio:inicio + 2 * n].decode('utf-16-le')
        arquivo = os.path.join(self.server.pasta, nome + '.db')
        if not os.path.exists(arquivo):
            self.envia(erro("Cannot open database \"%s\" requested by the login." % nome, 4060) + done(0xFD, 0x02))
            return
        self.banco = Banco(arquivo)
        ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + b_varchar('stub') + bytes([15, 0, 7, 0xD0])
        self.envia(envchange(1, b_varchar(nome), b_varchar('')) + envchange(7, bytes([5]) + COLACAO, b'\0')
                   + envchange(4, b_varchar('4096'), b_varchar('4096'))
                   + struct.pack('<BH', 0xAD, len(ack)) + ack + done(0xFD, 0))

    def rpc(self, dados):
        leitor = Leitor(dados, struct.unpack('<I', dados[:4])[0])
        if leitor.num('H') != 0xFFFF or leitor.num('H') != 10:
            raise ValueError('so sp_executesql e suportado')
        leitor.pega(2)
        argumentos = []
        while leitor.p < len(dados):
            nome = leitor.b_varchar()
            leitor.pega(1)
            tipo, tamanho = leitor.tipo()
            argumentos.append((nome, tipo, leitor.valor(tipo, tamanho)))
        parametros = {n: v for n, t, v in argumentos[2:] if t != 0xF3}
        tvps = {n: v for n, t, v in argumentos[2:] if t == 0xF3}
        self.responde(lambda: self.banco.lote(argumentos[0][2], parametros, tvps), 0xFF,
                      struct.pack('<Bi', 0x79, 0) + done(0xFE, 0))

    def responde(self, lote, token, fim=b''):
        """Sends each statement's result and its DONE token; an error ends the batch as a SQL error.
        The last DONE of a batch clears its 'more' bit; an RPC ends with fim (RETURNSTATUS, DONEPROC)."""
        itens = []
        try:
            for colunas, linhas, comando, contagem in lote():
                itens.append((resultado(colunas, linhas) if colunas else b'', 0, comando, contagem))
        except (sqlite3.Error, ValueError, TypeError) as e:
            itens.append((erro(str(e)), 0x02, 0, None))
        saida = b''
        for i, (antes, estado, comando, contagem) in enumerate(itens or [(b'', 0, 0, None)]):
            mais = 0x01 if fim or i < len(itens) - 1 else 0
            saida += antes + done(token, estado | mais, comando, contagem)
        self.envia(saida + fim)


class Servidor(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    porta, pasta = int(sys.argv[1]), sys.argv[2]
    os.makedirs(pasta, exist_ok=True)
    for esquema in sys.argv[3:]:
        arquivo = os.path.join(pasta, os.path.splitext(os.path.basename(esquema))[0] + '.db')
        if not os.path.exists(arquivo):
            with open(esquema, encoding='utf-8') as f:
                for _ in Banco(arquivo).lote(f.read()):
                    pass
    servidor = Servidor(('127.0.0.1', porta), Conexao)
    servidor.pasta = pasta
    print('sqlserver stand-in on 127.0.0.1:%d, data in %s' % (porta, pasta), flush=True)
    servidor.serve_forever()


if __name__ == '__main__':
    main()
