/* Stand-in for AnaCheck.dll, the native AnaProt protection library that stands for a licence server: it exports
   FUNC00…FUNC12 with the signatures of ProtLink's delegates and always refuses. No authorisation (so Init ends the
   process), no licence, no key, demo mode; only the machine id is computed, from this machine. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

const char *FUNC00(const char *data) { return NULL; }       /* AnaAssignAuth: no authorisation, whatever it is asked */
unsigned char FUNC01(void) { return 0; }                    /* start: refused */
void FUNC02(void *proc) { }                                 /* first */
unsigned char FUNC03(unsigned char showUI) { return 0; }    /* licensed: no */
void FUNC04(void) { }                                       /* start demo */
void FUNC05(void) { }                                       /* end demo */
void FUNC06(void) { }                                       /* done */
unsigned char FUNC07(void) { return 0; }                    /* remove: refused */
unsigned char FUNC08(void) { return 0; }                    /* can run: no */
void FUNC09(unsigned char drive) { }                        /* set drive */

/* machine id: FNV-1a hash of /etc/machine-id and the host name */
const char *FUNC10(void)
{
    static char id[17];
    char text[512] = "";
    unsigned long long hash = 14695981039346656037ULL;
    size_t length = 0;
    FILE *file = fopen("/etc/machine-id", "r");

    if (file != NULL)
    {
        length = fread(text, 1, 256, file);
        fclose(file);
    }
    gethostname(text + length, sizeof text - length - 1);
    for (const char *c = text; *c; c++)
        hash = (hash ^ (unsigned char)*c) * 1099511628211ULL;
    snprintf(id, sizeof id, "%016llX", hash);
    return id;
}

const char *FUNC11(void) { return ""; }                     /* product key: none */
unsigned char FUNC12(void) { return 1; }                    /* is demo: yes */
