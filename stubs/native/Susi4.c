/* Stand-in for the Advantech SUSI 4 library (Susi4), which is not served: one GPIO bank of 8 pins
 * (direction, output latch, input levels driven by a test through SusiStubSetInput) and board values
 * (CPU and system temperature set by a test through SusiStubSetValue, running time counted from
 * SusiLibInitialize). Pin ids are bank * 32 + bit; bank ids are 0x10000 + bank, with a bitmask. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define SUSI_STATUS_NOT_INITIALIZED 0xFFFFFFFFu
#define SUSI_STATUS_INITIALIZED     0xFFFFFFFEu
#define SUSI_STATUS_INVALID_PARAMETER 0xFFFFFEFFu
#define SUSI_STATUS_INVALID_DIRECTION 0xFFFFFEFCu
#define SUSI_STATUS_UNSUPPORTED     0xFFFFFCFFu
#define SUSI_STATUS_MORE_DATA       0xFFFFF9FFu
#define SUSI_STATUS_SUCCESS         0

#define GPIO_INPUT_SUPPORT  0
#define GPIO_OUTPUT_SUPPORT 1
#define GPIO_OUTPUT 0
#define GPIO_INPUT  1
#define PINS_MASK 0xFFu                     /* bank 0, bits 0..7 */
#define BANK0 0x10000u
#define NAME_GPIO 0x40000000u
#define ID_RUNNING_TIME 2u                  /* minutes */
#define ID_TEMP_CPU 0x20000u                /* tenths of a kelvin */
#define ID_TEMP_SYSTEM 0x20002u

static int initialized;
static time_t started;
static uint32_t input_dirs = PINS_MASK;     /* every pin starts as an input */
static uint32_t latch, inputs;
static uint32_t temp_cpu = 2981, temp_system = 2981; /* 25.0 C */

/* The bits (of bank 0) that an id and bitmask address; 0 if the id is not a pin or bank here. */
static uint32_t bits_of(uint32_t id, uint32_t mask)
{
    if (id == BANK0)
        return mask & PINS_MASK;
    if (id < 32)
        return (1u << id) & PINS_MASK;
    return 0;
}

/* Levels of the addressed bits, shifted down to bit 0 for a single pin. */
static uint32_t value_of(uint32_t id, uint32_t bits, uint32_t word)
{
    return id == BANK0 ? word & bits : (word & bits) != 0;
}

uint32_t SusiLibInitialize(void)
{
    if (initialized)
        return SUSI_STATUS_INITIALIZED;
    initialized = 1;
    started = time(NULL);
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiGPIOGetCaps(uint32_t id, uint32_t item, uint32_t *value)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    if (id != BANK0) return SUSI_STATUS_UNSUPPORTED;
    if (item != GPIO_INPUT_SUPPORT && item != GPIO_OUTPUT_SUPPORT) return SUSI_STATUS_UNSUPPORTED;
    *value = PINS_MASK;
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiGPIOGetDirection(uint32_t id, uint32_t mask, uint32_t *direction)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    uint32_t bits = bits_of(id, mask);
    if (!bits) return SUSI_STATUS_UNSUPPORTED;
    *direction = value_of(id, bits, input_dirs);
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiGPIOSetDirection(uint32_t id, uint32_t mask, uint32_t direction)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    uint32_t bits = bits_of(id, mask);
    if (!bits) return SUSI_STATUS_UNSUPPORTED;
    if (id == BANK0)
        input_dirs = (input_dirs & ~bits) | (direction & bits);
    else if (direction == GPIO_INPUT)
        input_dirs |= bits;
    else if (direction == GPIO_OUTPUT)
        input_dirs &= ~bits;
    else
        return SUSI_STATUS_INVALID_PARAMETER;
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiGPIOGetLevel(uint32_t id, uint32_t mask, uint32_t *level)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    uint32_t bits = bits_of(id, mask);
    if (!bits) return SUSI_STATUS_UNSUPPORTED;
    *level = value_of(id, bits, (latch & ~input_dirs) | (inputs & input_dirs));
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiGPIOSetLevel(uint32_t id, uint32_t mask, uint32_t level)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    uint32_t bits = bits_of(id, mask);
    if (!bits) return SUSI_STATUS_UNSUPPORTED;
    if (bits & input_dirs) return SUSI_STATUS_INVALID_DIRECTION;
    uint32_t word = id == BANK0 ? level : (level ? bits : 0);
    latch = (latch & ~bits) | (word & bits);
    return SUSI_STATUS_SUCCESS;
}

uint32_t SusiBoardGetValue(uint32_t id, uint32_t *value)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    switch (id) {
    case ID_RUNNING_TIME: *value = (uint32_t)((time(NULL) - started) / 60); break;
    case ID_TEMP_CPU: *value = temp_cpu; break;
    case ID_TEMP_SYSTEM: *value = temp_system; break;
    default: return SUSI_STATUS_UNSUPPORTED;
    }
    return SUSI_STATUS_SUCCESS;
}

/* Names of the GPIO pins ("GPIO0".."GPIO7"); len is the buffer size in, the length needed out. */
uint32_t SusiBoardGetStringA(uint32_t id, char *buffer, uint32_t *len)
{
    if (!initialized) return SUSI_STATUS_NOT_INITIALIZED;
    if ((id & 0xF0000000u) != NAME_GPIO || !bits_of(id & ~NAME_GPIO, 1)) return SUSI_STATUS_UNSUPPORTED;
    char name[16];
    uint32_t need = (uint32_t)snprintf(name, sizeof name, "GPIO%u", id & ~NAME_GPIO) + 1;
    if (buffer == NULL || *len < need) {
        *len = need;
        return SUSI_STATUS_MORE_DATA;
    }
    memcpy(buffer, name, need);
    *len = need;
    return SUSI_STATUS_SUCCESS;
}

/* ---- The board's terminals and sensors, for a test ---- */

void SusiStubSetInput(uint32_t pin, uint32_t level)
{
    uint32_t bit = bits_of(pin, 1);
    inputs = level ? inputs | bit : inputs & ~bit;
}

uint32_t SusiStubSetValue(uint32_t id, uint32_t value)
{
    if (id == ID_TEMP_CPU) temp_cpu = value;
    else if (id == ID_TEMP_SYSTEM) temp_system = value;
    else return SUSI_STATUS_UNSUPPORTED;
    return SUSI_STATUS_SUCCESS;
}
