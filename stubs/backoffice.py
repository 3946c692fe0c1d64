#!/usr/bin/env python3
"""Stand-in for the back office that SelriRex talks to over HTTP (MFE.ini's ContribUrl).

It is not the real back office: a small server on 127.0.0.1 that serves the /cfe/*.php paths the
program calls, from its own folder (--dir):
  fila/cfe/<login>/*      CF-e requests (sale, CANCELAR|..., IMPRIMIR@...), handed out oldest first
  fila/vfpe/<login>/*.xml VFP-e requests (<Integrador> XML), handed out by type and row id
  cupons/<login>/         receipts received by printcfe.php
  sinais.json             the last value of each signal variable per login
  backoffice.log          every request it received, in plain words
Drop a file into a fila folder to queue a request; a handed-out request moves to fila/.../entregues.
"""
import argparse, base64, json, os, sys, time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PASTA = "."


def registrar(texto):
    linha = time.strftime("%Y-%m-%d %H:%M:%S") + " " + texto
    with open(os.path.join(PASTA, "backoffice.log"), "a", encoding="utf-8") as f:
        f.write(linha + "\n")
    print(linha, flush=True)


def fila(tipo, login):
    caminho = os.path.join(PASTA, "fila", tipo, login or "_")
    os.makedirs(os.path.join(caminho, "entregues"), exist_ok=True)
    return caminho


def pendentes(caminho):
    nomes = [n for n in os.listdir(caminho) if os.path.isfile(os.path.join(caminho, n)) and not n.startswith(".")]
    return sorted(nomes, key=lambda n: (os.path.getmtime(os.path.join(caminho, n)), n))


def entregar(caminho, nome):
    with open(os.path.join(caminho, nome), encoding="utf-8") as f:
        conteudo = f.read()
    os.replace(os.path.join(caminho, nome), os.path.join(caminho, "entregues", nome))
    return conteudo


def local(elemento):
    return elemento.tag.rsplit("}", 1)[-1]


def achar(raiz, nome):
    return [e for e in raiz.iter() if local(e) == nome]


def texto(raiz, nome):
    achados = achar(raiz, nome)
    return (achados[0].text or "").strip() if achados else ""


def metodo_vfpe(xml):
    try:
        raiz = ET.fromstring(xml)
        metodo = next((e.get("Nome", "") for e in achar(raiz, "Metodo")), "")
        return metodo, texto(next(iter(achar(raiz, "Identificador")), raiz), "Valor")
    except ET.ParseError:
        return "", ""


def cupom(login, fatura, cancelado=False):
    nome = os.path.join(PASTA, "cupons", login or "_", fatura + ("-canc" if cancelado else "") + ".xml")
    if not os.path.exists(nome):
        return None
    raiz = ET.parse(nome).getroot()
    inf = next(iter(achar(raiz, "infCFe")), raiz)
    chave = inf.get("Id", "").replace("CFe", "")
    return raiz, chave


def extrato_venda(raiz, chave, fatura):
    linhas = [texto(next(iter(achar(raiz, "emit")), raiz), "xNome") or "EMITENTE",
              "CNPJ " + texto(next(iter(achar(raiz, "emit")), raiz), "CNPJ"),
              "Extrato do CF-e da fatura " + fatura, "-" * 40]
    for prod in achar(raiz, "prod"):
        linhas.append("%-28s %11s" % (texto(prod, "xProd")[:28], texto(prod, "vProd")))
    total = texto(raiz, "vCFe")
    linhas += ["-" * 40, "TOTAL R$ %s" % total, "Chave " + chave, ""]
    qrcode = "%s|%s|%s" % (chave, time.strftime("%Y%m%d%H%M%S"), total)
    return "\n".join(linhas), qrcode, chave[:22], chave[22:]


def extrato(consulta):
    login, fatura = consulta.get("login", ""), consulta.get("fk_facture", "")
    venda = cupom(login, fatura)
    if consulta.get("cancelar") == "S":
        canc = cupom(login, fatura, True)
        if not canc:
            return ""
        raiz_canc, chave_canc = canc
        texto_venda, qr_venda, _, _ = extrato_venda(*(venda or (raiz_canc, chave_canc)), fatura)
        cabecalho = "CUPOM FISCAL ELETRONICO - SAT\nCANCELAMENTO da fatura %s\nChave do cancelamento %s\n" % (fatura, chave_canc)
        qr_canc = "%s|%s" % (chave_canc, time.strftime("%Y%m%d%H%M%S"))
        chave_venda = venda[1] if venda else ""
        return "@".join([cabecalho, texto_venda, qr_canc, chave_venda, chave_canc,
                         chave_canc[:22], chave_canc[22:], qr_venda])
    if not venda:
        return ""
    return "@".join(extrato_venda(*venda, fatura))


def pdf(linhas):
    fluxo = "BT /F1 10 Tf 40 800 Td 12 TL " + " ".join(
        "(%s) '" % l.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)") for l in linhas) + " ET"
    objetos = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
               "<< /Length %d >>\nstream\n%s\nendstream" % (len(fluxo), fluxo),
               "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>"]
    saida, posicoes = "%PDF-1.4\n", []
    for i, o in enumerate(objetos, 1):
        posicoes.append(len(saida))
        saida += "%d 0 obj\n%s\nendobj\n" % (i, o)
    xref = len(saida)
    saida += "xref\n0 %d\n0000000000 65535 f \n" % (len(objetos) + 1) + "".join("%010d 00000 n \n" % p for p in posicoes)
    saida += "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objetos) + 1, xref)
    return saida.encode("latin-1", "replace")


class Servidor(BaseHTTPRequestHandler):
    def responder(self, corpo, tipo="text/plain; charset=utf-8"):
        dados = corpo if isinstance(corpo, bytes) else corpo.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_GET(self):
        self.tratar({})

    def do_POST(self):
        tamanho = int(self.headers.get("Content-Length") or 0)
        corpo = self.rfile.read(tamanho).decode("utf-8", "replace")
        self.tratar({k: v[0] for k, v in parse_qs(corpo, keep_blank_values=True).items()})

    def tratar(self, formulario):
        url = urlparse(self.path)
        dados = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        dados.update(formulario)
        login = dados.get("login", "")
        rota = {"/cfe/signal.php": self.sinal, "/cfe/aplcfe.php": self.aplcfe, "/cfe/aplvfpe.php": self.aplvfpe,
                "/cfe/printcfe.php": self.printcfe, "/cfe/printcfe.extrato.php": self.extrato,
                "/cfe/statuscfe.php": self.status, "/cfe/statusvfpe.php": self.status}.get(url.path)
        if rota is None:
            registrar("%s %s: caminho desconhecido" % (self.command, url.path))
            self.send_error(404)
            return
        rota(url.path, login, dados)

    def sinal(self, caminho, login, dados):
        arquivo = os.path.join(PASTA, "sinais.json")
        sinais = json.load(open(arquivo, encoding="utf-8")) if os.path.exists(arquivo) else {}
        sinais.setdefault(login, {})[dados.get("variable", "")] = dados.get("value", "")
        with open(arquivo, "w", encoding="utf-8") as f:
            json.dump(sinais, f, indent=1, sort_keys=True)
        registrar("sinal: login %s, %s = %s" % (login, dados.get("variable"), dados.get("value")))
        self.responder("OK")

    def aplcfe(self, caminho, login, dados):
        pasta = fila("cfe", login)
        nomes = pendentes(pasta)
        if not nomes:
            self.responder("")
            return
        conteudo = entregar(pasta, nomes[0])
        registrar("aplcfe: entregue ao login %s o pedido %s (%s)" % (login, nomes[0], conteudo.split("|")[0].split("@")[0]))
        self.responder(conteudo)

    def aplvfpe(self, caminho, login, dados):
        pasta = fila("vfpe", login)
        if "rowid" in dados:
            nome = dados["rowid"] + ".xml"
            if not os.path.exists(os.path.join(pasta, nome)):
                registrar("aplvfpe: rowid %s inexistente" % dados["rowid"])
                self.responder("")
                return
            xml = entregar(pasta, nome)
            metodo, identificador = metodo_vfpe(xml)
            registrar("aplvfpe: entregue rowid %s (%s, identificador %s)" % (dados["rowid"], metodo, identificador))
            self.responder("%s|%s|%s" % (xml.replace("|", " "), identificador, metodo))
            return
        pedidos = []
        for nome in pendentes(pasta):
            with open(os.path.join(pasta, nome), encoding="utf-8") as f:
                pedidos.append((metodo_vfpe(f.read())[0], nome.rsplit(".", 1)[0]))
        if not pedidos:
            self.responder("")
            return
        tipo = pedidos[0][0]
        self.responder("|".join([tipo] + [rowid for m, rowid in pedidos if m == tipo]))

    def printcfe(self, caminho, login, dados):
        fatura = dados.get("fk_facture", "")
        cancelado = dados.get("cancelar") == "S"
        pasta = os.path.join(PASTA, "cupons", login or "_")
        os.makedirs(pasta, exist_ok=True)
        xml = base64.b64decode(dados.get("xml", "")).decode("utf-8", "replace")
        with open(os.path.join(pasta, fatura + ("-canc" if cancelado else "") + ".xml"), "w", encoding="utf-8") as f:
            f.write(xml)
        registrar("printcfe: %s da fatura %s recebido do login %s%s" % (
            "cancelamento" if cancelado else "cupom", fatura, login,
            ", chave de cancelamento " + dados.get("chave_canc", "") if cancelado else ""))
        self.responder(pdf(["Documento da fatura " + fatura, "Login " + login,
                            "Cancelamento" if cancelado else "Venda"] + xml.splitlines()[:60]), "application/pdf")

    def extrato(self, caminho, login, dados):
        texto_extrato = extrato(dados)
        registrar("extrato: fatura %s%s, %s" % (dados.get("fk_facture"), " (cancelamento)" if dados.get("cancelar") == "S" else "",
                                               "enviado" if texto_extrato else "cupom nao encontrado"))
        self.responder(texto_extrato)

    def status(self, caminho, login, dados):
        registrar("%s: %s" % (caminho.rsplit("/", 1)[-1], ", ".join("%s=%s" % (k, v[:200]) for k, v in sorted(dados.items()))))
        self.responder("OK")

    def log_message(self, formato, *args):
        pass


def main():
    global PASTA
    argumentos = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    argumentos.add_argument("--port", type=int, default=8765)
    argumentos.add_argument("--dir", default="backoffice")
    opcoes = argumentos.parse_args()
    PASTA = os.path.abspath(opcoes.dir)
    os.makedirs(PASTA, exist_ok=True)
    servidor = ThreadingHTTPServer(("127.0.0.1", opcoes.port), Servidor)
    registrar("back office em http://127.0.0.1:%d, pasta %s" % (servidor.server_address[1], PASTA))
    servidor.serve_forever()


if __name__ == "__main__":
    main()
