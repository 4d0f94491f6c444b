/* Ersättning för Windows kernel32.dll utanför Windows (Mono på Linux).
 * Innehåller det INI-fil-API som PrivateProfile anropar (GetPrivateProfileStringW,
 * GetPrivateProfileIntW, WritePrivateProfileStringW) samt GetModuleFileName som
 * ServiceHelpStuff.InstallService anropar. Filen läses och skrivs på riktigt, som UTF-8;
 * strängarna kommer som UTF-16. Byggs med gcc till libkernel32.so (se AVGateway.csproj). */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t WCHAR;

// Konverterar iLength byte från teckenkodning sFrom till sTo, resultatet får en extra NUL
static char *Convert(const char *sTo, const char *sFrom, const char *sIn, size_t iLength, size_t *piOutLength)
{
    size_t iLeft = iLength * 2 + 4, iSize = iLeft;
    char *sOut = calloc(1, iSize + 2), *pOut = sOut, *pIn = (char *)sIn;
    iconv_t cd = iconv_open(sTo, sFrom);
    iconv(cd, &pIn, &iLength, &pOut, &iLeft);
    iconv_close(cd);
    *piOutLength = iSize - iLeft;
    return sOut;
}

// UTF-16 -> UTF-8, NULL förblir NULL
static char *Narrow(const WCHAR *wsText)
{
    size_t i = 0, n;
    if (wsText == NULL)
        return NULL;
    while (wsText[i])
        i++;
    return Convert("UTF-8", "UTF-16LE", (const char *)wsText, i * 2, &n);
}

// Windows-sökväg -> Linux-sökväg ('\' läses som '/')
static char *FilePath(const WCHAR *wsFile)
{
    char *sPath = Narrow(wsFile), *p;
    for (p = sPath; *p; p++)
        if (*p == '\\')
            *p = '/';
    return sPath;
}

static char *ReadFile(const char *sPath)
{
    FILE *f = fopen(sPath, "rb");
    long iSize;
    char *sData;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    iSize = ftell(f);
    fseek(f, 0, SEEK_SET);
    sData = calloc(1, iSize + 1);
    iSize = fread(sData, 1, iSize, f);
    fclose(f);
    return sData;
}

static char *Trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

// Sektionsnamnet om raden är "[namn]", annars NULL
static char *SectionName(char *sLine)
{
    char *sEnd = strchr(sLine, ']');
    if (*sLine != '[' || sEnd == NULL)
        return NULL;
    *sEnd = 0;
    return Trim(sLine + 1);
}

/* Värdet för nyckeln, eller (sSection == NULL) alla sektionsnamn, eller (sKey == NULL) alla
 * nyckelnamn i sektionen, vart och ett NUL-avslutat följt av ytterligare en NUL. */
int GetPrivateProfileStringW(const WCHAR *wsSection, const WCHAR *wsKey, const WCHAR *wsDefault,
                             WCHAR *wsReturn, int iSize, const WCHAR *wsFile)
{
    char *sSection = Narrow(wsSection), *sKey = Narrow(wsKey), *sDefault = Narrow(wsDefault);
    char *sPath = FilePath(wsFile), *sData = ReadFile(sPath), *sValue = NULL, *sLine, *sSave, *sName, *sEqual;
    char *sList = calloc(1, (sData ? strlen(sData) : 0) + 2), *sResult, *sWide;
    size_t iList = 0, iWide;
    int bInSection = 0, iCopied;

    for (sLine = sData ? strtok_r(sData, "\r\n", &sSave) : NULL; sLine; sLine = strtok_r(NULL, "\r\n", &sSave))
    {
        sLine = Trim(sLine);
        if ((sName = SectionName(sLine)) != NULL)
        {
            bInSection = sSection != NULL && strcasecmp(sName, sSection) == 0;
            if (sSection == NULL)
                iList += sprintf(sList + iList, "%s", sName) + 1;
        }
        else if (bInSection && *sLine != ';' && (sEqual = strchr(sLine, '=')) != NULL)
        {
            *sEqual = 0;
            sName = Trim(sLine);
            if (sKey == NULL)
                iList += sprintf(sList + iList, "%s", sName) + 1;
            else if (sValue == NULL && strcasecmp(sName, sKey) == 0)
                sValue = Trim(sEqual + 1);
        }
    }
    if (sSection != NULL && sKey != NULL)
    {
        sResult = sValue ? sValue : (sDefault ? Trim(sDefault) : "");
        sWide = Convert("UTF-16LE", "UTF-8", sResult, strlen(sResult), &iWide);
        iCopied = (int)(iWide / 2) < iSize - 1 ? (int)(iWide / 2) : iSize - 1;
        memcpy(wsReturn, sWide, iCopied * 2);
        wsReturn[iCopied] = 0;
    }
    else
    {
        // Listan avslutas med en extra NUL; får den inte plats kortas den och avslutas med två
        sWide = Convert("UTF-16LE", "UTF-8", sList, iList + 1, &iWide);
        iCopied = (int)(iWide / 2) <= iSize ? (int)(iWide / 2) - 1 : iSize - 2;
        memcpy(wsReturn, sWide, iCopied * 2);
        wsReturn[iCopied] = 0;
        if ((int)(iWide / 2) > iSize)
            wsReturn[iCopied + 1] = 0;
    }
    free(sSection); free(sKey); free(sDefault); free(sPath); free(sData); free(sList); free(sWide);
    return iCopied;
}

// Värdets heltal (decimalt eller 0x-hex), standardvärdet om nyckeln saknas eller är tom
int GetPrivateProfileIntW(const WCHAR *wsSection, const WCHAR *wsKey, int iDefault, const WCHAR *wsFile)
{
    WCHAR wsValue[64], wsEmpty[1] = { 0 };
    char *sValue;
    long iValue;
    if (GetPrivateProfileStringW(wsSection, wsKey, wsEmpty, wsValue, 64, wsFile) == 0)
        return iDefault;
    sValue = Narrow(wsValue);
    iValue = strncasecmp(sValue, "0x", 2) == 0 ? strtol(sValue, NULL, 16) : strtol(sValue, NULL, 10);
    free(sValue);
    return (int)iValue;
}

// Ersätter eller lägger till nyckeln; sektionen och filen skapas om de saknas
int WritePrivateProfileStringW(const WCHAR *wsSection, const WCHAR *wsKey, const WCHAR *wsValue, const WCHAR *wsFile)
{
    char *sSection = Narrow(wsSection), *sKey = Narrow(wsKey), *sValue = Narrow(wsValue), *sPath = FilePath(wsFile);
    char *sData = ReadFile(sPath), *p, *pEnd, *pNext, *sLine, *sName, *sEqual;
    char *pInsert = NULL, *pReplace = NULL, *pReplaceEnd = NULL;
    const char *sEol;
    int bInSection = 0;
    FILE *f;

    if (sData == NULL)
        sData = calloc(1, 1);
    sEol = strstr(sData, "\r\n") ? "\r\n" : "\n";
    for (p = sData; *p && pReplace == NULL; p = pNext)
    {
        pEnd = p + strcspn(p, "\r\n");
        pNext = pEnd + (*pEnd == '\r');
        pNext += (*pNext == '\n');
        sLine = strndup(p, pEnd - p);
        sName = Trim(sLine);
        if (*sName == '[')
        {
            sName = SectionName(sName);
            bInSection = sName != NULL && strcasecmp(sName, sSection) == 0;
            if (bInSection)
                pInsert = pNext;
        }
        else if (bInSection && *sName)
        {
            pInsert = pNext;
            if (*sName != ';' && (sEqual = strchr(sName, '=')) != NULL)
            {
                *sEqual = 0;
                if (strcasecmp(Trim(sName), sKey) == 0)
                {
                    pReplace = p;
                    pReplaceEnd = pEnd;
                }
            }
        }
        free(sLine);
    }
    if ((f = fopen(sPath, "wb")) != NULL)
    {
        if (pReplace != NULL)
            fprintf(f, "%.*s%s=%s%s", (int)(pReplace - sData), sData, sKey, sValue, pReplaceEnd);
        else if (pInsert != NULL)
            fprintf(f, "%.*s%s%s=%s%s%s", (int)(pInsert - sData), sData, pInsert[-1] == '\n' ? "" : sEol,
                    sKey, sValue, sEol, pInsert);
        else
            fprintf(f, "%s%s[%s]%s%s=%s%s", sData, (*sData && p[-1] != '\n') ? sEol : "",
                    sSection, sEol, sKey, sValue, sEol);
        fclose(f);
    }
    free(sSection); free(sKey); free(sValue); free(sPath); free(sData);
    return f != NULL;
}

// Sökvägen till det program som körs: den sista .exe-filen på Mono:s kommandorad
int GetModuleFileName(int iModule, char *sFilePath, int iFilePathLength)
{
    char sCommandLine[8192], sFullPath[PATH_MAX] = "", *sArg, *sExe = NULL;
    FILE *f = fopen("/proc/self/cmdline", "rb");
    size_t n = f ? fread(sCommandLine, 1, sizeof(sCommandLine) - 1, f) : 0;
    if (f)
        fclose(f);
    sCommandLine[n] = 0;
    for (sArg = sCommandLine; sArg < sCommandLine + n; sArg += strlen(sArg) + 1)
        if (strlen(sArg) > 4 && strcasecmp(sArg + strlen(sArg) - 4, ".exe") == 0)
            sExe = sArg;
    if (sExe == NULL || realpath(sExe, sFullPath) == NULL)
        sFullPath[0] = 0;
    snprintf(sFilePath, iFilePathLength, "%s", sFullPath);
    return (int)strlen(sFilePath);
}
