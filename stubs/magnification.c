/*
 * Stand-in for Windows' Magnification.dll, built as libMagnification.so so that Mono finds it for
 * MainForm's DllImport. It is not the Windows API: it keeps one full-screen colour effect (the 25
 * floats as passed, identity at start) that MagGetFullscreenColorEffect returns and
 * MagSetFullscreenColorEffect replaces, and writes each effect it is given to standard error.
 */
#include <stdio.h>
#include <string.h>

static float effect[25] = { 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 };
static int initialized;

int MagInitialize(void) { initialized = 1; return 1; }
int MagUninitialize(void) { initialized = 0; return 1; }

int MagGetFullscreenColorEffect(float *matrix)
{
    if (!initialized) return 0;
    memcpy(matrix, effect, sizeof effect);
    return 1;
}

int MagSetFullscreenColorEffect(const float *matrix)
{
    if (!initialized) return 0;
    memcpy(effect, matrix, sizeof effect);
    fprintf(stderr, "Magnification stand-in: effect");
    for (int i = 0; i < 25; i++) fprintf(stderr, "%s%.4f", i % 5 ? " " : (i ? " | " : " "), effect[i]);
    fprintf(stderr, "\n");
    return 1;
}
