/* Stand-in for YARA-X's C library (yara_x_capi.dll), which no package registry serves.
 * Exports exactly the yrx_* functions that GalvaLia.Detection.Yara's YaraXNative.cs declares, with the same signatures
 * and the same YRX_METADATA layout (64-bit). It compiles and matches the subset of the YARA language
 * the project's rule file uses:
 *   rule [private|global] NAME [: tags] { meta: k = "s" | n | true/false  strings: $a = "text" [nocase]
 *   [wide] [ascii] | $h = { 4D 5A ?? ?A [2-4] }  condition: ... }
 *   conditions: and, or, not, ( ), $a, any/all/N of them | ($a, $b*), filesize, uint8/16/32[be](off),
 *   integers (0x.., KB, MB) compared with < <= > >= == !=, true, false.
 * Anything else (imports, regular expressions, other modifiers) is a compile error read through
 * yrx_last_error. Rules go in the namespace "default"; a failed yrx_compiler_add_source leaves the
 * compiler as it was. Built with x86_64-w64-mingw32-gcc by scripts/setup.sh. */
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <windows.h>

#define API __declspec(dllexport)

typedef enum { SUCCESS = 0, SYNTAX_ERROR, VARIABLE_ERROR, SCAN_ERROR, SCAN_TIMEOUT, INVALID_ARGUMENT } YRX_RESULT;
typedef enum { META_I64, META_F64, META_BOOLEAN, META_STRING, META_BYTES } YRX_METADATA_TYPE;
typedef struct { size_t length; uint8_t *data; } YRX_METADATA_BYTES;
typedef struct {
    const char *identifier;
    YRX_METADATA_TYPE value_type;
    union { int64_t i64; double f64; bool boolean; const char *string; YRX_METADATA_BYTES bytes; } value;
} YRX_METADATA;

typedef void (*RULE_CB)(const void *rule, void *user);
typedef void (*META_CB)(const YRX_METADATA *meta, void *user);
typedef void (*TAG_CB)(const char *tag, void *user);

static __thread char last_error[512];
static __thread bool has_error;

static void set_error(const char *fmt, ...) {
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(last_error, sizeof last_error, fmt, ap);
    va_end(ap);
    has_error = true;
}

API const char *yrx_last_error(void) { return has_error ? last_error : NULL; }

/* ---- compiled form ---------------------------------------------------------------------------- */

typedef struct { uint8_t jump, value, mask, nocase; int min, max; } Tok;
typedef struct { Tok *toks; int n; } Pattern;
typedef struct { char *name; Pattern pats[2]; int npats; } String;

enum { N_TRUE, N_FALSE, N_AND, N_OR, N_NOT, N_STR, N_OF, N_CMP, N_NUM, N_FILESIZE, N_UINT };
typedef struct Node {
    int kind, op, width, big_endian, quant; /* quant: -1 any, -2 all, else N */
    int64_t num;
    struct Node *a, *b;
    int *set, nset;
} Node;

typedef struct {
    char *name, *ns;
    char **tags; int ntags;
    YRX_METADATA *meta; int nmeta;
    String *strs; int nstrs;
    Node *cond;
    bool is_private, is_global;
} Rule;

typedef struct { Rule *rules; int n; } RuleList;
typedef struct { RuleList list; } Compiler;
typedef struct { RuleList list; } Rules;
typedef struct { Rules *rules; uint64_t timeout; RULE_CB cb; void *user; } Scanner;

static void free_node(Node *n) {
    if (!n) return;
    free_node(n->a); free_node(n->b); free(n->set); free(n);
}

static void free_rule(Rule *r) {
    free(r->name); free(r->ns);
    for (int i = 0; i < r->ntags; i++) free(r->tags[i]);
    free(r->tags);
    for (int i = 0; i < r->nmeta; i++) {
        free((char *)r->meta[i].identifier);
        if (r->meta[i].value_type == META_STRING) free((char *)r->meta[i].value.string);
    }
    free(r->meta);
    for (int i = 0; i < r->nstrs; i++) {
        free(r->strs[i].name);
        for (int p = 0; p < r->strs[i].npats; p++) free(r->strs[i].pats[p].toks);
    }
    free(r->strs);
    free_node(r->cond);
}

static void free_list(RuleList *l) {
    for (int i = 0; i < l->n; i++) free_rule(&l->rules[i]);
    free(l->rules);
    l->rules = NULL; l->n = 0;
}

#define PUSH(arr, count, item) do { (arr) = realloc((arr), sizeof *(arr) * ((count) + 1)); (arr)[(count)++] = (item); } while (0)

/* ---- lexer -------------------------------------------------------------------------------------- */

enum { T_EOF, T_IDENT, T_VAR, T_STR, T_NUM, T_FLOAT, T_HEX, T_PUNCT };
typedef struct {
    const char *s; size_t pos; int line;
    int type; char text[1024]; size_t tlen; int64_t num; double f;
    bool failed;
} Lex;

static bool fail(Lex *lx, const char *what) {
    if (!lx->failed) set_error("error at line %d: %s", lx->line, what);
    lx->failed = true;
    return false;
}

static void skip_space(Lex *lx) {
    for (;;) {
        char c = lx->s[lx->pos];
        if (c == '\n') { lx->line++; lx->pos++; }
        else if (c == ' ' || c == '\t' || c == '\r') lx->pos++;
        else if (c == '/' && lx->s[lx->pos + 1] == '/') { while (lx->s[lx->pos] && lx->s[lx->pos] != '\n') lx->pos++; }
        else if (c == '/' && lx->s[lx->pos + 1] == '*') {
            lx->pos += 2;
            while (lx->s[lx->pos] && !(lx->s[lx->pos] == '*' && lx->s[lx->pos + 1] == '/')) {
                if (lx->s[lx->pos] == '\n') lx->line++;
                lx->pos++;
            }
            if (lx->s[lx->pos]) lx->pos += 2;
        } else return;
    }
}

static int hexval(char c) {
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static bool next(Lex *lx) {
    skip_space(lx);
    const char *s = lx->s;
    size_t p = lx->pos;
    char c = s[p];
    lx->tlen = 0; lx->text[0] = 0;
    if (!c) { lx->type = T_EOF; return true; }
    if (c == '_' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '$') {
        lx->type = c == '$' ? T_VAR : T_IDENT;
        size_t start = p++;
        while (s[p] == '_' || (s[p] >= 'A' && s[p] <= 'Z') || (s[p] >= 'a' && s[p] <= 'z') || (s[p] >= '0' && s[p] <= '9')) p++;
        if (lx->type == T_VAR && s[p] == '*') p++;
        lx->tlen = p - start;
        if (lx->tlen >= sizeof lx->text) return fail(lx, "identifier too long");
        memcpy(lx->text, s + start, lx->tlen); lx->text[lx->tlen] = 0;
        lx->pos = p;
        return true;
    }
    if (c >= '0' && c <= '9') {
        char *end;
        bool is_float = false;
        if (c == '0' && (s[p + 1] == 'x' || s[p + 1] == 'X')) lx->num = (int64_t)strtoull(s + p + 2, &end, 16);
        else {
            size_t q = p;
            while (s[q] >= '0' && s[q] <= '9') q++;
            is_float = s[q] == '.' && s[q + 1] >= '0' && s[q + 1] <= '9';
            if (is_float) lx->f = strtod(s + p, &end); else lx->num = strtoll(s + p, &end, 10);
        }
        p = end - s;
        if (!is_float && s[p] == 'K' && s[p + 1] == 'B') { lx->num *= 1024; p += 2; }
        else if (!is_float && s[p] == 'M' && s[p + 1] == 'B') { lx->num *= 1024 * 1024; p += 2; }
        lx->type = is_float ? T_FLOAT : T_NUM;
        lx->pos = p;
        return true;
    }
    if (c == '"') {
        p++;
        while (s[p] != '"') {
            if (!s[p] || s[p] == '\n') return fail(lx, "unterminated string");
            char ch = s[p++];
            if (ch == '\\') {
                char e = s[p++];
                if (e == 'n') ch = '\n';
                else if (e == 't') ch = '\t';
                else if (e == 'r') ch = '\r';
                else if (e == '"' || e == '\\') ch = e;
                else if (e == 'x' && hexval(s[p]) >= 0 && hexval(s[p + 1]) >= 0) { ch = (char)(hexval(s[p]) * 16 + hexval(s[p + 1])); p += 2; }
                else return fail(lx, "invalid escape sequence in string");
            }
            if (lx->tlen + 1 >= sizeof lx->text) return fail(lx, "string too long");
            lx->text[lx->tlen++] = ch;
        }
        lx->text[lx->tlen] = 0;
        lx->pos = p + 1;
        lx->type = T_STR;
        return true;
    }
    lx->type = T_PUNCT;
    if ((c == '<' || c == '>' || c == '=' || c == '!') && s[p + 1] == '=') {
        lx->text[0] = c; lx->text[1] = '='; lx->text[2] = 0; lx->tlen = 2; lx->pos = p + 2;
        return true;
    }
    if (!strchr(":{}()=,<>-[]", c)) {
        char what[64];
        snprintf(what, sizeof what, c == '/' ? "regular expressions are not supported" : "unexpected character '%c'", c);
        return fail(lx, what);
    }
    lx->text[0] = c; lx->text[1] = 0; lx->tlen = 1; lx->pos = p + 1;
    return true;
}

static bool is(Lex *lx, int type, const char *text) {
    return lx->type == type && (!text || strcmp(lx->text, text) == 0);
}

static bool expect(Lex *lx, int type, const char *text, const char *what) {
    if (!is(lx, type, text)) return fail(lx, what);
    return next(lx);
}

/* ---- strings ------------------------------------------------------------------------------------ */

/* Reads a hex string's body, from after '{' to its '}', into tokens. */
static bool parse_hex(Lex *lx, Pattern *pat) {
    const char *s = lx->s;
    size_t p = lx->pos;
    for (;;) {
        while (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n') { if (s[p] == '\n') lx->line++; p++; }
        if (s[p] == '}') { p++; break; }
        if (!s[p]) return fail(lx, "unterminated hex string");
        Tok t = {0};
        if (s[p] == '[') {
            char *end;
            t.jump = 1;
            t.min = (int)strtol(s + p + 1, &end, 10);
            if (end == s + p + 1) t.min = 0;
            t.max = t.min;
            if (*end == '-') { char *e2; t.max = (int)strtol(end + 1, &e2, 10); if (e2 == end + 1) t.max = 1 << 30; end = e2; }
            if (*end != ']' || t.max < t.min) return fail(lx, "invalid jump in hex string");
            p = end - s + 1;
        } else {
            char hi = s[p], lo = s[p + 1];
            if (!hi || !lo) return fail(lx, "unterminated hex string");
            int h = hi == '?' ? 0 : hexval(hi), l = lo == '?' ? 0 : hexval(lo);
            if (h < 0 || l < 0) return fail(lx, "invalid byte in hex string (alternatives are not supported)");
            t.value = (uint8_t)(h << 4 | l);
            t.mask = (uint8_t)((hi == '?' ? 0 : 0xF0) | (lo == '?' ? 0 : 0x0F));
            p += 2;
        }
        PUSH(pat->toks, pat->n, t);
    }
    lx->pos = p;
    if (pat->n == 0 || pat->toks[0].jump || pat->toks[pat->n - 1].jump) return fail(lx, "hex string must start and end with a byte");
    return next(lx);
}

static Pattern text_pattern(const char *text, size_t len, bool nocase, bool wide) {
    Pattern pat = {0};
    for (size_t i = 0; i < len; i++) {
        Tok t = {0, (uint8_t)text[i], 0xFF, nocase, 0, 0};
        PUSH(pat.toks, pat.n, t);
        if (wide) { Tok z = {0, 0, 0xFF, 0, 0, 0}; PUSH(pat.toks, pat.n, z); }
    }
    return pat;
}

static bool parse_string(Lex *lx, Rule *r) {
    String str = {0};
    if (lx->tlen < 2) return fail(lx, "anonymous strings are not supported");
    str.name = strdup(lx->text);
    for (int i = 0; i < r->nstrs; i++)
        if (strcmp(r->strs[i].name, str.name) == 0) { free(str.name); return fail(lx, "duplicate string identifier"); }
    PUSH(r->strs, r->nstrs, str);
    String *dst = &r->strs[r->nstrs - 1];
    if (!next(lx) || !is(lx, T_PUNCT, "=")) return fail(lx, "expected '=' after string identifier");
    skip_space(lx);
    if (lx->s[lx->pos] == '{') {
        lx->pos++;
        dst->npats = 1;
        return parse_hex(lx, &dst->pats[0]);
    }
    if (!next(lx)) return false;
    if (lx->type != T_STR) return fail(lx, "expected a text or hex string");
    if (lx->tlen == 0) return fail(lx, "empty string");
    char text[sizeof lx->text];
    size_t len = lx->tlen;
    memcpy(text, lx->text, len);
    bool nocase = false, wide = false, ascii = false;
    if (!next(lx)) return false;
    while (lx->type == T_IDENT) {
        if (strcmp(lx->text, "nocase") == 0) nocase = true;
        else if (strcmp(lx->text, "wide") == 0) wide = true;
        else if (strcmp(lx->text, "ascii") == 0) ascii = true;
        else if (strcmp(lx->text, "condition") == 0) break;
        else { char what[64]; snprintf(what, sizeof what, "unsupported string modifier '%s'", lx->text); return fail(lx, what); }
        if (!next(lx)) return false;
    }
    if (!wide || ascii) dst->pats[dst->npats++] = text_pattern(text, len, nocase, false);
    if (wide) dst->pats[dst->npats++] = text_pattern(text, len, nocase, true);
    return true;
}

/* ---- conditions --------------------------------------------------------------------------------- */

static Node *node(int kind) { Node *n = calloc(1, sizeof *n); n->kind = kind; return n; }
static Node *parse_or(Lex *lx, Rule *r);

static bool add_to_set(Lex *lx, Rule *r, Node *n, const char *name) {
    size_t len = strlen(name);
    bool wildcard = len > 0 && name[len - 1] == '*';
    if (wildcard) len--;
    int before = n->nset;
    for (int i = 0; i < r->nstrs; i++)
        if (wildcard ? strncmp(r->strs[i].name, name, len) == 0 : strcmp(r->strs[i].name, name) == 0)
            PUSH(n->set, n->nset, i);
    if (n->nset == before) {
        char what[128]; snprintf(what, sizeof what, "unknown pattern '%s'", name);
        return fail(lx, what);
    }
    return true;
}

static Node *parse_primary(Lex *lx, Rule *r) {
    Node *n = NULL;
    if (is(lx, T_PUNCT, "(")) {
        if (!next(lx) || !(n = parse_or(lx, r))) return NULL;
        if (!expect(lx, T_PUNCT, ")", "expected ')'")) { free_node(n); return NULL; }
        return n;
    }
    if (is(lx, T_IDENT, "true") || is(lx, T_IDENT, "false")) {
        n = node(lx->text[0] == 't' ? N_TRUE : N_FALSE);
        if (!next(lx)) { free_node(n); return NULL; }
        return n;
    }
    if (is(lx, T_IDENT, "filesize")) {
        n = node(N_FILESIZE);
        if (!next(lx)) { free_node(n); return NULL; }
        return n;
    }
    if (lx->type == T_IDENT && strncmp(lx->text, "uint", 4) == 0) {
        int width = atoi(lx->text + 4);
        const char *suffix = lx->text + 4 + (width >= 10 ? 2 : 1);
        if ((width != 8 && width != 16 && width != 32) || (*suffix && strcmp(suffix, "be") != 0)) {
            fail(lx, "unknown function"); return NULL;
        }
        n = node(N_UINT);
        n->width = width / 8; n->big_endian = *suffix != 0;
        if (!next(lx) || !expect(lx, T_PUNCT, "(", "expected '('") || !(n->a = parse_or(lx, r))
            || !expect(lx, T_PUNCT, ")", "expected ')'")) { free_node(n); return NULL; }
        return n;
    }
    if (lx->type == T_VAR && lx->text[lx->tlen - 1] != '*') {
        n = node(N_STR);
        if (!add_to_set(lx, r, n, lx->text) || !next(lx)) { free_node(n); return NULL; }
        return n;
    }
    if (is(lx, T_IDENT, "any") || is(lx, T_IDENT, "all") || lx->type == T_NUM) {
        int quant = lx->type == T_NUM ? (int)lx->num : lx->text[1] == 'n' ? -1 : -2;
        bool number = lx->type == T_NUM;
        if (!next(lx)) return NULL;
        if (number && !is(lx, T_IDENT, "of")) { n = node(N_NUM); n->num = quant; return n; }
        if (!expect(lx, T_IDENT, "of", "expected 'of'")) return NULL;
        n = node(N_OF);
        n->quant = quant;
        if (is(lx, T_IDENT, "them")) {
            for (int i = 0; i < r->nstrs; i++) PUSH(n->set, n->nset, i);
            if (r->nstrs == 0) { fail(lx, "'them' used in a rule with no strings"); free_node(n); return NULL; }
            if (!next(lx)) { free_node(n); return NULL; }
            return n;
        }
        if (!expect(lx, T_PUNCT, "(", "expected 'them' or '('")) { free_node(n); return NULL; }
        for (;;) {
            if (lx->type != T_VAR || !add_to_set(lx, r, n, lx->text) || !next(lx)) { fail(lx, "expected a pattern"); free_node(n); return NULL; }
            if (is(lx, T_PUNCT, ")")) break;
            if (!expect(lx, T_PUNCT, ",", "expected ',' or ')'")) { free_node(n); return NULL; }
        }
        if (!next(lx)) { free_node(n); return NULL; }
        return n;
    }
    if (lx->type == T_VAR) fail(lx, "a pattern wildcard is only allowed in a set");
    else fail(lx, "unexpected token in condition");
    return NULL;
}

static Node *parse_cmp(Lex *lx, Rule *r) {
    Node *left = parse_primary(lx, r);
    if (!left) return NULL;
    static const char *ops[] = {"<", "<=", ">", ">=", "==", "!="};
    for (int op = 0; op < 6; op++) {
        if (!is(lx, T_PUNCT, ops[op])) continue;
        Node *n = node(N_CMP);
        n->op = op; n->a = left;
        if (!next(lx) || !(n->b = parse_primary(lx, r))) { free_node(n); return NULL; }
        return n;
    }
    return left;
}

static Node *parse_not(Lex *lx, Rule *r) {
    if (!is(lx, T_IDENT, "not")) return parse_cmp(lx, r);
    Node *n = node(N_NOT);
    if (!next(lx) || !(n->a = parse_not(lx, r))) { free_node(n); return NULL; }
    return n;
}

static Node *parse_binary(Lex *lx, Rule *r, const char *word, int kind, Node *(*operand)(Lex *, Rule *)) {
    Node *left = operand(lx, r);
    while (left && is(lx, T_IDENT, word)) {
        Node *n = node(kind);
        n->a = left;
        if (!next(lx) || !(n->b = operand(lx, r))) { free_node(n); return NULL; }
        left = n;
    }
    return left;
}

static Node *parse_and(Lex *lx, Rule *r) { return parse_binary(lx, r, "and", N_AND, parse_not); }
static Node *parse_or(Lex *lx, Rule *r) { return parse_binary(lx, r, "or", N_OR, parse_and); }

/* ---- rules -------------------------------------------------------------------------------------- */

static bool known(RuleList *a, RuleList *b, const char *name) {
    for (int i = 0; i < a->n; i++) if (strcmp(a->rules[i].name, name) == 0) return true;
    for (int i = 0; i < b->n; i++) if (b->rules[i].name && strcmp(b->rules[i].name, name) == 0) return true;
    return false;
}

static bool parse_meta(Lex *lx, Rule *r) {
    while (lx->type == T_IDENT && strcmp(lx->text, "strings") != 0 && strcmp(lx->text, "condition") != 0) {
        YRX_METADATA m = {0};
        char *key = strdup(lx->text);
        if (!next(lx) || !expect(lx, T_PUNCT, "=", "expected '=' in metadata")) { free(key); return false; }
        bool negative = false;
        if (is(lx, T_PUNCT, "-")) { negative = true; if (!next(lx)) { free(key); return false; } }
        if (lx->type == T_STR) { m.value_type = META_STRING; m.value.string = strdup(lx->text); }
        else if (lx->type == T_NUM) { m.value_type = META_I64; m.value.i64 = negative ? -lx->num : lx->num; }
        else if (lx->type == T_FLOAT) { m.value_type = META_F64; m.value.f64 = negative ? -lx->f : lx->f; }
        else if (is(lx, T_IDENT, "true") || is(lx, T_IDENT, "false")) { m.value_type = META_BOOLEAN; m.value.boolean = lx->text[0] == 't'; }
        else { free(key); return fail(lx, "expected a metadata value"); }
        m.identifier = key;
        PUSH(r->meta, r->nmeta, m);
        if (!next(lx)) return false;
    }
    return true;
}

static bool parse_rule(Lex *lx, RuleList *existing, RuleList *out) {
    Rule r = {0};
    PUSH(out->rules, out->n, r);
    Rule *rule = &out->rules[out->n - 1];
    rule->ns = strdup("default");
    while (is(lx, T_IDENT, "private") || is(lx, T_IDENT, "global")) {
        if (lx->text[0] == 'p') rule->is_private = true; else rule->is_global = true;
        if (!next(lx)) return false;
    }
    if (!expect(lx, T_IDENT, "rule", "expected 'rule'")) return false;
    if (lx->type != T_IDENT) return fail(lx, "expected a rule identifier");
    if (known(existing, out, lx->text)) {
        set_error("error: duplicate rule '%s' at line %d", lx->text, lx->line);
        lx->failed = true;
        return false;
    }
    rule->name = strdup(lx->text);
    if (!next(lx)) return false;
    if (is(lx, T_PUNCT, ":")) {
        if (!next(lx)) return false;
        while (lx->type == T_IDENT) { PUSH(rule->tags, rule->ntags, strdup(lx->text)); if (!next(lx)) return false; }
    }
    if (!expect(lx, T_PUNCT, "{", "expected '{'")) return false;
    if (is(lx, T_IDENT, "meta")) {
        if (!next(lx) || !expect(lx, T_PUNCT, ":", "expected ':' after meta") || !parse_meta(lx, rule)) return false;
    }
    if (is(lx, T_IDENT, "strings")) {
        if (!next(lx) || !expect(lx, T_PUNCT, ":", "expected ':' after strings")) return false;
        while (lx->type == T_VAR) if (!parse_string(lx, rule)) return false;
    }
    if (!expect(lx, T_IDENT, "condition", "expected 'condition'") || !expect(lx, T_PUNCT, ":", "expected ':' after condition"))
        return false;
    if (!(rule->cond = parse_or(lx, rule))) return false;
    return expect(lx, T_PUNCT, "}", "expected '}' at the end of the rule");
}

/* ---- compiler ----------------------------------------------------------------------------------- */

API YRX_RESULT yrx_compiler_create(uint32_t flags, Compiler **compiler) {
    (void)flags;
    if (!compiler) return INVALID_ARGUMENT;
    *compiler = calloc(1, sizeof **compiler);
    return SUCCESS;
}

API void yrx_compiler_destroy(Compiler *compiler) {
    if (!compiler) return;
    free_list(&compiler->list);
    free(compiler);
}

API YRX_RESULT yrx_compiler_add_source(Compiler *compiler, const char *src) {
    if (!compiler || !src) { set_error("error: invalid argument"); return INVALID_ARGUMENT; }
    has_error = false;
    Lex lx = {.s = src, .line = 1};
    RuleList added = {0};
    bool ok = next(&lx);
    while (ok && lx.type != T_EOF) {
        if (is(&lx, T_IDENT, "import")) { ok = fail(&lx, "modules are not supported by this stand-in"); break; }
        ok = parse_rule(&lx, &compiler->list, &added);
    }
    if (!ok) { free_list(&added); return SYNTAX_ERROR; }
    for (int i = 0; i < added.n; i++) PUSH(compiler->list.rules, compiler->list.n, added.rules[i]);
    free(added.rules);
    return SUCCESS;
}

API Rules *yrx_compiler_build(Compiler *compiler) {
    if (!compiler) { set_error("error: invalid argument"); return NULL; }
    Rules *rules = calloc(1, sizeof *rules);
    rules->list = compiler->list;
    compiler->list.rules = NULL;
    compiler->list.n = 0;
    return rules;
}

/* ---- rules -------------------------------------------------------------------------------------- */

API YRX_RESULT yrx_rule_identifier(const Rule *rule, const uint8_t **ident, size_t *len) {
    if (!rule || !ident || !len) return INVALID_ARGUMENT;
    *ident = (const uint8_t *)rule->name; *len = strlen(rule->name);
    return SUCCESS;
}

API YRX_RESULT yrx_rule_namespace(const Rule *rule, const uint8_t **ns, size_t *len) {
    if (!rule || !ns || !len) return INVALID_ARGUMENT;
    *ns = (const uint8_t *)rule->ns; *len = strlen(rule->ns);
    return SUCCESS;
}

API YRX_RESULT yrx_rule_iter_metadata(const Rule *rule, META_CB callback, void *user) {
    if (!rule || !callback) return INVALID_ARGUMENT;
    for (int i = 0; i < rule->nmeta; i++) callback(&rule->meta[i], user);
    return SUCCESS;
}

API YRX_RESULT yrx_rule_iter_tags(const Rule *rule, TAG_CB callback, void *user) {
    if (!rule || !callback) return INVALID_ARGUMENT;
    for (int i = 0; i < rule->ntags; i++) callback(rule->tags[i], user);
    return SUCCESS;
}

API YRX_RESULT yrx_rules_iter(const Rules *rules, RULE_CB callback, void *user) {
    if (!rules || !callback) return INVALID_ARGUMENT;
    for (int i = 0; i < rules->list.n; i++) callback(&rules->list.rules[i], user);
    return SUCCESS;
}

API int yrx_rules_count(const Rules *rules) { return rules ? rules->list.n : 0; }

API void yrx_rules_destroy(Rules *rules) {
    if (!rules) return;
    free_list(&rules->list);
    free(rules);
}

/* ---- scanner ------------------------------------------------------------------------------------ */

API YRX_RESULT yrx_scanner_create(const Rules *rules, Scanner **scanner) {
    if (!rules || !scanner) return INVALID_ARGUMENT;
    *scanner = calloc(1, sizeof **scanner);
    (*scanner)->rules = (Rules *)rules;
    return SUCCESS;
}

API void yrx_scanner_destroy(Scanner *scanner) { free(scanner); }

API YRX_RESULT yrx_scanner_set_timeout(Scanner *scanner, uint64_t seconds) {
    if (!scanner) return INVALID_ARGUMENT;
    scanner->timeout = seconds;
    return SUCCESS;
}

API YRX_RESULT yrx_scanner_on_matching_rule(Scanner *scanner, RULE_CB callback, void *user) {
    if (!scanner) return INVALID_ARGUMENT;
    scanner->cb = callback; scanner->user = user;
    return SUCCESS;
}

static inline bool tok_eq(const Tok *t, uint8_t b) {
    if (t->nocase && ((b | 0x20) >= 'a' && (b | 0x20) <= 'z')) return (b | 0x20) == (t->value | 0x20);
    return (b & t->mask) == (t->value & t->mask);
}

static bool match_at(const Tok *t, int n, const uint8_t *data, size_t len, size_t pos) {
    for (int i = 0; i < n; i++, t++) {
        if (t->jump) {
            for (int skip = t->min; skip <= t->max && pos + skip <= len; skip++)
                if (match_at(t + 1, n - i - 1, data, len, pos + skip)) return true;
            return false;
        }
        if (pos >= len || !tok_eq(t, data[pos])) return false;
        pos++;
    }
    return true;
}

/* 1 found, 0 not found, -1 timed out. */
static int find(const Pattern *p, const uint8_t *data, size_t len, ULONGLONG deadline) {
    const Tok *first = &p->toks[0];
    bool exact = first->mask == 0xFF && !(first->nocase && ((first->value | 0x20) >= 'a' && (first->value | 0x20) <= 'z'));
    for (size_t pos = 0; pos < len; pos++) {
        if (exact) {
            const uint8_t *hit = memchr(data + pos, first->value, len - pos);
            if (!hit) return 0;
            pos = hit - data;
        }
        if (match_at(p->toks, p->n, data, len, pos)) return 1;
        if (deadline && (pos & 0xFFFF) == 0 && GetTickCount64() > deadline) return -1;
    }
    return 0;
}

typedef struct { const uint8_t *data; size_t len; int8_t *found; const Rule *rule; ULONGLONG deadline; bool timed_out; } Ctx;

static bool string_found(Ctx *c, int index) {
    if (c->found[index] < 0) {
        const String *s = &c->rule->strs[index];
        c->found[index] = 0;
        for (int p = 0; p < s->npats && !c->found[index]; p++) {
            int r = find(&s->pats[p], c->data, c->len, c->deadline);
            if (r < 0) c->timed_out = true;
            c->found[index] = r > 0;
        }
    }
    return c->found[index] > 0;
}

static int64_t eval(Node *n, Ctx *c, bool *undefined) {
    switch (n->kind) {
    case N_TRUE: return 1;
    case N_FALSE: return 0;
    case N_AND: { bool u = false; int64_t a = eval(n->a, c, &u); if (u || !a) return 0; u = false; int64_t b = eval(n->b, c, &u); return !u && b; }
    case N_OR: { bool u = false; int64_t a = eval(n->a, c, &u); if (!u && a) return 1; u = false; int64_t b = eval(n->b, c, &u); return !u && b; }
    case N_NOT: { bool u = false; int64_t a = eval(n->a, c, &u); if (u) *undefined = true; return !a; }
    case N_STR: return string_found(c, n->set[0]);
    case N_OF: {
        int hits = 0;
        for (int i = 0; i < n->nset; i++) hits += string_found(c, n->set[i]);
        return n->quant == -1 ? hits > 0 : n->quant == -2 ? hits == n->nset : hits >= n->quant;
    }
    case N_NUM: return n->num;
    case N_FILESIZE: return (int64_t)c->len;
    case N_UINT: {
        int64_t off = eval(n->a, c, undefined);
        if (*undefined || off < 0 || (uint64_t)off + n->width > c->len) { *undefined = true; return 0; }
        uint64_t v = 0;
        for (int i = 0; i < n->width; i++)
            v |= (uint64_t)c->data[off + i] << (8 * (n->big_endian ? n->width - 1 - i : i));
        return (int64_t)v;
    }
    case N_CMP: {
        int64_t a = eval(n->a, c, undefined), b = eval(n->b, c, undefined);
        if (*undefined) return 0;
        switch (n->op) {
        case 0: return a < b; case 1: return a <= b; case 2: return a > b;
        case 3: return a >= b; case 4: return a == b; default: return a != b;
        }
    }
    }
    return 0;
}

static YRX_RESULT scan(Scanner *scanner, const uint8_t *data, size_t len) {
    if (!scanner || (!data && len)) return INVALID_ARGUMENT;
    RuleList *list = &scanner->rules->list;
    ULONGLONG deadline = scanner->timeout ? GetTickCount64() + scanner->timeout * 1000 : 0;
    bool *matched = calloc(list->n + 1, sizeof *matched);
    bool globals_hold = true, timed_out = false;
    for (int i = 0; i < list->n && !timed_out; i++) {
        const Rule *r = &list->rules[i];
        int8_t *found = malloc(r->nstrs + 1);
        memset(found, -1, r->nstrs + 1);
        Ctx c = {data, len, found, r, deadline, false};
        bool undefined = false;
        matched[i] = eval(r->cond, &c, &undefined) && !undefined;
        timed_out = c.timed_out;
        if (r->is_global && !matched[i]) globals_hold = false;
        free(found);
    }
    if (timed_out) { free(matched); set_error("error: scan timed out"); return SCAN_TIMEOUT; }
    if (globals_hold && scanner->cb)
        for (int i = 0; i < list->n; i++)
            if (matched[i] && !list->rules[i].is_private) scanner->cb(&list->rules[i], scanner->user);
    free(matched);
    return SUCCESS;
}

API YRX_RESULT yrx_scanner_scan(Scanner *scanner, const uint8_t *data, size_t len) { return scan(scanner, data, len); }
