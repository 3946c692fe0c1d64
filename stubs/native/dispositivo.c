/*
 * Stand-in for the fiscal device libraries (mfe.dll, BemaSAT64.dll) and for the Windows spooler
 * (winspool.Drv), built from this one source as libmfe.so, libBemaSAT64.so and
 * libwinspool.Drv.so. It is not a fiscal device: it keeps a small state in the folder named by
 * SELRIREX_DISPOSITIVO (default ./dispositivo) and answers each call in the '|'-separated layout
 * SelriRex reads. Spool jobs are written, byte for byte, one file per job, under
 * SELRIREX_SPOOL/<printer> (default ./spool).
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

static char *resposta = NULL;

static const char *pasta_estado(void)
{
    const char *p = getenv("SELRIREX_DISPOSITIVO");
    return (p && *p) ? p : "dispositivo";
}

static void caminho(char *destino, size_t tamanho, const char *nome)
{
    snprintf(destino, tamanho, "%s/%s", pasta_estado(), nome);
}

/* Reads a whole state file; returns a malloc'd string, "" when absent. */
static char *ler(const char *nome)
{
    char c[4096];
    caminho(c, sizeof c, nome);
    FILE *f = fopen(c, "rb");
    if (!f) return strdup("");
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *s = malloc(n + 1);
    s[fread(s, 1, n, f)] = 0;
    fclose(f);
    return s;
}

static void gravar(const char *nome, const char *valor, const char *modo)
{
    char c[4096];
    mkdir(pasta_estado(), 0755);
    caminho(c, sizeof c, "sessoes");
    mkdir(c, 0755);
    caminho(c, sizeof c, nome);
    FILE *f = fopen(c, modo);
    if (!f) return;
    fputs(valor, f);
    fclose(f);
}

static char *base64(const char *s)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t n = strlen(s), i, j = 0;
    char *o = malloc(4 * ((n + 2) / 3) + 1);
    for (i = 0; i < n; i += 3) {
        unsigned v = (unsigned char)s[i] << 16;
        if (i + 1 < n) v |= (unsigned char)s[i + 1] << 8;
        if (i + 2 < n) v |= (unsigned char)s[i + 2];
        o[j++] = t[(v >> 18) & 63];
        o[j++] = t[(v >> 12) & 63];
        o[j++] = i + 1 < n ? t[(v >> 6) & 63] : '=';
        o[j++] = i + 2 < n ? t[v & 63] : '=';
    }
    o[j] = 0;
    return o;
}

/* Builds the reply, keeps it for ConsultarNumeroSessao and writes a line to the device log. */
static const char *responder(const char *sessao, const char *funcao, const char *formato, ...)
{
    va_list a;
    va_start(a, formato);
    int n = vsnprintf(NULL, 0, formato, a);
    va_end(a);
    free(resposta);
    resposta = malloc(n + 1);
    va_start(a, formato);
    vsnprintf(resposta, n + 1, formato, a);
    va_end(a);

    char nome[128], linha[512], agora[32];
    time_t t = time(NULL);
    strftime(agora, sizeof agora, "%Y-%m-%d %H:%M:%S", localtime(&t));
    const char *codigo = strchr(resposta, '|') ? strchr(resposta, '|') + 1 : "";
    snprintf(linha, sizeof linha, "%s - sessao %s - %s - %.5s\n", agora, sessao, funcao, codigo);
    gravar("log", linha, "a");
    snprintf(nome, sizeof nome, "sessoes/%s", sessao);
    gravar(nome, resposta, "w");
    return resposta;
}

/* "" when the code is the activated one, else the error reply of the function's prefix. */
static const char *conferir_codigo(const char *sessao, const char *funcao, const char *prefixo, const char *codigo)
{
    char *ativo = ler("codigo");
    const char *r = "";
    if (!*ativo)
        r = responder(sessao, funcao, "%s|%s002|SAT ainda nao ativado|||", sessao, prefixo);
    else if (!codigo || strcmp(ativo, codigo) != 0)
        r = responder(sessao, funcao, "%s|%s001|Codigo de ativacao invalido|||", sessao, prefixo);
    free(ativo);
    return r;
}

static const char *valor_tag(const char *xml, const char *tag, char *destino, size_t tamanho)
{
    char abre[64];
    snprintf(abre, sizeof abre, "<%s>", tag);
    const char *p = strstr(xml, abre);
    destino[0] = 0;
    if (p) {
        p += strlen(abre);
        size_t n = strcspn(p, "<");
        if (n >= tamanho) n = tamanho - 1;
        memcpy(destino, p, n);
        destino[n] = 0;
    }
    return destino;
}

/* A CF-e key: UF, year and month, CNPJ, model 59, serial, number, code and check digit. */
static void gerar_chave(const char *xml, long numero, char *chave)
{
    char cnpj[32], digitos[15] = "00000000000000";
    const char *emitente = strstr(xml, "<emit>");
    valor_tag(emitente ? emitente : xml, "CNPJ", cnpj, sizeof cnpj);
    size_t k = 0;
    for (const char *p = cnpj; *p && k < 14; p++)
        if (isdigit((unsigned char)*p)) digitos[k++] = *p;
    time_t t = time(NULL);
    char aamm[8];
    strftime(aamm, sizeof aamm, "%y%m", localtime(&t));
    snprintf(chave, 45, "35%s%s59%09d%06ld%06ld", aamm, digitos, 1, numero % 1000000, (long)(t % 1000000L));
    int soma = 0, peso = 2;
    for (int i = 42; i >= 0; i--) {
        soma += (chave[i] - '0') * peso;
        peso = peso == 9 ? 2 : peso + 1;
    }
    int dv = 11 - soma % 11;
    chave[43] = (char)('0' + (dv >= 10 ? 0 : dv));
    chave[44] = 0;
}

/* The given XML with Id="CFe<chave>" on its first infCFe; NULL when it has no infCFe. */
static char *emitir(const char *xml, const char *raiz, const char *chave)
{
    const char *r = strstr(xml, raiz), *p = r ? strstr(r, "<infCFe") : NULL;
    if (!p || !strstr(p, ">")) return NULL;
    p += strlen("<infCFe");
    char id[64];
    snprintf(id, sizeof id, " Id=\"CFe%s\"", chave);
    size_t n = strlen(xml);
    char *o = malloc(n + strlen(id) + 1);
    memcpy(o, xml, p - xml);
    strcpy(o + (p - xml), id);
    strcat(o, p);
    return o;
}

static void carimbo(char *destino)
{
    time_t t = time(NULL);
    strftime(destino, 16, "%Y%m%d%H%M%S", localtime(&t));
}

const char *ConsultarSAT(const char *sessao)
{
    return responder(sessao, "ConsultarSAT", "%s|08000|SAT em operacao||", sessao);
}

const char *AtivarSAT(const char *sessao, const char *subComando, const char *codigo, const char *cnpj, const char *uf)
{
    size_t n = codigo ? strlen(codigo) : 0;
    char *ativo = ler("codigo");
    const char *r;
    if (n < 8 || n > 32)
        r = responder(sessao, "AtivarSAT", "%s|04001|Codigo de ativacao invalido|||", sessao);
    else if (*ativo && strcmp(ativo, codigo) != 0)
        r = responder(sessao, "AtivarSAT", "%s|04001|Codigo de ativacao invalido|||", sessao);
    else if (*ativo)
        r = responder(sessao, "AtivarSAT", "%s|04003|SAT ja ativado|||", sessao);
    else {
        gravar("codigo", codigo, "w");
        r = responder(sessao, "AtivarSAT", "%s|04000|Ativado corretamente|||", sessao);
    }
    free(ativo);
    return r;
}

const char *ConsultarNumeroSessao(const char *sessao, const char *codigo, const char *consultada)
{
    const char *erro = conferir_codigo(sessao, "ConsultarNumeroSessao", "11", codigo);
    if (*erro) return erro;
    char nome[128];
    snprintf(nome, sizeof nome, "sessoes/%s", consultada ? consultada : "");
    char *anterior = (consultada && *consultada && !strchr(consultada, '/')) ? ler(nome) : strdup("");
    const char *r = *anterior
        ? responder(sessao, "ConsultarNumeroSessao", "%s", anterior)
        : responder(sessao, "ConsultarNumeroSessao", "%s|11003|Sessao nao existe||", sessao);
    free(anterior);
    return r;
}

const char *ConsultarStatusOperacionalMFE(const char *sessao, const char *codigo)
{
    const char *erro = conferir_codigo(sessao, "ConsultarStatusOperacional", "10", codigo);
    if (*erro) return erro;
    char *ultima = ler("ultima_chave"), agora[16];
    carimbo(agora);
    const char *r = responder(sessao, "ConsultarStatusOperacional",
        "%s|10000|Resposta com Sucesso.|0000||900000001|DHCP|127.0.0.1|00:00:00:00:00:00|255.0.0.0|127.0.0.1|127.0.0.1|127.0.0.1|CONECTADO|ALTO|2 GB|0 GB|%s|01.00.00|0.08|%s|||||||0",
        sessao, agora, ultima);
    free(ultima);
    return r;
}

const char *ExtrairLogs(const char *sessao, const char *codigo)
{
    const char *erro = conferir_codigo(sessao, "ExtrairLogs", "15", codigo);
    if (*erro) return erro;
    char *log = ler("log"), *b64 = base64(log);
    const char *r = responder(sessao, "ExtrairLogs", "%s|15000|Transferencia completa|||%s", sessao, b64);
    free(log);
    free(b64);
    return r;
}

const char *TesteFimAFim(const char *sessao, const char *codigo, const char *venda)
{
    const char *erro = conferir_codigo(sessao, "TesteFimAFim", "09", codigo);
    if (*erro) return erro;
    char chave[45], agora[16];
    gerar_chave(venda ? venda : "", 0, chave);
    char *cfe = emitir(venda ? venda : "", "<CFe", chave);
    if (!cfe)
        return responder(sessao, "TesteFimAFim", "%s|09098|Erro de validacao do conteudo|||", sessao);
    char *b64 = base64(cfe);
    carimbo(agora);
    const char *r = responder(sessao, "TesteFimAFim", "%s|09000|Emitido com sucesso em modo de teste|||%s|%s|000000|CFe%s", sessao, b64, agora, chave);
    free(cfe);
    free(b64);
    return r;
}

const char *AssociarAssinatura(const char *sessao, const char *codigo, const char *cnpjs, const char *assinatura)
{
    const char *erro = conferir_codigo(sessao, "AssociarAssinatura", "13", codigo);
    if (*erro) return erro;
    size_t n = 0;
    for (const char *p = cnpjs ? cnpjs : ""; *p; p++, n++)
        if (!isdigit((unsigned char)*p)) n = 99;
    if (n != 28)
        return responder(sessao, "AssociarAssinatura", "%s|13004|CNPJ da software house e do contribuinte fora do padrao|||", sessao);
    if (!assinatura || !*assinatura)
        return responder(sessao, "AssociarAssinatura", "%s|13003|Assinatura fora do padrao informado|||", sessao);
    gravar("assinatura", assinatura, "w");
    return responder(sessao, "AssociarAssinatura", "%s|13000|Assinatura do AC registrada|||", sessao);
}

const char *EnviarDadosVenda(const char *sessao, const char *codigo, const char *venda)
{
    const char *erro = conferir_codigo(sessao, "EnviarDadosVenda", "06", codigo);
    if (*erro) return erro;
    char *contador = ler("contador"), chave[45], agora[16], total[32], texto[32];
    long numero = atol(contador) + 1;
    free(contador);
    gerar_chave(venda ? venda : "", numero, chave);
    char *cfe = emitir(venda ? venda : "", "<CFe", chave);
    if (!cfe || !strstr(cfe, "</CFe>")) {
        free(cfe);
        return responder(sessao, "EnviarDadosVenda", "%s|06010|1999|Erro de validacao do conteudo do CF-e||", sessao);
    }
    snprintf(texto, sizeof texto, "%ld", numero);
    gravar("contador", texto, "w");
    gravar("ultima_chave", chave, "w");
    valor_tag(venda, "vCFe", total, sizeof total);
    char *b64 = base64(cfe);
    carimbo(agora);
    const char *r = responder(sessao, "EnviarDadosVenda", "%s|06000|0000|Emitido com sucesso + conteudo notas.|||%s|%s|CFe%s|%s||%s",
        sessao, b64, agora, chave, *total ? total : "0.00", chave);
    free(cfe);
    free(b64);
    return r;
}

const char *CancelarUltimaVenda(const char *sessao, const char *codigo, const char *chaveCfe, const char *dadosCanc)
{
    const char *erro = conferir_codigo(sessao, "CancelarUltimaVenda", "07", codigo);
    if (*erro) return erro;
    char *ultima = ler("ultima_chave");
    const char *informada = chaveCfe ? chaveCfe : "";
    if (strncmp(informada, "CFe", 3) == 0) informada += 3;
    const char *r;
    if (!*ultima || strcmp(ultima, informada) != 0)
        r = responder(sessao, "CancelarUltimaVenda", "%s|07007|1412|Chave do CF-e nao corresponde a ultima venda|||", sessao);
    else {
        char chave[45], agora[16];
        gerar_chave(dadosCanc ? dadosCanc : "", 0, chave);
        char *cfe = emitir(dadosCanc ? dadosCanc : "", "<CFeCanc", chave);
        if (!cfe)
            r = responder(sessao, "CancelarUltimaVenda", "%s|07007|1218|Dados do cancelamento incorretos|||", sessao);
        else {
            char *b64 = base64(cfe);
            carimbo(agora);
            gravar("ultima_chave", "", "w");
            r = responder(sessao, "CancelarUltimaVenda", "%s|07000|0000|Cupom cancelado com sucesso + conteudo CF-eSAT cancelado.|||%s|%s|CFe%s|0.00||%s",
                sessao, b64, agora, chave, chave);
            free(b64);
            free(cfe);
        }
    }
    free(ultima);
    return r;
}

/* ---- spooler ---- */

typedef struct { char nome[256]; FILE *trabalho; } impressora;
typedef struct { const char *documento, *saida, *tipo; } doc_info;

int OpenPrinterA(const char *nome, impressora **h, void *padrao)
{
    if (!nome || !*nome || strchr(nome, '/')) return 0;
    impressora *p = calloc(1, sizeof *p);
    snprintf(p->nome, sizeof p->nome, "%s", nome);
    *h = p;
    return 1;
}

int StartDocPrinterA(impressora *h, int nivel, const doc_info *di)
{
    static int sequencia = 0;
    const char *raiz = getenv("SELRIREX_SPOOL");
    char pasta[1024], arquivo[1200];
    struct timeval tv;
    if (!raiz || !*raiz) raiz = "spool";
    mkdir(raiz, 0755);
    snprintf(pasta, sizeof pasta, "%s/%s", raiz, h->nome);
    mkdir(pasta, 0755);
    gettimeofday(&tv, NULL);
    snprintf(arquivo, sizeof arquivo, "%s/%ld%06ld-%d-%04d.%s", pasta, (long)tv.tv_sec, (long)tv.tv_usec, (int)getpid(), ++sequencia,
        di && di->tipo ? di->tipo : "RAW");
    h->trabalho = fopen(arquivo, "wb");
    return h->trabalho != NULL;
}

int StartPagePrinter(impressora *h) { return h->trabalho != NULL; }

int WritePrinter(impressora *h, const void *dados, int quantidade, int *escritos)
{
    *escritos = h->trabalho ? (int)fwrite(dados, 1, quantidade, h->trabalho) : 0;
    return *escritos == quantidade;
}

int EndPagePrinter(impressora *h) { return 1; }

int EndDocPrinter(impressora *h)
{
    if (h->trabalho) fclose(h->trabalho);
    h->trabalho = NULL;
    return 1;
}

int ClosePrinter(impressora *h)
{
    free(h);
    return 1;
}
