/* Stand-in support shared by the device stand-ins in stubs/: the port file that describes one
 * simulated dispenser. Not part of any vendor driver. The file is named by the port, relative to
 * the working directory; each non-empty line is one card in the card box, top card first. */
#include <stdio.h>
#include <string.h>

#define MAX_CARDS 256
#define CARD_LEN 512

struct box {
    char cards[MAX_CARDS][CARD_LEN];
    int top;    /* index of the top card still in the box */
    int count;  /* cards loaded */
};

/* Loads the box afresh from the port file. Returns 0, or -1 when there is no such file. */
static int load_box(const char *port, struct box *box)
{
    char line[CARD_LEN];
    FILE *f = fopen(port, "r");
    if (f == NULL)
        return -1;
    box->top = box->count = 0;
    while (box->count < MAX_CARDS && fgets(line, sizeof line, f) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '\0')
            strcpy(box->cards[box->count++], line);
    }
    fclose(f);
    return 0;
}
