/* Stand-in for the speech library libvosk, which these machines lack. It hears a phrase by
   comparing the sound with the reference recordings of its model folder (phrases.txt, one
   transcript a line, and N.raw for line N: 16 kHz mono 16-bit PCM) by dynamic time warping over
   three features of each loud 20 ms frame. Only the functions that MusicControlHost calls. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FRAME 320

typedef struct { double f[3]; } Feature;
typedef struct { Feature *items; int count, size; } Features;
typedef struct { char *text; Features clip; } Phrase;
typedef struct { Phrase *phrases; int count; } VoskModel;
typedef struct {
    VoskModel *model;
    char *hears; /* hears[i]: phrase i may be heard */
    int words, alternatives, quiet, partial;
    unsigned char part[FRAME * 2];
    Features heard;
    char *json;
} VoskRecognizer;

static void Add(Features *list, Feature item) {
    if (list->count == list->size) { list->size = list->size ? list->size * 2 : 64; list->items = realloc(list->items, list->size * sizeof(Feature)); }
    list->items[list->count++] = item;
}

/* Returns 0 for a quiet frame (RMS under 300), else 1 with its features in *out. */
static int Measure(const short *x, Feature *out) {
    double energy = 0, delta = 0; int changes = 0;
    for (int i = 0; i < FRAME; i++) energy += (double)x[i] * x[i];
    for (int i = 1; i < FRAME; i++) { double d = (double)x[i] - x[i - 1]; delta += d * d; changes += (x[i] < 0) != (x[i - 1] < 0); }
    double rms = sqrt(energy / FRAME);
    if (rms < 300) return 0;
    out->f[0] = log(rms);
    out->f[1] = 10.0 * changes / FRAME;
    out->f[2] = log((sqrt(delta / (FRAME - 1)) + 1e-9) / rms);
    return 1;
}

/* Dynamic time warping over two lists of loud frames, divided by their summed length. */
static double Distance(const Features *a, const Features *b) {
    int n = a->count, m = b->count;
    if (n == 0 || m == 0) return INFINITY;
    double *last = malloc(m * sizeof(double)), *row = malloc(m * sizeof(double));
    for (int i = 0; i < n; i++) {
        for (int j = 0; j < m; j++) {
            double cost = 0;
            for (int k = 0; k < 3; k++) cost += fabs(a->items[i].f[k] - b->items[j].f[k]);
            double best = i == 0 && j == 0 ? 0 : INFINITY;
            if (i > 0 && last[j] < best) best = last[j];
            if (j > 0 && row[j - 1] < best) best = row[j - 1];
            if (i > 0 && j > 0 && last[j - 1] < best) best = last[j - 1];
            row[j] = cost + best;
        }
        double *swap = last; last = row; row = swap;
    }
    double total = last[m - 1];
    free(last); free(row);
    return total / (n + m);
}

void vosk_set_log_level(int level) { (void)level; }

void vosk_model_free(VoskModel *model) {
    if (!model) return;
    for (int i = 0; i < model->count; i++) { free(model->phrases[i].text); free(model->phrases[i].clip.items); }
    free(model->phrases); free(model);
}

VoskModel *vosk_model_new(const char *path) {
    char name[4096], line[1024];
    snprintf(name, sizeof name, "%s/phrases.txt", path);
    FILE *list = fopen(name, "r");
    if (!list) return NULL;
    VoskModel *model = calloc(1, sizeof(VoskModel));
    while (fgets(line, sizeof line, list)) {
        line[strcspn(line, "\r\n")] = 0;
        model->phrases = realloc(model->phrases, (model->count + 1) * sizeof(Phrase));
        Phrase *phrase = &model->phrases[model->count++];
        phrase->text = strdup(line);
        memset(&phrase->clip, 0, sizeof(Features));
        snprintf(name, sizeof name, "%s/%d.raw", path, model->count);
        FILE *clip = fopen(name, "rb");
        if (!clip) { fclose(list); vosk_model_free(model); return NULL; }
        short x[FRAME]; Feature feature;
        while (fread(x, sizeof(short), FRAME, clip) == FRAME) if (Measure(x, &feature)) Add(&phrase->clip, feature);
        fclose(clip);
    }
    fclose(list);
    return model;
}

VoskRecognizer *vosk_recognizer_new(VoskModel *model, float rate) {
    (void)rate;
    VoskRecognizer *rec = calloc(1, sizeof(VoskRecognizer));
    rec->model = model;
    rec->hears = malloc(model->count + 1);
    memset(rec->hears, 1, model->count + 1);
    return rec;
}

/* Hears only the phrases named by a string of the grammar's JSON array. */
VoskRecognizer *vosk_recognizer_new_grm(VoskModel *model, float rate, const char *grammar) {
    VoskRecognizer *rec = vosk_recognizer_new(model, rate);
    memset(rec->hears, 0, model->count + 1);
    for (const char *start = strchr(grammar, '"'); start; start = strchr(start, '"')) {
        const char *end = strchr(++start, '"');
        if (!end) break;
        for (int i = 0; i < model->count; i++)
            if (strlen(model->phrases[i].text) == (size_t)(end - start) && !strncmp(model->phrases[i].text, start, end - start)) rec->hears[i] = 1;
        start = end + 1;
    }
    return rec;
}

void vosk_recognizer_set_max_alternatives(VoskRecognizer *rec, int n) { rec->alternatives = n; }

void vosk_recognizer_set_words(VoskRecognizer *rec, int yes) { rec->words = yes; }

/* Returns 1 once 25 quiet frames (0.5 s) in a row follow at least one loud frame. */
int vosk_recognizer_accept_waveform(VoskRecognizer *rec, const char *data, int n) {
    for (int i = 0; i < n; i++) {
        rec->part[rec->partial++] = (unsigned char)data[i];
        if (rec->partial < FRAME * 2) continue;
        short x[FRAME]; Feature feature;
        memcpy(x, rec->part, sizeof x);
        rec->partial = 0;
        if (Measure(x, &feature)) { Add(&rec->heard, feature); rec->quiet = 0; }
        else if (rec->heard.count > 0) rec->quiet++;
    }
    return rec->heard.count > 0 && rec->quiet >= 25;
}

void vosk_recognizer_reset(VoskRecognizer *rec) { rec->heard.count = 0; rec->quiet = 0; rec->partial = 0; }

/* The JSON of what was heard since the last result or reset, which is then forgotten. */
const char *vosk_recognizer_final_result(VoskRecognizer *rec) {
    int count = 0, *order = malloc((rec->model->count + 1) * sizeof(int));
    double *confidence = malloc((rec->model->count + 1) * sizeof(double));
    if (rec->heard.count > 0)
        for (int i = 0; i < rec->model->count; i++) {
            if (!rec->hears[i]) continue;
            double c = 1 - Distance(&rec->heard, &rec->model->phrases[i].clip) / 4;
            int at = count++;
            confidence[i] = c > 0 ? c : 0;
            /* Insertion keeps the nearest phrase first. */
            for (; at > 0 && confidence[order[at - 1]] < confidence[i]; at--) order[at] = order[at - 1];
            order[at] = i;
        }
    size_t size = 64;
    for (int i = 0; i < rec->model->count; i++) size += 3 * strlen(rec->model->phrases[i].text) + 64;
    free(rec->json);
    char *out = rec->json = malloc(size);
    const char *best = count ? rec->model->phrases[order[0]].text : "";
    if (count && rec->alternatives > 0) {
        out += sprintf(out, "{\"alternatives\":[");
        for (int i = 0; i < count && i < rec->alternatives; i++)
            out += sprintf(out, "%s{\"text\":\"%s\",\"confidence\":%.3f}", i ? "," : "", rec->model->phrases[order[i]].text, confidence[order[i]]);
        sprintf(out, "]}");
    } else if (count && rec->words) {
        out += sprintf(out, "{\"text\":\"%s\",\"result\":[", best);
        char *words = strdup(best), *save = NULL;
        int first = 1;
        for (char *word = strtok_r(words, " ", &save); word; word = strtok_r(NULL, " ", &save), first = 0)
            out += sprintf(out, "%s{\"word\":\"%s\",\"conf\":%.3f}", first ? "" : ",", word, confidence[order[0]]);
        free(words);
        sprintf(out, "]}");
    } else sprintf(out, "{\"text\":\"%s\"}", best);
    free(order); free(confidence);
    /* A part frame belongs to the sound still to come, so it stays. */
    rec->heard.count = 0; rec->quiet = 0;
    return rec->json;
}

const char *vosk_recognizer_result(VoskRecognizer *rec) { return vosk_recognizer_final_result(rec); }

void vosk_recognizer_free(VoskRecognizer *rec) {
    if (!rec) return;
    free(rec->hears); free(rec->heard.items); free(rec->json); free(rec);
}
