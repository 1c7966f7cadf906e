#!/usr/bin/env python3
"""Replication web-service stand-in for RepliCliWS's tests and tries; it is not the real service,
which forwards commands to vehicles.

    python3 stubs/repliws.py PORT USER PASSWORD DELAY EVENTS_FILE ACKS_FILE COMMANDS_FILE

It answers the SOAP 1.1 calls of RepliCliWSAux and RepliCliWSCmdAux on 127.0.0.1, at any path, and
checks the user and password it was started with: a wrong pair gets a SOAP fault.
ObtemEventos and ObtemAckComandos answer the lines of EVENTS_FILE or ACKS_FILE (seq, idVeic,
TipoPost, Comando, Post, tab-separated) whose seq is greater than UltimoSequencial, the fields
joined by <quebra> and each event ended by <quebral>. ObtemConfiguracoes answers OK<quebra>DELAY.
EnviaComandos appends Dados and a line break to COMMANDS_FILE and answers OK.
"""
import http.server
import sys
from xml.etree import ElementTree
from xml.sax.saxutils import escape

NS = '{http://tempuri.org/}'
SOAP = 'http://schemas.xmlsoap.org/soap/envelope/'


def eventos(arquivo, ultimo):
    saida = ''
    with open(arquivo, encoding='utf-8') as f:
        for linha in f:
            campos = linha.rstrip('\r\n').split('\t')
            if len(campos) == 5 and int(campos[0]) > ultimo:
                saida += '<quebra>'.join(campos) + '<quebral>'
    return saida


class Servico(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_POST(self):
        chamada = ElementTree.fromstring(self.rfile.read(int(self.headers['Content-Length']))).find('{%s}Body' % SOAP)[0]
        metodo = chamada.tag.replace(NS, '')
        args = {e.tag.replace(NS, ''): e.text or '' for e in chamada}
        usuario, senha, delay, arq_eventos, arq_acks, arq_comandos = sys.argv[2:8]
        if (args.get('Usuario'), args.get('Senha')) != (usuario, senha):
            return self.falha('Usuario ou senha invalidos')
        if metodo == 'ObtemEventos':
            resposta = eventos(arq_eventos, int(args['UltimoSequencial']))
        elif metodo == 'ObtemAckComandos':
            resposta = eventos(arq_acks, int(args['UltimoSequencial']))
        elif metodo == 'ObtemConfiguracoes':
            resposta = 'OK<quebra>' + delay
        elif metodo == 'EnviaComandos':
            with open(arq_comandos, 'a', encoding='utf-8') as f:
                f.write(args['Dados'] + '\n')
            resposta = 'OK'
        else:
            return self.falha('Metodo desconhecido: ' + metodo)
        self.responde(200, '<%sResponse xmlns="http://tempuri.org/"><%sResult>%s</%sResult></%sResponse>'
                      % (metodo, metodo, escape(resposta), metodo, metodo))

    def falha(self, texto):
        self.responde(500, '<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault>'
                      % escape(texto))

    def responde(self, estado, corpo):
        dados = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s</soap:Body>'
                 '</soap:Envelope>' % (SOAP, corpo)).encode('utf-8')
        self.send_response(estado)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)


if __name__ == '__main__':
    servidor = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Servico)
    print('replication web-service stand-in on 127.0.0.1:%s' % sys.argv[1], flush=True)
    servidor.serve_forever()
