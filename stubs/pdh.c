/* Stand-in for Windows' pdh.dll, built as libpdh.so beside the exe, where Mono finds it when asked
   for pdh.dll. It holds only the two functions the monitor calls. Names come from the Counter value
   of the registry's Perflib\CurrentLanguage key, read from Mono's registry store under
   MONO_REGISTRY_PATH. Mono hands strings and StringBuilder buffers over as UTF-8. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PDH_MORE_DATA 0x800007D2u
#define PDH_INVALID_ARGUMENT 0xC0000BBDu
#define PDH_INSUFFICIENT_BUFFER 0xC0000BC2u
#define PDH_CANNOT_READ_NAME_STRINGS 0xC0000BC8u

static char *text;
static char **strings;

// turns the XML escapes that Mono writes back into their characters, in place
static void unescape(char *s) {
	static const char *escapes[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
	static const char plain[] = "&<>\"'";
	char *d = s;
	int i;
	while(*s) {
		for(i = 0; i < 5 && strncmp(s, escapes[i], strlen(escapes[i])); i++);
		if(i < 5) {
			*d++ = plain[i];
			s += strlen(escapes[i]);
		}else{
			*d++ = *s++;
		}
	}
	*d = 0;
}

// return: the number of strings of the Counter table (index, name, index, name, ...), -1 if it can't be read
static int loadTable(void) {
	const char *root = getenv("MONO_REGISTRY_PATH");
	char path[4096], *p, *end, *stop;
	long size;
	int count = 0;
	FILE *f;
	
	// the store is read anew each call, so a changed table is seen as PDH sees a refreshed one
	free(text);
	free(strings);
	text = NULL;
	strings = NULL;
	if(root == NULL)
		return -1;
	snprintf(path, sizeof path, "%s/LocalMachine/software/microsoft/windows nt/currentversion/perflib/currentlanguage/values.xml", root);
	if((f = fopen(path, "rb")) == NULL)
		return -1;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	rewind(f);
	text = malloc(size + 1);
	text[fread(text, 1, size, f)] = 0;
	fclose(f);
	
	if((p = strstr(text, "<value name=\"Counter\"")) == NULL)
		return -1;
	stop = strstr(p, "</value>");
	while((p = strstr(p, "<string>")) != NULL && (stop == NULL || p < stop) && (end = strstr(p, "</string>")) != NULL) {
		*end = 0;
		strings = realloc(strings, (count + 1) * sizeof *strings);
		strings[count] = p + strlen("<string>");
		unescape(strings[count++]);
		p = end + 1;
	}
	return count;
}

unsigned PdhLookupPerfNameByIndexW(const char *machine, unsigned index, char *buffer, unsigned *size) {
	int count = loadTable(), i;
	size_t length;
	
	if(count < 0)
		return PDH_CANNOT_READ_NAME_STRINGS;
	for(i = 0; i + 1 < count; i += 2) {
		if(strtoul(strings[i], NULL, 10) == index) {
			length = strlen(strings[i + 1]) + 1;
			if(length > *size) {
				*size = length;
				return PDH_INSUFFICIENT_BUFFER;
			}
			memcpy(buffer, strings[i + 1], length);
			*size = length;
			return 0;
		}
	}
	// an index the table lacks leaves the buffer alone
	return PDH_INVALID_ARGUMENT;
}

// The object list is every name of the table, one after another, each ended by a 0, and a 0 after
// the last; this stand-in can't tell object names from counter names.
unsigned PdhEnumObjectsW(const char *source, const char *machine, char *list, unsigned *length, unsigned detail, int refresh) {
	int count = loadTable(), i;
	unsigned need = 1;
	
	if(count < 0)
		return PDH_CANNOT_READ_NAME_STRINGS;
	for(i = 1; i < count; i += 2)
		need += strlen(strings[i]) + 1;
	if(list == NULL || *length < need) {
		*length = need;
		return PDH_MORE_DATA;
	}
	for(i = 1; i < count; i += 2)
		list = stpcpy(list, strings[i]) + 1;
	*list = 0;
	*length = need;
	return 0;
}
