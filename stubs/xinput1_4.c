/* Stand-in for xinput1_4.dll, the Windows DLL of the Xbox controller, a device that these machines
 * lack. Mono loads it for xinput1_4.dll as libxinput1_4.so. No pad is connected unless the
 * environment variable XINPUT_STUB_PAD names a file that describes one, read afresh on each call:
 *   slot buttons left_trigger right_trigger left_x left_y right_x right_y
 * The motor speeds sent to that pad are appended, "left right" a line, to that path + ".motors".
 * Build: gcc -shared -fPIC -o libxinput1_4.so xinput1_4.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SUCCESS = 0, DEVICE_NOT_CONNECTED = 1167 };

/* The layouts of XboxController.State and XboxController.Motors. */
typedef struct {
  uint32_t packet_number;
  uint16_t buttons;
  uint8_t left_trigger, right_trigger;
  int16_t left_x, left_y, right_x, right_y;
} State;

typedef struct { uint16_t left, right; } Motors;

/* Fills state from the described pad and returns its slot, or -1 when no pad is described. */
static int described_pad(State *state) {
  const char *path = getenv("XINPUT_STUB_PAD");
  FILE *file = path ? fopen(path, "r") : NULL;
  int slot, buttons, left_trigger, right_trigger, left_x, left_y, right_x, right_y;
  int fields;
  if (!file) return -1;
  fields = fscanf(file, "%d %d %d %d %d %d %d %d", &slot, &buttons, &left_trigger, &right_trigger,
                  &left_x, &left_y, &right_x, &right_y);
  fclose(file);
  if (fields != 8 || slot < 0 || slot > 3) return -1;
  memset(state, 0, sizeof *state);
  state->buttons = (uint16_t)buttons;
  state->left_trigger = (uint8_t)left_trigger;
  state->right_trigger = (uint8_t)right_trigger;
  state->left_x = (int16_t)left_x;
  state->left_y = (int16_t)left_y;
  state->right_x = (int16_t)right_x;
  state->right_y = (int16_t)right_y;
  return slot;
}

uint32_t XInputGetState(uint32_t index, State *state) {
  State pad;
  if (described_pad(&pad) != (int)index) return DEVICE_NOT_CONNECTED;
  *state = pad;
  return SUCCESS;
}

uint32_t XInputSetState(uint32_t index, Motors *motors) {
  State pad;
  char path[4096];
  FILE *file;
  if (described_pad(&pad) != (int)index) return DEVICE_NOT_CONNECTED;
  snprintf(path, sizeof path, "%s.motors", getenv("XINPUT_STUB_PAD"));
  file = fopen(path, "a");
  if (!file) return DEVICE_NOT_CONNECTED;
  fprintf(file, "%u %u\n", motors->left, motors->right);
  fclose(file);
  return SUCCESS;
}
