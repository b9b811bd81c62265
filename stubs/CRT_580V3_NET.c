/* Device stand-in for the CRT-580 card dispenser driver CRT_580V3_NET.dll, with its magnetic
 * reader, written from how SendCard580 calls it; it is not the vendor's driver. It simulates one
 * dispenser whose card box is read from the port file (see port.h); a card line holds its three
 * magnetic tracks separated by '|'. Built as CRT_580V3_NET.dll.so by stubs.targets.
 * Positions: '0' card box, '1' reader, '3' exit gate, '5' reject bin. */
#include "port.h"

#define SEPARATOR 0x1F
#define CLOSING 0x03

static const char *reader;  /* the card in the reader, or NULL */

unsigned int CommOpenWithBaut(const char *port, unsigned char baud_option)
{
    unsigned int opened_handle = open_box(port);
    if (opened_handle != 0)
        reader = NULL;
    return opened_handle;
}

int CRT580_Reset(unsigned int com_handle, unsigned char addr_h, unsigned char addr_l, unsigned char eject)
{
    return is_open(com_handle) ? 0 : -1;
}

int CRT580_CardSetting(unsigned int com_handle, unsigned char addr_h, unsigned char addr_l,
                       unsigned char card_in, unsigned char stop_position)
{
    return is_open(com_handle) ? 0 : -1;
}

/* Returns 0 when the card moves, 1 when the command can't be executed. */
int CRT580_MovePosition(unsigned int com_handle, unsigned char addr_h, unsigned char addr_l,
                        unsigned char to, unsigned char from)
{
    const char *card = NULL;
    if (!is_open(com_handle))
        return -1;
    if (from == '0' && box.top < box.count)
        card = box.cards[box.top];
    else if (from == '1')
        card = reader;
    if (card == NULL || (to == '1' && reader != NULL) || (to != '1' && to != '3' && to != '5'))
        return 1;
    if (from == '0')
        box.top++;
    else
        reader = NULL;
    if (to == '1')
        reader = card;  /* a card moved to '3' or '5' leaves the device */
    return 0;
}

/* Answers all three tracks of the card in the reader: for each, the separator, then 'Y' and the
 * track's characters or 'N' alone for an empty track; one closing byte ends the reply. */
int MC_UploadTrack(unsigned int com_handle, unsigned char addr_h, unsigned char addr_l,
                   unsigned char mode, unsigned char track, unsigned char *data, unsigned short *len)
{
    const char *p;
    unsigned short n = 0;
    int t;
    if (!is_open(com_handle))
        return -1;
    if (reader == NULL)
        return 1;
    p = reader;
    for (t = 0; t < 3; t++) {
        size_t track_len = strcspn(p, "|");
        data[n++] = SEPARATOR;
        data[n++] = track_len > 0 ? 'Y' : 'N';
        memcpy(data + n, p, track_len);
        n += track_len;
        p += track_len;
        if (*p == '|')
            p++;
    }
    data[n++] = CLOSING;
    *len = n;
    return 0;
}
