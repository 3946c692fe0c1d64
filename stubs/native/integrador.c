/*
 * Stand-in for the Integrador program that relays VFP-e requests. It is not the real
 * Integrador: it watches the Input folder beside its own binary, and for each request XML
 * written there writes an answer XML of the same name into the Output folder beside it, then
 * removes the request. The answer carries the request's Identificador and, by the method named in
 * <Metodo Nome="...">, Resposta/IdPagamento (EnviarPagamento), Resposta/CodigoAutorizacao
 * (VerificarStatusValidador) or Resposta/retorno (any other method, such as RespostaFiscal).
 */
#include <dirent.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static void trecho(const char *xml, const char *antes, const char *ate, char *destino, size_t tamanho)
{
    const char *p = strstr(xml, antes);
    destino[0] = 0;
    if (!p) return;
    p += strlen(antes);
    size_t n = strcspn(p, ate);
    if (n >= tamanho) n = tamanho - 1;
    memcpy(destino, p, n);
    destino[n] = 0;
}

static void responder(const char *entrada, const char *saida, const char *nome, long *contador)
{
    char de[PATH_MAX], para[PATH_MAX], temp[PATH_MAX];
    snprintf(de, sizeof de, "%s/%s", entrada, nome);
    FILE *f = fopen(de, "rb");
    if (!f) return;
    static char xml[1 << 20];
    xml[fread(xml, 1, sizeof xml - 1, f)] = 0;
    fclose(f);

    char ident[256], metodo[128], valor[64], resposta[512];
    trecho(xml, "<Identificador>", "", ident, sizeof ident);
    trecho(ident, "<Valor>", "<", ident, sizeof ident);
    trecho(xml, "<Metodo Nome=\"", "\"", metodo, sizeof metodo);
    trecho(xml, "<ValorTotalVenda>", "<", valor, sizeof valor);
    (*contador)++;
    if (strcmp(metodo, "EnviarPagamento") == 0)
        snprintf(resposta, sizeof resposta, "<IdPagamento>%ld%ld</IdPagamento><Mensagem>Pagamento registrado %s</Mensagem>",
            (long)time(NULL), *contador, valor);
    else if (strcmp(metodo, "VerificarStatusValidador") == 0)
        snprintf(resposta, sizeof resposta, "<CodigoAutorizacao>%06ld</CodigoAutorizacao><Bin>000000</Bin>", (long)(time(NULL) % 1000000L));
    else
        snprintf(resposta, sizeof resposta, "<retorno>Resposta fiscal recebida: %s</retorno>", *metodo ? metodo : "sem metodo");

    snprintf(temp, sizeof temp, "%s/.%s.tmp", saida, nome);
    snprintf(para, sizeof para, "%s/%s", saida, nome);
    f = fopen(temp, "wb");
    if (!f) return;
    fprintf(f, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Integrador><Identificador><Valor>%s</Valor></Identificador>"
        "<IntegradorResposta><Codigo>AP</Codigo><Valor>%s</Valor></IntegradorResposta><Resposta>%s</Resposta></Integrador>\n",
        ident, metodo, resposta);
    fclose(f);
    rename(temp, para);
    unlink(de);
    printf("Integrador: %s (%s, identificador %s) respondido\n", nome, metodo, ident);
    fflush(stdout);
}

int main(int argc, char **argv)
{
    char exe[PATH_MAX], entrada[PATH_MAX], saida[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n <= 0) return 1;
    exe[n] = 0;
    char *pasta = dirname(exe);
    snprintf(entrada, sizeof entrada, "%s/Input", pasta);
    snprintf(saida, sizeof saida, "%s/Output", pasta);
    mkdir(entrada, 0755);
    mkdir(saida, 0755);
    long contador = 0;
    for (;;) {
        DIR *d = opendir(entrada);
        struct dirent *e;
        while (d && (e = readdir(d)) != NULL) {
            size_t t = strlen(e->d_name);
            char arquivo[PATH_MAX];
            struct stat st;
            snprintf(arquivo, sizeof arquivo, "%s/%s", entrada, e->d_name);
            /* A file changed in the last second may still be being written. */
            if (t > 4 && strcmp(e->d_name + t - 4, ".xml") == 0 && stat(arquivo, &st) == 0 && time(NULL) - st.st_mtime >= 1)
                responder(entrada, saida, e->d_name, &contador);
        }
        if (d) closedir(d);
        usleep(500000);
    }
}
