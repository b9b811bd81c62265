/* Device stand-in for the CRT-571 card dispenser driver CRT_571.dll, written from how SendCard
 * calls it; it is not the vendor's driver. It simulates one dispenser whose card box is read from
 * the port file (see port.h). Built as CRT_571.dll.so by stubs.targets.
 *
 * Replies to ExecuteCommand: 'P' on success; 'N' with St1 St2 as a code:
 *   "10"  a move or an issue with no card at the RF position and an empty box
 *   "99"  a command this stand-in does not know */
#include "port.h"

static int rf_card;  /* a card is at the RF position */

unsigned int CommOpenWithBaut(const char *port, unsigned int baudrate)
{
    unsigned int opened_handle = open_box(port);
    if (opened_handle != 0)
        rf_card = 0;
    return opened_handle;
}

static int refuse(unsigned char *reply_type, unsigned char *st1, unsigned char *st2, const char *code)
{
    *reply_type = 'N';
    *st1 = (unsigned char)code[0];
    *st2 = (unsigned char)code[1];
    return 0;
}

int ExecuteCommand(unsigned int com_handle, unsigned char addr, unsigned char cm, unsigned char pm,
                   unsigned short tx_len, unsigned char *tx_data, unsigned char *reply_type,
                   unsigned char *st0, unsigned char *st1, unsigned char *st2,
                   unsigned short *rx_len, unsigned char *rx_data)
{
    if (!is_open(com_handle))
        return 1;
    if ((cm == '0' && pm == '0') || (cm == '3' && (pm == '0' || pm == '1'))) {
        *reply_type = 'P';
        return 0;
    }
    if (cm != '2' || (pm != '2' && pm != '0'))
        return refuse(reply_type, st1, st2, "99");
    if (!rf_card) {
        if (box.top == box.count)
            return refuse(reply_type, st1, st2, "10");
        box.top++;
        rf_card = 1;
    }
    if (pm == '0')
        rf_card = 0;  /* the card leaves through the gate */
    *reply_type = 'P';
    return 0;
}
