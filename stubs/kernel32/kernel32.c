/* stand-in for the kernel32 profile functions GetPrivateProfileString/WritePrivateProfileString, for Mono on Linux */
/* Built into libkernel32.so by kernel32.targets; Mono's DllImport("kernel32") finds it beside the assembly.
   Strings arrive as UTF-8 (CharSet.Ansi under Mono on Linux); sizes and return values count bytes. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { const char *s, *e; } span; /* the bytes [s, e) */

static span trim(const char *s, const char *e)
{
   while (s < e && isspace((unsigned char)*s)) s++;
   while (e > s && isspace((unsigned char)e[-1])) e--;
   return (span){ s, e };
}

/* Case-insensitive (ASCII) match of a span with a name, as Windows matches sections and keys. */
static int eq(span a, const char *b)
{
   size_t n = strlen(b);
   return (size_t)(a.e - a.s) == n && strncasecmp(a.s, b, n) == 0;
}

/* Line [s, e): 1 "[name]" (name in *n), 2 "key=value" (*n, *v), 0 anything else (blank, ";comment"). */
static int parse(const char *s, const char *e, span *n, span *v)
{
   span l = trim(s, e);
   const char *q;
   if (l.s == l.e || *l.s == ';') return 0;
   if (*l.s == '[') {
      if (!(q = memchr(l.s, ']', l.e - l.s))) return 0;
      *n = trim(l.s + 1, q);
      return 1;
   }
   if (!(q = memchr(l.s, '=', l.e - l.s))) return 0;
   *n = trim(l.s, q);
   *v = trim(q + 1, l.e);
   return 2;
}

/* The whole file, NUL-terminated, or NULL with errno set (ENOENT: no such file). */
static char *slurp(const char *path, long *len)
{
   FILE *f;
   char *b = NULL;
   errno = 0;
   if (!path || !*path) { errno = ENOENT; return NULL; }
   if (!(f = fopen(path, "rb"))) return NULL;
   if (fseek(f, 0, SEEK_END) == 0 && (*len = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
       && (b = malloc(*len + 1)) && fread(b, 1, *len, f) == (size_t)*len)
      b[*len] = 0;
   else { free(b); b = NULL; if (!errno) errno = EIO; }
   fclose(f);
   return b;
}

int GetPrivateProfileString(const char *sec, const char *key, const char *def, char *ret, int size, const char *path)
{
   long len = 0;
   char *buf = slurp(path, &len);
   const char *src = def ? def : "", *p, *e;
   size_t n = strlen(src);
   int in = 0, t;
   span nm, v;
   while (n && isspace((unsigned char)src[n - 1])) n--;   /* Windows strips the default's trailing blanks */
   if (buf && sec && key)
      for (p = buf; p < buf + len; p = e + 1) {
         if (!(e = memchr(p, '\n', buf + len - p))) e = buf + len;
         if ((t = parse(p, e, &nm, &v)) == 1) in = eq(nm, sec);
         else if (t == 2 && in && eq(nm, key)) {
            if (v.e - v.s >= 2 && (*v.s == '"' || *v.s == '\'') && v.e[-1] == *v.s) v.s++, v.e--; /* quotes dropped */
            src = v.s; n = v.e - v.s;
            break;
         }
      }
   if (!ret || size <= 0) n = 0;
   else {
      if (n > (size_t)size - 1) {
         n = size - 1;
         while (n && ((unsigned char)src[n] & 0xC0) == 0x80) n--;   /* no half UTF-8 character */
      }
      memcpy(ret, src, n);
      ret[n] = 0;
   }
   free(buf);
   return (int)n;
}

/* Before appending: end the last line if the file did not. */
static void endline(FILE *m, char *const *out, const size_t *outn, const char *eol)
{
   fflush(m);
   if (*outn && (*out)[*outn - 1] != '\n') fputs(eol, m);
}

int WritePrivateProfileString(const char *sec, const char *key, const char *val, const char *path)
{
   long len = 0;
   char *buf, *out = NULL;
   size_t outn = 0;
   const char *p, *e, *eol;
   FILE *m, *f;
   int t, in = 0, found = 0, done = 0, blanks = 0, ok;
   span nm, v;
   if (!path || !*path) return 0;
   if (!sec) return !key && !val;                   /* (NULL, NULL, NULL, file) only flushes on Windows */
   if (!(buf = slurp(path, &len))) {
      if (errno != ENOENT) return 0;
      if (!key || !val) return 1;                   /* nothing to delete */
      if (!(buf = calloc(1, 1))) return 0;
      len = 0;
   }
   eol = strstr(buf, "\r\n") ? "\r\n" : "\n";      /* keep the file's line ends */
   if (!(m = open_memstream(&out, &outn))) { free(buf); return 0; }
   for (p = buf; p < buf + len; p = e + 1) {
      if (!(e = memchr(p, '\n', buf + len - p))) e = buf + len;
      t = parse(p, e, &nm, &v);
      if (t == 1 && in) {                          /* leaving the section: the new key goes at its end */
         if (key && val) fprintf(m, "%s=%s%s", key, val, eol);
         in = 0; done = 1;
      }
      if (t == 1 && !done && eq(nm, sec)) in = found = 1;
      if (in && !key) continue;                     /* deleting the whole section */
      if (in && trim(p, e).s == trim(p, e).e) { blanks++; continue; }   /* blank lines: held back */
      for (; blanks; blanks--) fputs(eol, m);
      if (in && t == 2 && eq(nm, key)) {           /* replace in place (key kept as spelt), or delete */
         if (val) fprintf(m, "%.*s=%s%s", (int)(nm.e - nm.s), nm.s, val, e < buf + len ? eol : "");
         in = 0; done = 1;
         continue;
      }
      fwrite(p, 1, e - p, m);
      if (e < buf + len) fputc('\n', m);
   }
   if (in && key && val) { endline(m, &out, &outn, eol); fprintf(m, "%s=%s%s", key, val, eol); }
   for (; blanks; blanks--) fputs(eol, m);
   if (!found && key && val) { endline(m, &out, &outn, eol); fprintf(m, "[%s]%s%s=%s%s", sec, eol, key, val, eol); }
   fclose(m);
   ok = (f = fopen(path, "wb")) != NULL && fwrite(out, 1, outn, f) == outn;
   if (f && fclose(f) != 0) ok = 0;
   free(out);
   free(buf);
   return ok;
}
