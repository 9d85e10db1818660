/*
 * Stand-in for Windows CE's coredll.dll, the device this library runs on: only the calls that src/
 * reaches, on libgdiplus. An HDC here is a GDI+ graphics pointer, so Graphics.FromHdc draws on it.
 * TrackPopupMenuEx has each entry measured and drawn through the message window, takes the user's
 * taps from COREDLL_TAPS ("x,y x,y ...") and writes the screen to the PNG that COREDLL_SCREEN names.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The GDI+ flat API of libgdiplus, which ships no header of its own. */
typedef struct { float x, y, width, height; } RECTF;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } CLSID;
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipMeasureString(void *graphics, const uint16_t *text, int length, void *font, const RECTF *layout,
                      void *format, RECTF *box, int *fitted, int *lines);
int GdipGraphicsClear(void *graphics, uint32_t argb);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipSaveImageToFile(void *image, const uint16_t *file, const CLSID *encoder, void *parameters);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

#define PIXEL_FORMAT_32BPP_ARGB 0x26200A
static const CLSID PNG_ENCODER = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };

#define WM_DRAWITEM    0x002B
#define WM_MEASUREITEM 0x002C
#define MF_POPUP       0x0010
#define MF_SEPARATOR   0x0800
#define ODT_MENU       1
#define ODA_DRAWENTIRE 1
#define ODS_SELECTED   1

/* Field for field as in src/Native.cs. */
typedef struct { int x, y; } POINT;
typedef struct { int width, height; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int ctlType, ctlID, itemID, itemWidth, itemHeight, itemData; } MEASUREITEMSTRUCT;
typedef struct {
	int ctlType, ctlID, itemID, itemAction, itemState;
	void *hwndItem, *hDC;
	RECT rcItem;
	int itemData;
} DRAWITEMSTRUCT;

typedef intptr_t (*WNDPROC)(void *hwnd, int msg, void *wParam, void *lParam);

/* ---- menus: a handle is the position in this table plus one; handles are never reused ---- */
typedef struct { int flags, id, data, top, height; } ENTRY;
typedef struct { ENTRY *entries; int count; } MENU;
static MENU *menus;
static int menuCount;

static MENU *menu_of(void *hMenu)
{
	intptr_t handle = (intptr_t)hMenu;
	return handle > 0 && handle <= menuCount ? &menus[handle - 1] : NULL;
}

void *CreatePopupMenu(void)
{
	menus = realloc(menus, (menuCount + 1) * sizeof(MENU));
	menus[menuCount].entries = NULL;
	menus[menuCount].count = 0;
	return (void *)(intptr_t)++menuCount;
}

int AppendMenu(void *hMenu, int flags, int id, int data)
{
	MENU *menu = menu_of(hMenu);
	if (!menu) return 0;
	menu->entries = realloc(menu->entries, (menu->count + 1) * sizeof(ENTRY));
	menu->entries[menu->count++] = (ENTRY){ flags, id, data, 0, 0 };
	return 1;
}

static void destroy_menu(MENU *menu)
{
	for (int i = 0; i < menu->count; i++)
		if (menu->entries[i].flags & MF_POPUP) {
			MENU *child = menu_of((void *)(intptr_t)menu->entries[i].id);
			if (child) destroy_menu(child);
		}
	free(menu->entries);
	menu->entries = NULL;
	menu->count = 0;
}

int DestroyMenu(void *hMenu)
{
	MENU *menu = menu_of(hMenu);
	if (!menu) return 0;
	destroy_menu(menu);
	return 1;
}

/* ---- text: a memory DC is a 1x1 bitmap's graphics with the font selected into it ---- */
typedef struct { void *bitmap, *graphics, *font; } MEMORYDC;

/* UTF-8, as Mono passes strings, to the UTF-16 that GDI+ takes; returns the length in code units. */
static int to_utf16(const char *text, uint16_t *out)
{
	const unsigned char *s = (const unsigned char *)text;
	int n = 0;
	while (*s) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) {
			out[n++] = 0xD800 | ((c - 0x10000) >> 10);
			c = 0xDC00 | ((c - 0x10000) & 0x3FF);
		}
		out[n++] = c;
	}
	out[n] = 0;
	return n;
}

void *CreateCompatibleDC(void *hdc)
{
	MEMORYDC *dc = calloc(1, sizeof(MEMORYDC));
	GdipCreateBitmapFromScan0(1, 1, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &dc->bitmap);
	GdipGetImageGraphicsContext(dc->bitmap, &dc->graphics);
	return dc;
}

void *SelectObject(void *hdc, void *object)
{
	MEMORYDC *dc = hdc;
	void *old = dc->font;
	dc->font = object;
	return old;
}

/* A font handle is the GDI+ font of its Font (Font.ToHfont under Mono), which that Font frees. */
void *DeleteObject(void *object)
{
	return (void *)1;
}

int DeleteDC(void *hdc)
{
	MEMORYDC *dc = hdc;
	GdipDeleteGraphics(dc->graphics);
	GdipDisposeImage(dc->bitmap);
	free(dc);
	return 1;
}

static float text_width(MEMORYDC *dc, const uint16_t *text, int length, float *height)
{
	RECTF layout = { 0, 0, 0, 0 }, box = { 0, 0, 0, 0 };
	GdipMeasureString(dc->graphics, text, length, dc->font, &layout, NULL, &box, NULL, NULL);
	if (height) *height = box.height;
	return box.width;
}

/* The size is that of the whole text; nMaxExtent only limits the count of characters that fit. */
int GetTextExtentExPoint(void *hdc, const char *text, int count, int maxExtent, int *fit, int *dx, SIZE *size)
{
	uint16_t *wide = malloc((strlen(text) + 1) * sizeof(uint16_t));
	int length = to_utf16(text, wide);
	float height;
	size->width = (int)ceilf(text_width(hdc, wide, length, &height));
	size->height = (int)ceilf(height);
	for (*fit = 0; *fit < length && text_width(hdc, wide, *fit + 1, NULL) <= maxExtent; ++*fit) {}
	free(wide);
	return 1;
}

/* ---- the screen and the user ---- */
static POINT next_tap(const char **taps, int *found)
{
	POINT tap = { 0, 0 };
	int used = 0;
	*found = *taps && sscanf(*taps, " %d,%d%n", &tap.x, &tap.y, &used) == 2;
	if (*found) *taps += used;
	return tap;
}

int GetCursorPos(POINT *point)
{
	const char *taps = getenv("COREDLL_TAPS");
	int found;
	*point = next_tap(&taps, &found);
	return 1;
}

/* An open menu: where it stands, its size, its surface (whose graphics is the hDC) and its selection. */
typedef struct { void *hMenu; int x, y, width, height, selected; void *bitmap, *graphics; } OPENMENU;

static void draw_entry(OPENMENU *open, int index, int state, void *hwnd)
{
	ENTRY *entry = &menu_of(open->hMenu)->entries[index];
	DRAWITEMSTRUCT dis = { ODT_MENU, 0, entry->id, ODA_DRAWENTIRE, state, open->hMenu, open->graphics,
	                       { 0, entry->top, open->width, entry->top + entry->height }, entry->data };
	((WNDPROC)hwnd)(hwnd, WM_DRAWITEM, NULL, &dis);
}

/* Measures the entries, stacks them down from (x, y) and draws them. The surface is never freed: its
 * hDC may be kept by the window for the life of the process. */
static void open_menu(OPENMENU *open, void *hMenu, int x, int y, void *hwnd)
{
	MENU *menu = menu_of(hMenu);
	*open = (OPENMENU){ hMenu, x, y, 0, 0, -1, NULL, NULL };
	for (int i = 0; i < menu->count; i++) {
		ENTRY *entry = &menu->entries[i];
		MEASUREITEMSTRUCT mis = { ODT_MENU, 0, entry->id, 0, 0, entry->data };
		((WNDPROC)hwnd)(hwnd, WM_MEASUREITEM, NULL, &mis);
		entry->top = open->height;
		entry->height = mis.itemHeight;
		open->height += mis.itemHeight;
		if (mis.itemWidth > open->width) open->width = mis.itemWidth;
	}
	GdipCreateBitmapFromScan0(open->width > 0 ? open->width : 1, open->height > 0 ? open->height : 1, 0,
	                          PIXEL_FORMAT_32BPP_ARGB, NULL, &open->bitmap);
	GdipGetImageGraphicsContext(open->bitmap, &open->graphics);
	for (int i = 0; i < menu->count; i++) draw_entry(open, i, 0, hwnd);
}

static void write_screen(OPENMENU *open, int depth)
{
	const char *path = getenv("COREDLL_SCREEN");
	if (!path || !*path) return;
	int width = 1, height = 1;
	for (int i = 0; i < depth; i++) {
		if (open[i].x + open[i].width > width) width = open[i].x + open[i].width;
		if (open[i].y + open[i].height > height) height = open[i].y + open[i].height;
	}
	void *screen, *graphics;
	GdipCreateBitmapFromScan0(width, height, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &screen);
	GdipGetImageGraphicsContext(screen, &graphics);
	GdipGraphicsClear(graphics, 0xFFFFFFFF);
	for (int i = 0; i < depth; i++) GdipDrawImageI(graphics, open[i].bitmap, open[i].x, open[i].y);
	uint16_t *file = malloc((strlen(path) + 1) * sizeof(uint16_t));
	to_utf16(path, file);
	GdipSaveImageToFile(screen, file, &PNG_ENCODER, NULL);
	free(file);
	GdipDeleteGraphics(graphics);
	GdipDisposeImage(screen);
}

#define MAX_DEPTH 32

/* Returns the id of the tapped entry, or 0 when a tap lands outside every open menu or none is left. */
int TrackPopupMenuEx(void *hMenu, int flags, int x, int y, void *hwnd, void *params)
{
	OPENMENU open[MAX_DEPTH];
	int depth = 1, result = 0, found;
	const char *taps = getenv("COREDLL_TAPS");
	open_menu(&open[0], hMenu, x, y, hwnd);
	for (POINT tap = next_tap(&taps, &found); found; tap = next_tap(&taps, &found)) {
		int level = depth - 1;
		while (level >= 0 && !(tap.x >= open[level].x && tap.x < open[level].x + open[level].width &&
		                       tap.y >= open[level].y && tap.y < open[level].y + open[level].height))
			level--;
		if (level < 0) break;
		depth = level + 1;
		OPENMENU *menu = &open[level];
		ENTRY *entries = menu_of(menu->hMenu)->entries;
		int index = 0;
		while (tap.y - menu->y >= entries[index].top + entries[index].height) index++;
		if (entries[index].flags & MF_SEPARATOR) continue;
		if (menu->selected >= 0 && menu->selected != index) draw_entry(menu, menu->selected, 0, hwnd);
		menu->selected = index;
		draw_entry(menu, index, ODS_SELECTED, hwnd);
		if (!(entries[index].flags & MF_POPUP)) {
			result = entries[index].id;
			break;
		}
		if (depth < MAX_DEPTH)
			open_menu(&open[depth++], (void *)(intptr_t)entries[index].id,
			          menu->x + menu->width, menu->y + entries[index].top, hwnd);
	}
	write_screen(open, depth);
	return result;
}
