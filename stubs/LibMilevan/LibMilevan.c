/*
 * Stand-in for the device's native library LibMilevan.dll, which is the maker's and can't be had.
 * It keeps the fan duty and LED state in memory, reports the fan speed from the last duty on the
 * device's scale (duty 0..184 against a top speed of 7200 rpm) and logs each call through the
 * callback given to SetLogFunc. Built by the tests with gcc into a shared object named
 * LibMilevan.dll, which .NET's probing finds on Linux.
 */
#include <stdio.h>

typedef void (*LogFunc)(const char *msg);

static LogFunc log_func;
static unsigned char fan_duty;
static int fan_auto = 1;
static int led_on[8];

static void log_msg(const char *msg)
{
    if (log_func)
        log_func(msg);
}

void SetLogFunc(LogFunc callback)
{
    log_func = callback;
}

void OlsInit(void)
{
    log_msg("LibMilevan: OlsInit");
}

void OlsFree(void)
{
    log_msg("LibMilevan: OlsFree");
}

void SetFanSpeedMilevan(unsigned char duty)
{
    char msg[64];
    fan_duty = duty > 184 ? 184 : duty;
    fan_auto = 0;
    snprintf(msg, sizeof msg, "LibMilevan: fan duty %d", fan_duty);
    log_msg(msg);
}

int ReadFanSpeedMilevan(void)
{
    return fan_duty * 7200 / 184;
}

void SetFanSpeedAutoMilevan(void)
{
    fan_auto = 1;
    log_msg("LibMilevan: fan automatic");
}

void LedOff(int led)
{
    char msg[64];
    if (led >= 0 && led < 8)
        led_on[led] = 0;
    snprintf(msg, sizeof msg, "LibMilevan: LED %d off", led);
    log_msg(msg);
}
