/*
 * Stand-in for Windows: the few KERNEL32.dll and msvcrt.dll functions that the
 * module calls and Linux lacks. Program.dll.config maps both libraries here;
 * malloc, free and memmove come from the C library through this one.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

#define POINTER_SCRAMBLE ((uintptr_t)0x5a3c96e1f00d7b25ULL)

void *EncodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ POINTER_SCRAMBLE);
}

void *DecodePointer(void *ptr)
{
    return (void *)((uintptr_t)ptr ^ POINTER_SCRAMBLE);
}

unsigned int GetLastError(void)
{
    return (unsigned int)errno;
}

int *_errno(void)
{
    return &errno;
}

void _invalid_parameter_noinfo(void)
{
}

void _cexit(void)
{
    fflush(NULL);
}

/* A module handle points to its resource table: entries of this header and
   size bytes each, one after the other, ended by an entry of type 0. */
typedef struct
{
    uint32_t type;
    uint32_t name;
    uint32_t size;
} resource_entry;

void *FindResourceW(void *module, const uint16_t *name, const uint16_t *type)
{
    const unsigned char *p = module;
    while (p != NULL && ((const resource_entry *)p)->type != 0)
    {
        const resource_entry *entry = (const resource_entry *)p;
        if (entry->type == (uintptr_t)type && entry->name == (uintptr_t)name)
        {
            return (void *)entry;
        }
        p += sizeof(resource_entry) + entry->size;
    }
    return NULL;
}

void *LoadResource(void *module, void *resource)
{
    return resource == NULL ? NULL : (unsigned char *)resource + sizeof(resource_entry);
}

void *LockResource(void *data)
{
    return data;
}

uint32_t SizeofResource(void *module, void *resource)
{
    return resource == NULL ? 0 : ((const resource_entry *)resource)->size;
}
