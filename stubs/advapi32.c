/* Ställföreträdare för Windows Service Control Manager (advapi32.dll) utanför Windows (Mono på Linux).
 * Bara de anrop ServiceHelpStuff gör: OpenSCManager, CreateService, ChangeServiceConfig2, OpenService,
 * DeleteService och CloseServiceHandle. Varje installerad tjänst sparas som en fil i katalogen som
 * miljövariabeln AVGATEWAY_SCM_DIR anger (standard /var/lib/avgateway-scm), så att den finns kvar
 * till nästa körning. Tjänsterna startas av mono-service, inte härifrån.
 * Byggs med gcc till libadvapi32.so (se AVGateway.csproj). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_HANDLES 32

typedef struct
{
    char *lpDescription;
} SERVICE_DESCRIPTION;

// Tjänstnamnet för varje öppet tjänsthandtag; handtaget är index + 2, 1 är SCM-handtaget
static char saServiceNames[MAX_HANDLES][256];

static const char *ServiceDirectory(void)
{
    const char *sDir = getenv("AVGATEWAY_SCM_DIR");
    return sDir && *sDir ? sDir : "/var/lib/avgateway-scm";
}

static void ServiceFile(const char *sName, char *sPath, size_t iSize)
{
    snprintf(sPath, iSize, "%s/%s", ServiceDirectory(), sName);
}

// Tjänstnamnet för ett öppet tjänsthandtag, annars NULL
static const char *HandleName(intptr_t hService)
{
    return hService >= 2 && hService < MAX_HANDLES + 2 && saServiceNames[hService - 2][0] ? saServiceNames[hService - 2] : NULL;
}

static intptr_t NewHandle(const char *sName)
{
    int i;
    for (i = 0; i < MAX_HANDLES; i++)
        if (saServiceNames[i][0] == 0)
        {
            snprintf(saServiceNames[i], sizeof(saServiceNames[i]), "%s", sName);
            return i + 2;
        }
    return 0;
}

intptr_t OpenSCManager(const char *sMachineName, const char *sDatabase, int iAccess)
{
    return 1;
}

intptr_t CreateService(intptr_t hSCManager, const char *sName, const char *sDisplayName, int iAccess,
                       int iServiceType, int iStartType, int iErrorControl, const char *sPathName,
                       const char *sLoadOrderGroup, int iTagId, const char *sDependencies,
                       const char *sServiceStartName, const char *sPassword)
{
    char sPath[4096];
    FILE *f;
    ServiceFile(sName, sPath, sizeof(sPath));
    mkdir(ServiceDirectory(), 0755);
    if (hSCManager == 0 || access(sPath, F_OK) == 0 || (f = fopen(sPath, "w")) == NULL)
        return 0;
    fprintf(f, "DisplayName=%s\nBinaryPathName=%s\nServiceType=%d\nStartType=%d\nErrorControl=%d\n",
            sDisplayName ? sDisplayName : "", sPathName ? sPathName : "", iServiceType, iStartType, iErrorControl);
    fclose(f);
    return NewHandle(sName);
}

// Anropas som ChangeServiceDescription: lägger till beskrivningen i tjänstens fil
int ChangeServiceConfig2(intptr_t hService, int iInfoLevel, SERVICE_DESCRIPTION *pInfo)
{
    char sPath[4096];
    FILE *f;
    if (HandleName(hService) == NULL)
        return 0;
    ServiceFile(HandleName(hService), sPath, sizeof(sPath));
    if ((f = fopen(sPath, "a")) == NULL)
        return 0;
    fprintf(f, "Description=%s\n", pInfo && pInfo->lpDescription ? pInfo->lpDescription : "");
    fclose(f);
    return 1;
}

intptr_t OpenService(intptr_t hSCManager, const char *sName, int iAccess)
{
    char sPath[4096];
    ServiceFile(sName, sPath, sizeof(sPath));
    return hSCManager != 0 && access(sPath, F_OK) == 0 ? NewHandle(sName) : 0;
}

int DeleteService(intptr_t hService)
{
    char sPath[4096];
    if (HandleName(hService) == NULL)
        return 0;
    ServiceFile(HandleName(hService), sPath, sizeof(sPath));
    return unlink(sPath) == 0;
}

void CloseServiceHandle(intptr_t hHandle)
{
    if (HandleName(hHandle) != NULL)
        saServiceNames[hHandle - 2][0] = 0;
}
