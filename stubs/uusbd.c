/*
 * uusbd ドライバ、そのパイプハンドルに対する kernel32 の ReadFile/WriteFile、
 * そして iMCs04 ボードの代役 (スタブ) です。本物のドライバとボードの無い機械で
 * UUSBD.cs の DllImport を満たし、ライブラリのコードを動かすためだけのものです。
 *
 * つながっているボードは環境変数 UUSBD_STUB_IDS (例 "1,4") の ID で決まります。
 * 各ボードは書かれた目標デューティを AD 入力に返します (出力を入力へ配線した状態)。
 * ReadFile/WriteFile はパイプハンドルだけを通してボードに届くので、このファイルは
 * libuusbd.so と libkernel32.so の二つの名前でビルドできます。
 */
#include <stdlib.h>
#include <string.h>

#define INVALID ((void *)-1)
#define MAX_BOARDS 32
#define MAX_PIPES 8
#define VENDOR_ID 0xff8
#define PRODUCT_ID 32
#define PIPE_EP_OUT 1
#define PIPE_EP_IN 2

typedef struct board board;
typedef struct { board *b; int num; int open; } pipe_t;
struct board { int id; int open; unsigned short time; unsigned short duty[4]; pipe_t pipes[MAX_PIPES]; };

static board boards[MAX_BOARDS];
static int count = -1;

/* まだ開いていない最初のボードを開く。match が偽なら該当なし */
static void *open_next(int match)
{
  if (count < 0) {
    const char *ids = getenv("UUSBD_STUB_IDS");
    char *end;
    count = 0;
    while (ids && *ids && count < MAX_BOARDS) {
      boards[count++].id = (int)strtol(ids, &end, 10);
      ids = *end == ',' ? end + 1 : end;
    }
  }
  for (int i = 0; match && i < count; i++) {
    if (!boards[i].open) {
      boards[i].open = 1;
      return &boards[i];
    }
  }
  return INVALID;
}

static board *open_board(void *husb)
{
  board *b = husb;
  return b && husb != INVALID && b->open ? b : NULL;
}

/* 開いているパイプ (num が負ならどの番号でも) */
static pipe_t *open_pipe(void *handle, int num)
{
  pipe_t *p = handle;
  return p && handle != INVALID && p->open && (num < 0 || p->num == num) ? p : NULL;
}

void *Uusbd_Open(void)
{
  return open_next(1);
}

void *Uusbd_Open_mask(unsigned flag, unsigned char cls, unsigned char sub,
                      unsigned short vendor, unsigned short product, unsigned char bcd)
{
  return open_next((!(flag & (1 << 2)) || vendor == VENDOR_ID) && (!(flag & (1 << 3)) || product == PRODUCT_ID));
}

void Uusbd_Close(void *husb)
{
  board *b = open_board(husb);
  if (b) {
    b->open = 0;
    for (int i = 0; i < MAX_PIPES; i++)
      b->pipes[i].open = 0;
  }
}

unsigned Uusbd_Check(void *husb)
{
  return open_board(husb) ? 0 : 1;
}

int Uusbd_ResetDevice(void *husb)
{
  return open_board(husb) != NULL;
}

void *Uusbd_OpenPipe(void *husb, unsigned char interface_num, unsigned char pipe_num)
{
  board *b = open_board(husb);
  if (!b || pipe_num >= MAX_PIPES)
    return INVALID;
  b->pipes[pipe_num] = (pipe_t){ b, pipe_num, 1 };
  return &b->pipes[pipe_num];
}

int Uusbd_AbortPipe(void *handle)
{
  pipe_t *p = open_pipe(handle, -1);
  if (!p)
    return 0;
  p->open = 0;
  return 1;
}

int Uusbd_ResetPipe(void *handle)
{
  return open_pipe(handle, -1) != NULL;
}

/* 目標デューティのパケット: CN101..CN104 がバイト 0～7 のリトルエンディアン */
int WriteFile(void *handle, void *buf, int n, int *written, int overlapped)
{
  pipe_t *p = open_pipe(handle, PIPE_EP_OUT);
  unsigned char *d = buf;
  if (!p || n < 8)
    return 0;
  for (int i = 0; i < 4; i++)
    p->b->duty[i] = d[i * 2] | d[i * 2 + 1] << 8;
  *written = n;
  return 1;
}

/* ステータスのパケット: 時刻、ID、最後に書かれたデューティを AD 値として、残りは 0 */
int ReadFile(void *handle, void *buf, int n, int *read, int overlapped)
{
  pipe_t *p = open_pipe(handle, PIPE_EP_IN);
  unsigned short words[6];
  unsigned char packet[64] = { 0 };
  if (!p)
    return 0;
  words[0] = ++p->b->time;
  words[1] = (unsigned short)p->b->id;
  memcpy(&words[2], p->b->duty, sizeof p->b->duty);
  for (int i = 0; i < 6; i++) {
    packet[i * 2] = words[i] & 0xff;
    packet[i * 2 + 1] = words[i] >> 8;
  }
  *read = n < 64 ? n : 64;
  memcpy(buf, packet, *read);
  return 1;
}
