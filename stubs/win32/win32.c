/*
 * Substituto (stand-in), fora do Windows, das funções de user32.dll e kernel32.dll que o
 * DorvoLin chama: a janela em foco, o processo dono dela e o Ctrl direito (VozLocal), e a
 * memória da máquina (Entrada). Lê o X (Xlib e X-Resource) e o sysinfo(2) do Linux.
 * O Mono chega aqui pelos <dllmap> de DorvoLin.exe.config.
 */
#include <stdint.h>
#include <sys/sysinfo.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>

/* MEMORYSTATUSEX, como a classe Memoria de Entrada.cs */
typedef struct
{
    uint32_t tamanho, carga;
    uint64_t total, livre, totalPag, livrePag, totalVirt, livreVirt, livreExt;
} Memoria;

static Display *tela;

static Display *Tela(void)
{
    if (!tela) tela = XOpenDisplay(NULL);
    return tela;
}

int GlobalMemoryStatusEx(Memoria *m)
{
    struct sysinfo s;
    if (sysinfo(&s) != 0) return 0;
    m->total = (uint64_t)s.totalram * s.mem_unit;
    m->livre = (uint64_t)s.freeram * s.mem_unit;
    m->totalPag = m->total + (uint64_t)s.totalswap * s.mem_unit;
    m->livrePag = m->livre + (uint64_t)s.freeswap * s.mem_unit;
    m->totalVirt = m->totalPag;
    m->livreVirt = m->livrePag;
    m->livreExt = 0;
    m->carga = m->total ? (uint32_t)(100 - m->livre * 100 / m->total) : 0;
    return 1;
}

/* A janela com o foco do teclado; sem gerenciador de janelas, a de cima sob o ponteiro. */
void *GetForegroundWindow(void)
{
    Display *d = Tela();
    Window w = None, raiz, filha = None;
    int revert, rx, ry, x, y;
    unsigned int mascara;
    if (!d) return 0;
    XGetInputFocus(d, &w, &revert);
    if (w == None || w == PointerRoot)
    {
        XQueryPointer(d, DefaultRootWindow(d), &raiz, &filha, &rx, &ry, &x, &y, &mascara);
        w = filha;
    }
    return (void *)(uintptr_t)w;
}

/* O pid do cliente X dono da janela (X-Resource); a thread não existe aqui e vale 1. */
uint32_t GetWindowThreadProcessId(void *janela, uint32_t *pid)
{
    Display *d = Tela();
    XResClientIdSpec pedido;
    XResClientIdValue *valores = NULL;
    long n = 0, i;
    *pid = 0;
    if (!d || !janela) return 0;
    pedido.client = (XID)(uintptr_t)janela;
    pedido.mask = XRES_CLIENT_ID_PID_MASK;
    if (XResQueryClientIds(d, 1, &pedido, &n, &valores) != Success) return 0;
    for (i = 0; i < n && *pid == 0; i++)
    {
        pid_t p = XResGetClientPid(&valores[i]);
        if (p > 0) *pid = (uint32_t)p;
    }
    XResClientIdsDestroy(n, valores);
    return *pid ? 1 : 0;
}

/* Só o Ctrl direito (VK_RCONTROL, 0xA3): apertado agora, bit 0x8000. */
short GetAsyncKeyState(int vk)
{
    Display *d = Tela();
    char mapa[32];
    KeyCode k;
    if (vk != 0xA3 || !d) return 0;
    k = XKeysymToKeycode(d, XK_Control_R);
    if (!k) return 0;
    XQueryKeymap(d, mapa);
    return (mapa[k / 8] & (1 << (k % 8))) ? (short)0x8000 : 0;
}
