/* Stand-in for kernel32's MoveFileEx under Mono. With MOVEFILE_DELAY_UNTIL_REBOOT and no new name
   it queues the path for deletion at reboot, as Windows does in PendingFileRenameOperations: one
   line appended to %windir%/PendingFileRenameOperations.txt (windir unset: /Windows). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* Writes a NUL-terminated UTF-16LE string as UTF-8. */
static void write_utf8(FILE *file, const uint16_t *text)
{
    for (; *text; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c < 0x80)
            fputc(c, file);
        else if (c < 0x800)
            fprintf(file, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(file, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(file, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    if (existing == NULL || newName != NULL || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT))
        return 0;

    const char *windir = getenv("windir");
    char path[4096];
    snprintf(path, sizeof path, "%s/PendingFileRenameOperations.txt", windir && *windir ? windir : "/Windows");
    FILE *file = fopen(path, "a");
    if (file == NULL)
        return 0;
    write_utf8(file, existing);
    fputc('\n', file);
    return fclose(file) == 0;
}
