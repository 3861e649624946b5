/*
 * Stand-in for ERiC, the tax office's native library (not the real ERiC): it exports exactly the
 * functions VallaVel.Eric imports, with the struct layouts Eric passes. It asks the AusweisApp
 * stand-in for the card over HTTP, checks that the XML is well formed, writes eric.log into the
 * log folder and the PDF the print flag asks for, and answers with a transfer ticket computed
 * from the input. Nothing is sent anywhere.
 *   make -C stubs/Eric    (gives stubs/Eric/libericapi.so)
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <netdb.h>
#include <sys/socket.h>

/* Die Fehlernummern dieses Stand-ins. */
#define ERIC_OK 0
#define ERIC_PRUEF_FEHLER 610001002      /* XML leer oder nicht wohlgeformt */
#define ERIC_PARAMETER_FEHLER 610001034  /* Parameter fehlt */
#define ERIC_AUSWEIS_ABGEBROCHEN 610101523
#define ERIC_AUSWEISAPP_FEHLT 610101522  /* AusweisApp antwortet nicht */

#define VALIDIERE 2
#define VERSENDE 4
#define DRUCKE 32

typedef struct { uint32_t version, vorschau, ersteSeite, duplexDruck; const char *pdfName, *fussText; } eric_druck_parameter;
typedef struct { uint32_t version, zertifikat; const char *pin; } eric_verschluesselungs_parameter;
typedef struct { char *daten; size_t laenge; } puffer;

static char logOrdner[4096];
static uint32_t letztesZertifikat;

static void setze(puffer *p, const char *text)
{
    size_t n = strlen(text);
    char *neu = realloc(p->daten, n + 1);
    if (!neu) return;
    memcpy(neu, text, n + 1);
    p->daten = neu;
    p->laenge = n;
}

static void protokolliere(const char *format, ...)
{
    char pfad[4200];
    snprintf(pfad, sizeof pfad, "%s/eric.log", logOrdner);
    FILE *f = fopen(pfad, "a");
    if (!f) return;
    va_list werte;
    va_start(werte, format);
    vfprintf(f, format, werte);
    va_end(werte);
    fputc('\n', f);
    fclose(f);
}

void *EricRueckgabepufferErzeugen(void) { return calloc(1, sizeof(puffer)); }

const char *EricRueckgabepufferInhalt(void *p) { return p && ((puffer *)p)->daten ? ((puffer *)p)->daten : ""; }

int EricRueckgabepufferFreigeben(void *p)
{
    if (!p) return ERIC_PARAMETER_FEHLER;
    free(((puffer *)p)->daten);
    free(p);
    return ERIC_OK;
}

int EricInitialisiere(const char *pluginPfad, const char *logPfad)
{
    if (!pluginPfad || !logPfad) return ERIC_PARAMETER_FEHLER;
    snprintf(logOrdner, sizeof logOrdner, "%s", logPfad);
    protokolliere("EricInitialisiere %s", pluginPfad);
    return ERIC_OK;
}

int EricBeende(void) { return ERIC_OK; }

/* Fragt die AusweisApp unter pfad (http://host:port/weg) nach dem Ausweis: 200 heißt gelesen. */
int EricGetHandleToCertificate(uint32_t *zertifikat, uint32_t *pinUnterstuetzung, const char *pfad)
{
    char host[256], port[16] = "80", weg[1024] = "/";
    if (!zertifikat || !pfad || sscanf(pfad, "http://%255[^:/]:%15[0-9]%1023s", host, port, weg) < 2) return ERIC_PARAMETER_FEHLER;
    struct addrinfo hinweis = { .ai_socktype = SOCK_STREAM }, *adressen;
    if (getaddrinfo(host, port, &hinweis, &adressen) != 0) return ERIC_AUSWEISAPP_FEHLT;
    int s = socket(adressen->ai_family, SOCK_STREAM, 0);
    int verbunden = s >= 0 && connect(s, adressen->ai_addr, adressen->ai_addrlen) == 0;
    freeaddrinfo(adressen);
    char anfrage[1400], antwort[64] = "";
    snprintf(anfrage, sizeof anfrage, "GET %s HTTP/1.0\r\nHost: %s:%s\r\n\r\n", weg, host, port);
    if (verbunden && write(s, anfrage, strlen(anfrage)) > 0) (void)!read(s, antwort, sizeof antwort - 1);
    if (s >= 0) close(s);
    int status = 0;
    if (sscanf(antwort, "HTTP/%*s %d", &status) != 1) return ERIC_AUSWEISAPP_FEHLT;
    protokolliere("Ausweis %s: %d", pfad, status);
    if (status != 200) return ERIC_AUSWEIS_ABGEBROCHEN;
    *zertifikat = ++letztesZertifikat;
    if (pinUnterstuetzung) *pinUnterstuetzung = 0;
    return ERIC_OK;
}

int EricCloseHandleToCertificate(uint32_t zertifikat) { return zertifikat ? ERIC_OK : ERIC_PARAMETER_FEHLER; }

/* Wohlgeformt: genau ein Wurzelelement, jedes Tag geschlossen, in der richtigen Reihenfolge. */
static int wohlgeformt(const char *x)
{
    const char *stapel[256];
    size_t laengen[256];
    int tiefe = 0, wurzeln = 0;
    while ((x = strchr(x, '<'))) {
        if (!strncmp(x, "<?", 2) || !strncmp(x, "<!--", 4)) {
            const char *ende = strstr(x, x[1] == '?' ? "?>" : "-->");
            if (!ende) return 0;
            x = ende + 2;
            continue;
        }
        int schliesst = x[1] == '/';
        const char *name = x + 1 + schliesst;
        size_t n = strcspn(name, " \t\r\n/>");
        const char *ende = strchr(name, '>');
        if (!n || !ende) return 0;
        if (schliesst) {
            if (!tiefe || laengen[tiefe - 1] != n || strncmp(stapel[tiefe - 1], name, n)) return 0;
            tiefe--;
        } else {
            if (!tiefe && wurzeln++) return 0;
            if (ende[-1] != '/') {
                if (tiefe == 256) return 0;
                stapel[tiefe] = name;
                laengen[tiefe++] = n;
            }
        }
        x = ende + 1;
    }
    return wurzeln == 1 && !tiefe;
}

static void schreibePdf(const char *datei, const char *zeile)
{
    FILE *f = fopen(datei, "wb");
    if (!f) return;
    char inhalt[512];
    int n = snprintf(inhalt, sizeof inhalt, "BT /F1 12 Tf 72 720 Td (%s) Tj ET", zeile);
    long stelle[6];
    stelle[0] = 0;
    fputs("%PDF-1.4\n", f);
    const char *objekte[] = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
        NULL, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
    for (int i = 0; i < 5; i++) {
        stelle[i + 1] = ftell(f);
        if (objekte[i]) fprintf(f, "%d 0 obj\n%s\nendobj\n", i + 1, objekte[i]);
        else fprintf(f, "%d 0 obj\n<< /Length %d >>\nstream\n%s\nendstream\nendobj\n", i + 1, n, inhalt);
    }
    long xref = ftell(f);
    fputs("xref\n0 6\n0000000000 65535 f \n", f);
    for (int i = 1; i < 6; i++) fprintf(f, "%010ld 00000 n \n", stelle[i]);
    fprintf(f, "trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", xref);
    fclose(f);
}

int EricBearbeiteVorgang(const char *daten, const char *datenartVersion, uint32_t flags,
                         const eric_druck_parameter *druck, const eric_verschluesselungs_parameter *krypto,
                         void *transfer, void *rueckgabe, void *serverantwort)
{
    (void)transfer;
    if (!datenartVersion || !*datenartVersion || !rueckgabe || !serverantwort) return ERIC_PARAMETER_FEHLER;
    if (!daten || !wohlgeformt(daten)) {
        setze(rueckgabe, "<EricBearbeiteVorgang><Fehler>Die Daten sind kein wohlgeformtes XML.</Fehler></EricBearbeiteVorgang>");
        protokolliere("EricBearbeiteVorgang %s: %d", datenartVersion, ERIC_PRUEF_FEHLER);
        return ERIC_PRUEF_FEHLER;
    }
    if ((flags & VERSENDE) && (!krypto || !krypto->zertifikat || krypto->zertifikat > letztesZertifikat)) return ERIC_PARAMETER_FEHLER;

    /* Das Transferticket: FNV-1a über Datenart und Daten, also je Eingabe immer dasselbe. */
    uint64_t h = 1469598103934665603ULL;
    for (const char *t = datenartVersion; *t; t++) h = (h ^ (unsigned char)*t) * 1099511628211ULL;
    for (const char *t = daten; *t; t++) h = (h ^ (unsigned char)*t) * 1099511628211ULL;
    char ticket[32], text[512];
    snprintf(ticket, sizeof ticket, "%016llx", (unsigned long long)h);
    snprintf(text, sizeof text, "<EricBearbeiteVorgang><Erfolg><Datenart>%s</Datenart><TransferTicket>%s</TransferTicket></Erfolg></EricBearbeiteVorgang>",
             datenartVersion, ticket);
    setze(rueckgabe, text);
    if (flags & VERSENDE) {
        snprintf(text, sizeof text, "<Elster><TransferHeader><Verfahren>ElsterAnmeldung</Verfahren><DatenArt>%s</DatenArt><TransferTicket>%s</TransferTicket></TransferHeader></Elster>",
                 datenartVersion, ticket);
        setze(serverantwort, text);
    }
    if ((flags & DRUCKE) && druck && druck->pdfName) {
        snprintf(text, sizeof text, "%s Transferticket %s", datenartVersion, ticket);
        schreibePdf(druck->pdfName, text);
    }
    protokolliere("EricBearbeiteVorgang %s: %d", datenartVersion, ERIC_OK);
    return ERIC_OK;
}

int EricHoleFehlerText(int code, void *p)
{
    const char *text =
        code == ERIC_OK ? "Verarbeitung fehlerfrei." :
        code == ERIC_PRUEF_FEHLER ? "Die Daten sind kein wohlgeformtes XML." :
        code == ERIC_PARAMETER_FEHLER ? "Ein Parameter fehlt oder ist ungültig." :
        code == ERIC_AUSWEIS_ABGEBROCHEN ? "Das Auslesen des Ausweises wurde abgebrochen." :
        code == ERIC_AUSWEISAPP_FEHLT ? "Die AusweisApp antwortet nicht." : NULL;
    if (!p || !text) return ERIC_PARAMETER_FEHLER;
    setze(p, text);
    return ERIC_OK;
}
