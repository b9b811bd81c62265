/* Stand-in support shared by the device stand-ins in stubs/: the port of one simulated dispenser,
 * its handle and the port file that describes it. Not part of any vendor driver. The file is named
 * by the port, relative to the working directory; each non-empty line is one card in the card box,
 * top card first. */
#include <stdio.h>
#include <string.h>

#define MAX_CARDS 256
#define CARD_LEN 512

struct box {
    char cards[MAX_CARDS][CARD_LEN];
    int top;    /* index of the top card still in the box */
    int count;  /* cards loaded */
};

static struct box box;
static unsigned int handle;  /* the open device's handle, 0 when none is open */
static unsigned int opened;  /* handles given out so far */

/* Loads the box afresh from the port file. Returns a new handle, or 0 when there is no such file. */
static unsigned int open_box(const char *port)
{
    char line[CARD_LEN];
    FILE *f = fopen(port, "r");
    if (f == NULL)
        return 0;
    box.top = box.count = 0;
    while (box.count < MAX_CARDS && fgets(line, sizeof line, f) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] != '\0')
            strcpy(box.cards[box.count++], line);
    }
    fclose(f);
    return handle = ++opened;
}

static int is_open(unsigned int com_handle)
{
    return handle != 0 && com_handle == handle;
}

int CommClose(unsigned int com_handle)
{
    handle = 0;
    return 0;
}
