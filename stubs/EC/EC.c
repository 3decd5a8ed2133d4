/*
 * Stand-in for EC.dll, the vendor's native embedded-controller driver, with only the entries
 * that the project's code calls; built with gcc into libEC.so. Its device is the text file named
 * by EC_DEVICE: a line "chip 0xNN", then a line per battery register: the SMBus command in hex and
 * either a 16-bit word in hex ("0x1B 0x4A6F") or text ("0x20 SMP").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NPCE781 0x01
#define NPCE791 0x02
#define NPCE885 0x03
#define NPCE985 0x10
#define ITE8587 0x20

#define SMS_PRO 0x18
#define SMS_DATA0 0x1C
#define SMB_PRO 0x00
#define SMB_DATA0 0x04
#define BLOCK_LENGTH 32
#define READ_BLOCK_PROTOCOL 0x0B

static unsigned char chip = 0xFF;
static unsigned short words[256];
static char texts[256][BLOCK_LENGTH + 1];
static unsigned char ec_ram[256];
static unsigned char smb_ram[256];

int EnableDriver(void)
{
    const char *path = getenv("EC_DEVICE");
    FILE *device = path ? fopen(path, "r") : NULL;
    char line[256], value[128], *end;
    unsigned int number;

    if (!device)
        return 0;
    while (fgets(line, sizeof line, device))
    {
        if (sscanf(line, "chip %x", &number) == 1)
            chip = number;
        else if (sscanf(line, "%x %127[^\r\n]", &number, value) == 2 && number < 256)
        {
            unsigned long word = strtoul(value, &end, 16);
            if (strncmp(value, "0x", 2) == 0 && *end == '\0')
                words[number] = word;
            else
                snprintf(texts[number], sizeof texts[number], "%.*s", BLOCK_LENGTH, value);
        }
    }
    fclose(device);
    return 1;
}

int DisableDriver(void)
{
    return 1;
}

unsigned char rdECChip(void)
{
    return chip;
}

unsigned short rdBatData(unsigned char cmd)
{
    return words[cmd];
}

/* Puts the text register in the chip's mailbox, sets its protocol byte and returns its length. */
unsigned char rdBatStr(unsigned char cmd)
{
    size_t length = strlen(texts[cmd]);

    switch (chip)
    {
    case NPCE791:
    case NPCE885:
        memcpy(ec_ram + SMS_DATA0, texts[cmd], length);
        ec_ram[SMS_PRO] = READ_BLOCK_PROTOCOL;
        break;
    case NPCE781:
    case NPCE985:
    case ITE8587:
        memcpy(smb_ram + SMB_DATA0, texts[cmd], length);
        smb_ram[SMB_PRO] = READ_BLOCK_PROTOCOL;
        break;
    }
    return length;
}

unsigned char rdECRAM(unsigned char addr)
{
    return ec_ram[addr];
}

void wrECRAM(unsigned char addr, unsigned char data)
{
    ec_ram[addr] = data;
}

unsigned char rdSMBRAM(unsigned char addr)
{
    return smb_ram[addr];
}

void wrSMBRAM(unsigned char addr, unsigned char data)
{
    smb_ram[addr] = data;
}
