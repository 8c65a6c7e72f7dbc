/*
 * Stand-in for the vendor's native fingerprint toolkit DorlaVo.dll (reader driver, extractor,
 * matcher, image codecs, licensing), which cannot be had here. It is not the toolkit: it exports
 * the Gr* functions that PrinoMex's DorlaVoProxy imports, with the structs laid out as
 * DataTypes/Native/Structs.cs and DataTypes/Enumerators.cs marshal them, answers with Constants'
 * codes and computes every result from its input.
 * - The reader is the folder named by DORLAVO_SENSOR_DIR: plugged while it exists, and each new
 *   binary PGM file (P5, 8-bit) that appears in it while capturing is one finger on the reader.
 * - A template is a list of Minutia-shaped points, one for each block of the image's ridge
 *   orientation field (position, ridge angle, coherence, density); the matcher aligns two such
 *   lists and scores how many points agree.
 * - "WSQ" is a lossless container of this stand-in's own (a header and the pixels), not the FBI
 *   codec.
 * - No licence is accepted: GrInitialize answers GR_ERROR_NO_VALID_LICENSE and leaves the library
 *   uninitialised, and GrInstallLicense always refuses: there is no licence server. Only a test's
 *   own call to StandInAcceptLicense, which nothing in PrinoMex or DotNetSample makes, lets
 *   GrInitialize succeed; no setting, environment variable, file or date does.
 * Built by DorlaVo.targets into libDorlaVo.so, which Mono loads for [DllImport("DorlaVo.dll")].
 */
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* Codes from Constants.cs */
#define GR_OK 0
#define GR_NOT_MATCH 0
#define GR_MATCH 1
#define GR_ERROR_CAPTURE_INITIALIZE_FAIL -2
#define GR_ERROR_NOT_INITIALIZED -3
#define GR_ERROR_NO_VALID_LICENSE -5
#define GR_ERROR_NULL_ARGUMENT -6
#define GR_ERROR_ALLOC -8
#define GR_ERROR_PARAMETERS -9
#define GR_ERROR_SIZE_OFF_RANGE -109
#define GR_ERROR_RES_OFF_RANGE -110
#define GR_ERROR_NOT_ENOUGH_SPACE -114
#define GR_ERROR_BAD_QUALITY -115
#define GR_ERROR_PROCESSED_IMAGE_NOT_EXTRACTED -116
#define GR_ERROR_INVALID_TEMPLATE_FORMAT -117
#define GR_ERROR_INVALID_ID_SENSOR -204
#define GR_ERROR_SENSOR_NOT_CAPTURING -205
#define GR_ERROR_SENSOR -209
#define GR_ERROR_INTERNET_CONNECTION -302
#define GR_ERROR_INVALID_IMAGE_FORMAT -502
#define GR_ERROR_INVALID_TEMPLATE -504
#define GR_ERROR_CANNOT_OPEN_FILE -505
#define GR_FINGER_UP 10
#define GR_FINGER_DOWN 11
#define GR_UNPLUG 20
#define GR_PLUG 21
#define GR_MAX_IMAGE_SIZE 1280
#define GR_MIN_IMAGE_SIZE 50
#define GR_MAX_RESOLUTION 1000
#define GR_MIN_RESOLUTION 125
#define GR_MAX_SIZE_TEMPLATE 20000
#define GR_MIN_THRESHOLD 10
#define GR_MAX_THRESHOLD 200
#define GR_ROT_MAX 180
#define GR_DEFAULT_RES 500
#define GR_DEFAULT_VERI_THRESHOLD 20
#define GR_IMAGE_NO_COLOR 0x1FFFFFFF

/* Enumerators.cs */
enum { FORMAT_RAW = 0, FORMAT_RGB = 1, FORMAT_WSQ = 9 };
enum { ENCODING_BASE64 = 0, ENCODING_ASCII = 1, ENCODING_NORMAL = 2 };
enum { TEMPLATE_FORMAT_FIRST = 1, TEMPLATE_FORMAT_LAST = 9 };
enum { CAPTURE_TYPE_LAST = 0x0B };

/* Layouts as marshalled: Pack = 1, bool as a 4-byte BOOL unless marked I1 */
#pragma pack(push, 1)
typedef struct { int32_t direction, reversions, slips, frames; uint8_t dirty_start, dirty_latter; } GrQuality;
typedef struct { uint8_t *buffer; int32_t length, width, height, resolution, format; GrQuality quality; } GrImage;
typedef struct { uint8_t *buffer; int32_t size, quality, format, encoding; } GrTemplate;
typedef struct { int16_t x, y, angles[3]; int32_t type, edited; } GrMinutia;
typedef struct { uint32_t major, minor, build, revision; } GrVersionInfo;
typedef struct { int32_t threshold, rotation_tolerance; } GrVerifyParameters;
typedef struct { int32_t minutiae, matched_minutiae, segment, matched_segment, direction, matched_direction; } GrDisplayColors;
typedef struct { uint8_t singularities, processed_images, fft; } GrExtractionParameters;
#pragma pack(pop)

typedef void (*GrStatusCallback)(const char *sensor, int event);
typedef void (*GrFingerCallback)(const char *sensor, int event);
typedef void (*GrImageCallback)(const char *sensor, GrImage *image);

/* A template holds at most this many points, so its text forms stay under GR_MAX_SIZE_TEMPLATE. */
#define MAX_POINTS 500
/* Binary template: "DV", format byte, point count (16-bit little endian), then the points. */
#define TEMPLATE_HEADER 5
/* WSQ container: "DVWQ", then width, height and resolution (32-bit little endian), then pixels. */
#define WSQ_HEADER 16
/* Two points agree when this close (in pixels) and their ridge angles within this many degrees. */
#define AGREE_DISTANCE 12
#define ANGLE_TOLERANCE 15
#define POLL_MICROSECONDS 50000

typedef struct { int count; GrMinutia points[MAX_POINTS]; } Features;

/* Per-block analysis of an image: the orientation field the template is made of. */
typedef struct {
    int width, height, step, cols, rows;
    float *angle, *coherence, *density;
    uint8_t *foreground;
} Field;

typedef struct { char *name; struct stat st; } SeenFile;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized, license_accepted;
static GrVerifyParameters verify_parameters;
static GrDisplayColors display_colors;
static GrExtractionParameters extraction_parameters;
static char *license_folder, *license_host;

/* Maps of the last extraction, image sized: quality, direction, density. */
static uint8_t *processed[3];
static int processed_width, processed_height;

static Features consolidated;
static int consolidated_images;

static struct {
    pthread_t thread;
    unsigned generation;
    int running, plugged, capturing, capture_type;
    char *folder, *reader_info;
    GrStatusCallback on_status;
    GrFingerCallback on_finger;
    GrImageCallback on_image, on_frame;
    SeenFile *seen;
    int seen_count;
} reader;

/* ---------------------------------------------------------------- memory */

static GrImage *new_image(int width, int height, int resolution, int format, int length)
{
    GrImage *image = calloc(1, sizeof(GrImage));
    if (!image)
        return NULL;
    image->buffer = malloc(length > 0 ? length : 1);
    if (!image->buffer) {
        free(image);
        return NULL;
    }
    image->length = length;
    image->width = width;
    image->height = height;
    image->resolution = resolution;
    image->format = format;
    return image;
}

static void free_image(GrImage *image)
{
    if (image) {
        free(image->buffer);
        free(image);
    }
}

EXPORT int GrFreeImage(GrImage **image)
{
    if (!image)
        return GR_ERROR_NULL_ARGUMENT;
    free_image(*image);
    *image = NULL;
    return GR_OK;
}

EXPORT int GrFreeTemplate(GrTemplate **tpt)
{
    if (!tpt)
        return GR_ERROR_NULL_ARGUMENT;
    if (*tpt) {
        free((*tpt)->buffer);
        free(*tpt);
        *tpt = NULL;
    }
    return GR_OK;
}

/* ---------------------------------------------------------------- images */

static void put32(uint8_t *p, uint32_t v)
{
    p[0] = v;
    p[1] = v >> 8;
    p[2] = v >> 16;
    p[3] = v >> 24;
}

static uint32_t get32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* The grey pixels of a Raw image or of a WSQ container, without copying them. */
static int image_pixels(const GrImage *image, const uint8_t **pixels, int *width, int *height)
{
    if (!image || !image->buffer)
        return GR_ERROR_NULL_ARGUMENT;
    if (image->format == FORMAT_RAW) {
        *width = image->width;
        *height = image->height;
        if (*width <= 0 || *height <= 0 || image->length < *width * *height)
            return GR_ERROR_PARAMETERS;
        *pixels = image->buffer;
        return GR_OK;
    }
    if (image->format == FORMAT_WSQ) {
        if (image->length < WSQ_HEADER || memcmp(image->buffer, "DVWQ", 4))
            return GR_ERROR_INVALID_IMAGE_FORMAT;
        *width = get32(image->buffer + 4);
        *height = get32(image->buffer + 8);
        if (*width <= 0 || *height <= 0 || *width > 65535 || *height > 65535
            || image->length - WSQ_HEADER < *width * *height)
            return GR_ERROR_INVALID_IMAGE_FORMAT;
        *pixels = image->buffer + WSQ_HEADER;
        return GR_OK;
    }
    return GR_ERROR_INVALID_IMAGE_FORMAT;
}

/* Builds a Raw or WSQ image from grey pixels. */
static int make_image(const uint8_t *pixels, int width, int height, int resolution, int format, GrImage **out)
{
    int header = format == FORMAT_WSQ ? WSQ_HEADER : 0;
    if (format != FORMAT_RAW && format != FORMAT_WSQ)
        return GR_ERROR_INVALID_IMAGE_FORMAT;
    *out = new_image(width, height, resolution, format, header + width * height);
    if (!*out)
        return GR_ERROR_ALLOC;
    if (header) {
        memcpy((*out)->buffer, "DVWQ", 4);
        put32((*out)->buffer + 4, width);
        put32((*out)->buffer + 8, height);
        put32((*out)->buffer + 12, resolution);
    }
    memcpy((*out)->buffer + header, pixels, (size_t)width * height);
    return GR_OK;
}

static int read_file(const char *path, uint8_t **data, long *length)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return GR_ERROR_CANNOT_OPEN_FILE;
    fseek(f, 0, SEEK_END);
    *length = ftell(f);
    rewind(f);
    *data = malloc(*length > 0 ? *length : 1);
    if (!*data || fread(*data, 1, *length, f) != (size_t)*length) {
        free(*data);
        fclose(f);
        return GR_ERROR_CANNOT_OPEN_FILE;
    }
    fclose(f);
    return GR_OK;
}

/* Reads one header number of a PGM file, passing white space and comments. */
static int pgm_number(const uint8_t *data, long length, long *pos)
{
    int value = 0, digits = 0;
    while (*pos < length) {
        if (data[*pos] == '#')
            while (*pos < length && data[*pos] != '\n')
                (*pos)++;
        else if (data[*pos] == ' ' || data[*pos] == '\t' || data[*pos] == '\r' || data[*pos] == '\n')
            (*pos)++;
        else
            break;
    }
    while (*pos < length && data[*pos] >= '0' && data[*pos] <= '9' && value < 100000) {
        value = value * 10 + data[(*pos)++] - '0';
        digits++;
    }
    return digits ? value : -1;
}

/* A binary 8-bit PGM as a Raw image at the default resolution; values are scaled to 0..255. */
static int parse_pgm(const uint8_t *data, long length, GrImage **out)
{
    long pos = 2;
    int width, height, maxval;
    if (length < 2 || data[0] != 'P' || data[1] != '5')
        return GR_ERROR_INVALID_IMAGE_FORMAT;
    width = pgm_number(data, length, &pos);
    height = pgm_number(data, length, &pos);
    maxval = pgm_number(data, length, &pos);
    if (width <= 0 || height <= 0 || maxval <= 0 || maxval > 255)
        return GR_ERROR_INVALID_IMAGE_FORMAT;
    pos++;
    if (length - pos < (long)width * height)
        return GR_ERROR_CANNOT_OPEN_FILE;
    *out = new_image(width, height, GR_DEFAULT_RES, FORMAT_RAW, width * height);
    if (!*out)
        return GR_ERROR_ALLOC;
    for (long i = 0; i < (long)width * height; i++)
        (*out)->buffer[i] = data[pos + i] * 255 / maxval;
    return GR_OK;
}

static int load_image(const char *path, GrImage **out)
{
    uint8_t *data;
    long length;
    int code = read_file(path, &data, &length);
    if (code < 0)
        return code;
    if (length >= WSQ_HEADER && !memcmp(data, "DVWQ", 4)) {
        GrImage probe = { data, (int32_t)length, 0, 0, 0, FORMAT_WSQ, { 0 } };
        const uint8_t *pixels;
        int width, height;
        code = image_pixels(&probe, &pixels, &width, &height);
        if (code >= 0)
            code = make_image(pixels, width, height, get32(data + 12), FORMAT_WSQ, out);
    } else {
        code = parse_pgm(data, length, out);
    }
    free(data);
    return code;
}

/* ---------------------------------------------------------------- analysis */

static void free_field(Field *field)
{
    free(field->angle);
    free(field->coherence);
    free(field->density);
    free(field->foreground);
}

/*
 * Splits the image into square blocks (larger on big images, so a template keeps to MAX_POINTS)
 * and finds in each the ridge direction and its coherence from the pixel gradients, the ridge
 * density from the crossings of the block's mean across the ridges, and whether the block is
 * fingerprint (contrast and a clear direction) or background.
 */
static int analyse(const uint8_t *pixels, int width, int height, Field *field)
{
    int step = (int)ceil(sqrt((double)width * height / MAX_POINTS));
    memset(field, 0, sizeof(Field));
    field->width = width;
    field->height = height;
    field->step = step = step < 16 ? 16 : step;
    field->cols = width / step;
    field->rows = height / step;
    int blocks = field->cols * field->rows;
    field->angle = calloc(blocks + 1, sizeof(float));
    field->coherence = calloc(blocks + 1, sizeof(float));
    field->density = calloc(blocks + 1, sizeof(float));
    field->foreground = calloc(blocks + 1, 1);
    if (!field->angle || !field->coherence || !field->density || !field->foreground) {
        free_field(field);
        return GR_ERROR_ALLOC;
    }
    for (int by = 0; by < field->rows; by++) {
        for (int bx = 0; bx < field->cols; bx++) {
            double gxx = 0, gyy = 0, gxy = 0, sum = 0, sum2 = 0;
            int x0 = bx * step, y0 = by * step, n = step * step;
            for (int y = y0; y < y0 + step; y++) {
                for (int x = x0; x < x0 + step; x++) {
                    int xl = x > 0 ? x - 1 : x, xr = x < width - 1 ? x + 1 : x;
                    int yu = y > 0 ? y - 1 : y, yd = y < height - 1 ? y + 1 : y;
                    double gx = pixels[y * width + xr] - pixels[y * width + xl];
                    double gy = pixels[yd * width + x] - pixels[yu * width + x];
                    double v = pixels[y * width + x];
                    gxx += gx * gx;
                    gyy += gy * gy;
                    gxy += gx * gy;
                    sum += v;
                    sum2 += v * v;
                }
            }
            int b = by * field->cols + bx;
            double mean = sum / n, variance = sum2 / n - mean * mean;
            double coherence = gxx + gyy > 0 ? sqrt((gxx - gyy) * (gxx - gyy) + 4 * gxy * gxy) / (gxx + gyy) : 0;
            /* The gradient runs across the ridges; the ridges run at right angles to it. */
            double across = 0.5 * atan2(2 * gxy, gxx - gyy);
            double angle = across + M_PI / 2;
            if (angle >= M_PI)
                angle -= M_PI;
            int crossings = 0, last = 0;
            double cx = x0 + step / 2.0, cy = y0 + step / 2.0;
            for (int i = -step / 2; i < step / 2; i++) {
                int x = (int)(cx + i * cos(across)), y = (int)(cy + i * sin(across));
                if (x < 0 || y < 0 || x >= width || y >= height)
                    continue;
                int side = pixels[y * width + x] > mean ? 1 : -1;
                if (last && side != last)
                    crossings++;
                last = side;
            }
            field->angle[b] = (float)angle;
            field->coherence[b] = (float)coherence;
            field->density[b] = (float)crossings / step;
            field->foreground[b] = variance >= 100 && coherence >= 0.3;
        }
    }
    return GR_OK;
}

/* 1 (best) to 5 (worst), from how much of the image is fingerprint and how clear its ridges are. */
static int nfiq_of(const Field *field)
{
    double clarity = 0;
    int blocks = field->cols * field->rows;
    for (int b = 0; b < blocks; b++)
        if (field->foreground[b])
            clarity += field->coherence[b];
    clarity = blocks ? clarity / blocks : 0;
    return clarity >= 0.6 ? 1 : clarity >= 0.45 ? 2 : clarity >= 0.3 ? 3 : clarity >= 0.15 ? 4 : 5;
}

static void field_points(const Field *field, Features *features)
{
    features->count = 0;
    for (int by = 0; by < field->rows; by++) {
        for (int bx = 0; bx < field->cols; bx++) {
            int b = by * field->cols + bx;
            if (!field->foreground[b] || features->count >= MAX_POINTS)
                continue;
            GrMinutia *m = &features->points[features->count++];
            memset(m, 0, sizeof(GrMinutia));
            m->x = bx * field->step + field->step / 2;
            m->y = by * field->step + field->step / 2;
            m->angles[0] = (int16_t)lround(field->angle[b] * 180 / M_PI) % 180;
            m->angles[1] = (int16_t)lround(field->coherence[b] * 100);
            m->angles[2] = (int16_t)lround(field->density[b] * 100);
        }
    }
}

static void drop_processed(void)
{
    for (int type = 0; type < 3; type++) {
        free(processed[type]);
        processed[type] = NULL;
    }
}

/* Keeps the field as the three processed images that GrGetProcessedImage hands out. */
static void keep_processed(const Field *field)
{
    size_t size = (size_t)field->width * field->height;
    drop_processed();
    for (int type = 0; type < 3; type++) {
        processed[type] = calloc(size, 1);
        if (!processed[type])
            continue;
        for (int y = 0; y < field->rows * field->step; y++) {
            for (int x = 0; x < field->cols * field->step; x++) {
                int b = (y / field->step) * field->cols + x / field->step;
                double value = type == 0 ? field->foreground[b] * field->coherence[b] * 255
                    : type == 1 ? field->angle[b] * 255 / M_PI
                    : field->density[b] * 255;
                processed[type][(size_t)y * field->width + x] = value > 255 ? 255 : (uint8_t)value;
            }
        }
    }
    processed_width = field->width;
    processed_height = field->height;
}

static int check_size(const GrImage *image, int width, int height)
{
    if (width < GR_MIN_IMAGE_SIZE || height < GR_MIN_IMAGE_SIZE || width > GR_MAX_IMAGE_SIZE || height > GR_MAX_IMAGE_SIZE)
        return GR_ERROR_SIZE_OFF_RANGE;
    if (image->resolution < GR_MIN_RESOLUTION || image->resolution > GR_MAX_RESOLUTION)
        return GR_ERROR_RES_OFF_RANGE;
    return GR_OK;
}

/* The points of an image; a blank image, or one with no fingerprint in it, has none to give. */
static int extract_features(const GrImage *image, Features *features, int *nfiq)
{
    const uint8_t *pixels;
    int width, height, code;
    Field field;
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0 || (code = check_size(image, width, height)) < 0)
        return code;
    if ((code = analyse(pixels, width, height, &field)) < 0)
        return code;
    field_points(&field, features);
    *nfiq = nfiq_of(&field);
    if (extraction_parameters.processed_images)
        keep_processed(&field);
    else
        drop_processed();
    free_field(&field);
    return features->count ? GR_OK : GR_ERROR_BAD_QUALITY;
}

/* ---------------------------------------------------------------- templates */

static const char BASE64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
static const char HEX[] = "0123456789ABCDEF";

static int base64_value(uint8_t c)
{
    const char *p = c ? strchr(BASE64, c) : NULL;
    return p ? (int)(p - BASE64) : -1;
}

static int hex_value(uint8_t c)
{
    const char *p = c ? strchr(HEX, c >= 'a' && c <= 'f' ? c - 32 : c) : NULL;
    return p ? (int)(p - HEX) : -1;
}

/* The template's bytes, from the text form its encoding names. */
static int decode_template(const GrTemplate *tpt, uint8_t **bytes, int *length)
{
    const uint8_t *in = tpt->buffer;
    int n = tpt->size;
    if (n < 0)
        return GR_ERROR_INVALID_TEMPLATE;
    *bytes = malloc(n > 0 ? n : 1);
    if (!*bytes)
        return GR_ERROR_ALLOC;
    if (tpt->encoding == ENCODING_NORMAL) {
        memcpy(*bytes, in, n);
        *length = n;
    } else if (tpt->encoding == ENCODING_ASCII) {
        *length = n / 2;
        for (int i = 0; i < *length; i++) {
            int hi = hex_value(in[2 * i]), lo = hex_value(in[2 * i + 1]);
            if (hi < 0 || lo < 0 || n % 2)
                goto invalid;
            (*bytes)[i] = hi << 4 | lo;
        }
    } else if (tpt->encoding == ENCODING_BASE64) {
        if (n % 4)
            goto invalid;
        *length = 0;
        for (int i = 0; i < n; i += 4) {
            int v[4], pad = 0;
            for (int j = 0; j < 4; j++) {
                if (in[i + j] == '=' && i + 4 == n && j >= 2) {
                    v[j] = 0;
                    pad++;
                } else if (pad || (v[j] = base64_value(in[i + j])) < 0) {
                    goto invalid;
                }
            }
            uint32_t bits = v[0] << 18 | v[1] << 12 | v[2] << 6 | v[3];
            (*bytes)[(*length)++] = bits >> 16;
            if (pad < 2)
                (*bytes)[(*length)++] = bits >> 8;
            if (pad < 1)
                (*bytes)[(*length)++] = bits;
        }
    } else {
        free(*bytes);
        return GR_ERROR_PARAMETERS;
    }
    return GR_OK;
invalid:
    free(*bytes);
    return GR_ERROR_INVALID_TEMPLATE;
}

/* Reads a template in the format and encoding its struct states; it must be in that format. */
static int parse_template(const GrTemplate *tpt, Features *features)
{
    uint8_t *bytes;
    int length, code;
    if (!tpt || (!tpt->buffer && tpt->size))
        return GR_ERROR_NULL_ARGUMENT;
    if ((code = decode_template(tpt, &bytes, &length)) < 0)
        return code;
    int count = length >= TEMPLATE_HEADER ? bytes[3] | bytes[4] << 8 : -1;
    if (count < 0 || count > MAX_POINTS || memcmp(bytes, "DV", 2) || length != TEMPLATE_HEADER + count * (int)sizeof(GrMinutia))
        code = GR_ERROR_INVALID_TEMPLATE;
    else if (bytes[2] != tpt->format)
        code = GR_ERROR_INVALID_TEMPLATE_FORMAT;
    else {
        features->count = count;
        memcpy(features->points, bytes + TEMPLATE_HEADER, count * sizeof(GrMinutia));
    }
    free(bytes);
    return code;
}

static int make_template(const Features *features, int format, int encoding, int quality, GrTemplate **out)
{
    int length = TEMPLATE_HEADER + features->count * (int)sizeof(GrMinutia), size;
    uint8_t bytes[TEMPLATE_HEADER + MAX_POINTS * sizeof(GrMinutia)];
    if (format < TEMPLATE_FORMAT_FIRST || format > TEMPLATE_FORMAT_LAST)
        return GR_ERROR_INVALID_TEMPLATE_FORMAT;
    if (encoding != ENCODING_NORMAL && encoding != ENCODING_ASCII && encoding != ENCODING_BASE64)
        return GR_ERROR_PARAMETERS;
    memcpy(bytes, "DV", 2);
    bytes[2] = format;
    bytes[3] = features->count;
    bytes[4] = features->count >> 8;
    memcpy(bytes + TEMPLATE_HEADER, features->points, features->count * sizeof(GrMinutia));
    size = encoding == ENCODING_NORMAL ? length : encoding == ENCODING_ASCII ? 2 * length : (length + 2) / 3 * 4;
    if (size > GR_MAX_SIZE_TEMPLATE)
        return GR_ERROR_NOT_ENOUGH_SPACE;
    *out = calloc(1, sizeof(GrTemplate));
    if (!*out || !((*out)->buffer = malloc(size))) {
        free(*out);
        return GR_ERROR_ALLOC;
    }
    uint8_t *o = (*out)->buffer;
    if (encoding == ENCODING_NORMAL) {
        memcpy(o, bytes, length);
    } else if (encoding == ENCODING_ASCII) {
        for (int i = 0; i < length; i++) {
            o[2 * i] = HEX[bytes[i] >> 4];
            o[2 * i + 1] = HEX[bytes[i] & 15];
        }
    } else {
        for (int i = 0, j = 0; i < length; i += 3, j += 4) {
            uint32_t bits = bytes[i] << 16 | (i + 1 < length ? bytes[i + 1] << 8 : 0) | (i + 2 < length ? bytes[i + 2] : 0);
            o[j] = BASE64[bits >> 18 & 63];
            o[j + 1] = BASE64[bits >> 12 & 63];
            o[j + 2] = i + 1 < length ? BASE64[bits >> 6 & 63] : '=';
            o[j + 3] = i + 2 < length ? BASE64[bits & 63] : '=';
        }
    }
    (*out)->size = size;
    (*out)->quality = quality;
    (*out)->format = format;
    (*out)->encoding = encoding;
    return GR_OK;
}

/* ---------------------------------------------------------------- matching */

typedef struct { double cos, sin, cx, cy, dx, dy; int rotation; } Transform;

static int angle_difference(int a, int b)
{
    int d = abs(a - b) % 180;
    return d > 90 ? 180 - d : d;
}

static void centroid(const Features *f, double *x, double *y)
{
    *x = *y = 0;
    for (int i = 0; i < f->count; i++) {
        *x += f->points[i].x;
        *y += f->points[i].y;
    }
    if (f->count) {
        *x /= f->count;
        *y /= f->count;
    }
}

/* Where a query point lands in the reference's frame: turned about the query's centre, then moved. */
static void apply(const Transform *t, const GrMinutia *m, double *x, double *y, int *angle)
{
    double rx = m->x - t->cx, ry = m->y - t->cy;
    *x = rx * t->cos - ry * t->sin + t->cx + t->dx;
    *y = rx * t->sin + ry * t->cos + t->cy + t->dy;
    *angle = ((m->angles[0] + t->rotation) % 180 + 180) % 180;
}

/* A reference point, not yet used, close to where the query point lands and with its ridge angle; -1 if none. */
static int partner(const Transform *t, const GrMinutia *m, const Features *reference, const uint8_t *used)
{
    double x, y;
    int angle;
    apply(t, m, &x, &y, &angle);
    for (int j = 0; j < reference->count; j++) {
        const GrMinutia *r = &reference->points[j];
        if ((!used || !used[j]) && fabs(r->x - x) <= AGREE_DISTANCE && fabs(r->y - y) <= AGREE_DISTANCE
            && angle_difference(angle, r->angles[0]) <= ANGLE_TOLERANCE)
            return j;
    }
    return -1;
}

/* How many query points have a reference point of their own that agrees with them. */
static int count_agreeing(const Features *query, const Features *reference, const Transform *t, uint8_t *used)
{
    int agreeing = 0;
    memset(used, 0, reference->count);
    for (int i = 0; i < query->count; i++) {
        int j = partner(t, &query->points[i], reference, used);
        if (j >= 0) {
            used[j] = 1;
            agreeing++;
        }
    }
    return agreeing;
}

/*
 * Tries each rotation within the tolerance (5 degree steps); for each, every pair of points with
 * the same ridge angle votes for the shift between them, and the most voted shift is checked by
 * counting the points that agree. The score, 0 to 200, is 200 * agreeing^2 / (|query| |reference|).
 */
static int match(const Features *query, const Features *reference, int tolerance, Transform *best)
{
    enum { BIN = 8, SPAN = 2 * GR_MAX_IMAGE_SIZE / BIN + 1 };
    int best_agreeing = -1;
    uint16_t *votes = malloc(sizeof(uint16_t) * SPAN * SPAN);
    uint8_t *used = malloc(reference->count + 1);
    if (!query->count || !reference->count || !votes || !used) {
        free(votes);
        free(used);
        return 0;
    }
    for (int step = 0; step <= 2 * (tolerance / 5); step++) {
        /* 0, +5, -5, +10, -10 ...: the smaller turn wins a tie */
        int rotation = (step + 1) / 2 * 5 * (step % 2 ? 1 : -1);
        Transform t = { cos(rotation * M_PI / 180), sin(rotation * M_PI / 180), 0, 0, 0, 0, rotation };
        int top = 0, top_bin = SPAN / 2 * SPAN + SPAN / 2;
        centroid(query, &t.cx, &t.cy);
        memset(votes, 0, sizeof(uint16_t) * SPAN * SPAN);
        for (int i = 0; i < query->count; i++) {
            double x, y;
            int angle;
            apply(&t, &query->points[i], &x, &y, &angle);
            for (int j = 0; j < reference->count; j++) {
                const GrMinutia *r = &reference->points[j];
                if (angle_difference(angle, r->angles[0]) > ANGLE_TOLERANCE)
                    continue;
                int bx = (int)lround((r->x - x) / BIN) + SPAN / 2, by = (int)lround((r->y - y) / BIN) + SPAN / 2;
                if (bx < 0 || by < 0 || bx >= SPAN || by >= SPAN)
                    continue;
                int bin = by * SPAN + bx;
                if (votes[bin] < UINT16_MAX && ++votes[bin] > top) {
                    top = votes[bin];
                    top_bin = bin;
                }
            }
        }
        t.dx = (top_bin % SPAN - SPAN / 2) * BIN;
        t.dy = (top_bin / SPAN - SPAN / 2) * BIN;
        int agreeing = count_agreeing(query, reference, &t, used);
        if (agreeing > best_agreeing) {
            best_agreeing = agreeing;
            *best = t;
        }
    }
    free(votes);
    free(used);
    return (int)lround(200.0 * best_agreeing * best_agreeing / ((double)query->count * reference->count));
}

/* ---------------------------------------------------------------- start */

static void reset_engine(void)
{
    verify_parameters.threshold = GR_DEFAULT_VERI_THRESHOLD;
    verify_parameters.rotation_tolerance = 30;
    display_colors = (GrDisplayColors){ 0xFF0000, 0x00FF00, 0x0000FF, 0x00FFFF, 0xFFFF00, 0xFF00FF };
    extraction_parameters = (GrExtractionParameters){ 0, 1, 0 };
    drop_processed();
    consolidated.count = consolidated_images = 0;
}

/* Not the toolkit's: the tests' own switch for the licence; non-zero accepts, zero refuses again. */
EXPORT int StandInAcceptLicense(int accept)
{
    pthread_mutex_lock(&lock);
    license_accepted = accept != 0;
    pthread_mutex_unlock(&lock);
    return GR_OK;
}

/* Refuses unless a test has accepted the licence, since no licence can be judged here. */
EXPORT int GrInitialize(void)
{
    pthread_mutex_lock(&lock);
    if (!license_accepted) {
        pthread_mutex_unlock(&lock);
        return GR_ERROR_NO_VALID_LICENSE;
    }
    if (!initialized)
        reset_engine();
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return GR_OK;
}

static void stop_reader(void);

EXPORT int GrFinalize(void)
{
    pthread_mutex_lock(&lock);
    int was = initialized;
    initialized = 0;
    pthread_mutex_unlock(&lock);
    if (!was)
        return GR_ERROR_NOT_INITIALIZED;
    stop_reader();
    pthread_mutex_lock(&lock);
    reset_engine();
    pthread_mutex_unlock(&lock);
    return GR_OK;
}

EXPORT int GrVersion(GrVersionInfo *version)
{
    if (!version)
        return GR_ERROR_NULL_ARGUMENT;
    *version = (GrVersionInfo){ 1, 0, 0, 0 };
    return GR_OK;
}

/* Takes the lock when the library is initialized; otherwise answers the code to return. */
static int enter(void)
{
    pthread_mutex_lock(&lock);
    if (initialized)
        return GR_OK;
    pthread_mutex_unlock(&lock);
    return GR_ERROR_NOT_INITIALIZED;
}

static int leave(int code)
{
    pthread_mutex_unlock(&lock);
    return code;
}

/* ---------------------------------------------------------------- reader */

static int is_reader(const char *sensor)
{
    return sensor && reader.running && reader.plugged && !strcmp(sensor, reader.folder);
}

/* enter(), for a call on the plugged reader. */
static int enter_reader(const char *sensor)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!is_reader(sensor))
        return leave(GR_ERROR_INVALID_ID_SENSOR);
    return GR_OK;
}

static void forget_seen(void)
{
    for (int i = 0; i < reader.seen_count; i++)
        free(reader.seen[i].name);
    free(reader.seen);
    reader.seen = NULL;
    reader.seen_count = 0;
}

static SeenFile *find_seen(const char *name)
{
    for (int i = 0; i < reader.seen_count; i++)
        if (!strcmp(reader.seen[i].name, name))
            return &reader.seen[i];
    return NULL;
}

/* Notes a file as it is now, so that only a new or rewritten file counts as a new finger. */
static void mark_seen(const char *name, const struct stat *st)
{
    SeenFile *seen = find_seen(name);
    if (!seen) {
        SeenFile *grown = realloc(reader.seen, (reader.seen_count + 1) * sizeof(SeenFile));
        char *copy = strdup(name);
        if (!grown || !copy) {
            free(copy);
            if (grown)
                reader.seen = grown;
            return;
        }
        reader.seen = grown;
        seen = &reader.seen[reader.seen_count++];
        seen->name = copy;
    }
    seen->st = *st;
}

static int is_new(const char *name, const struct stat *st)
{
    SeenFile *seen = find_seen(name);
    return !seen || seen->st.st_mtim.tv_sec != st->st_mtim.tv_sec || seen->st.st_mtim.tv_nsec != st->st_mtim.tv_nsec
        || seen->st.st_size != st->st_size || seen->st.st_ino != st->st_ino;
}

/*
 * Looks in the reader's folder for the oldest new file (newest when asked for the newest of all)
 * and loads it; a file still being written is left for the next look. Answers 1 with the image,
 * 0 when there is none. Called with the lock held.
 */
static int next_finger(int newest_of_all, GrImage **image)
{
    DIR *dir = opendir(reader.folder);
    struct dirent *entry;
    char chosen[4096] = "";
    struct stat chosen_st = { 0 };
    if (!dir)
        return 0;
    while ((entry = readdir(dir))) {
        char path[4096];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", reader.folder, entry->d_name);
        if (stat(path, &st) || !S_ISREG(st.st_mode) || (!newest_of_all && !is_new(entry->d_name, &st)))
            continue;
        int later = st.st_mtim.tv_sec > chosen_st.st_mtim.tv_sec
            || (st.st_mtim.tv_sec == chosen_st.st_mtim.tv_sec && st.st_mtim.tv_nsec > chosen_st.st_mtim.tv_nsec);
        if (!*chosen || (newest_of_all ? later : !later)) {
            snprintf(chosen, sizeof chosen, "%s", entry->d_name);
            chosen_st = st;
        }
    }
    closedir(dir);
    if (!*chosen)
        return 0;
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", reader.folder, chosen);
    if (load_image(path, image) == GR_ERROR_CANNOT_OPEN_FILE)
        return 0;
    mark_seen(chosen, &chosen_st);
    if (*image && (*image)->format != FORMAT_RAW) {
        free_image(*image);
        *image = NULL;
    }
    return *image != NULL;
}

/* Set on the threads that run the reader's callbacks. */
static __thread int in_callback;

/* What the reader's thread reports: a status event, or a finger with its image. */
typedef struct {
    const char *sensor;
    GrStatusCallback on_status;
    int event;
    GrImage *image;
    GrFingerCallback on_finger;
    GrImageCallback on_image, on_frame;
} Report;

static void deliver(const char *sensor, GrImage *image, GrFingerCallback on_finger, GrImageCallback on_image, GrImageCallback on_frame);

static void *run_report(void *argument)
{
    Report *report = argument;
    in_callback = 1;
    if (report->image)
        deliver(report->sensor, report->image, report->on_finger, report->on_image, report->on_frame);
    else
        report->on_status(report->sensor, report->event);
    return NULL;
}

/*
 * Runs a report's callbacks on a thread of their own that ends with them, and waits for it: the
 * reader's thread never enters the caller's runtime, which would otherwise wait for it at exit.
 */
static void report(Report *report)
{
    pthread_t thread;
    if (!pthread_create(&thread, NULL, run_report, report))
        pthread_join(thread, NULL);
    else if (report->image)
        free_image(report->image);
}

/* One finger on the reader: down, a frame, the image, up. Called without the lock. */
static void deliver(const char *sensor, GrImage *image, GrFingerCallback on_finger, GrImageCallback on_image, GrImageCallback on_frame)
{
    GrImage *frame = NULL;
    image->quality.frames = 1;
    if (on_finger)
        on_finger(sensor, GR_FINGER_DOWN);
    if (on_frame && make_image(image->buffer, image->width, image->height, image->resolution, FORMAT_RAW, &frame) >= 0) {
        frame->quality = image->quality;
        on_frame(sensor, frame);
    }
    if (on_image)
        on_image(sensor, image);
    else
        free_image(image);
    if (on_finger)
        on_finger(sensor, GR_FINGER_UP);
}

/* The reader's thread: reports plugging and unplugging, and each new finger. */
static void *watch(void *generation)
{
    char *sensor = NULL;
    for (;;) {
        usleep(POLL_MICROSECONDS);
        struct stat st;
        GrImage *image = NULL;
        pthread_mutex_lock(&lock);
        if (reader.generation != (unsigned)(uintptr_t)generation) {
            pthread_mutex_unlock(&lock);
            break;
        }
        int present = reader.folder && !stat(reader.folder, &st) && S_ISDIR(st.st_mode);
        int changed = present != reader.plugged;
        reader.plugged = present;
        if (!present)
            reader.capturing = 0;
        if (!sensor && reader.folder)
            sensor = strdup(reader.folder);
        GrStatusCallback on_status = reader.on_status;
        GrFingerCallback on_finger = reader.on_finger;
        GrImageCallback on_image = reader.on_image, on_frame = reader.on_frame;
        if (!changed && reader.capturing)
            next_finger(0, &image);
        pthread_mutex_unlock(&lock);
        if (changed && on_status && sensor) {
            Report status = { sensor, on_status, present ? GR_PLUG : GR_UNPLUG, NULL, NULL, NULL, NULL };
            report(&status);
        }
        if (image) {
            Report finger = { sensor, NULL, 0, image, on_finger, on_image, on_frame };
            report(&finger);
        }
    }
    free(sensor);
    return NULL;
}

static void stop_reader(void)
{
    pthread_mutex_lock(&lock);
    int running = reader.running;
    pthread_t thread = reader.thread;
    reader.generation++;
    reader.running = reader.plugged = reader.capturing = 0;
    pthread_mutex_unlock(&lock);
    if (running) {
        /* A callback may finalize while the reader's thread waits for it; that thread then ends by itself. */
        if (in_callback)
            pthread_detach(thread);
        else
            pthread_join(thread, NULL);
    }
    pthread_mutex_lock(&lock);
    free(reader.folder);
    free(reader.reader_info);
    reader.folder = reader.reader_info = NULL;
    reader.on_status = NULL;
    reader.on_finger = NULL;
    reader.on_image = reader.on_frame = NULL;
    forget_seen();
    pthread_mutex_unlock(&lock);
}

EXPORT int GrCapInitialize(GrStatusCallback on_status)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    reader.on_status = on_status;
    if (reader.running)
        return leave(GR_OK);
    const char *folder = getenv("DORLAVO_SENSOR_DIR");
    reader.folder = folder && *folder ? strdup(folder) : NULL;
    reader.plugged = reader.capturing = 0;
    if (pthread_create(&reader.thread, NULL, watch, (void *)(uintptr_t)reader.generation)) {
        free(reader.folder);
        reader.folder = NULL;
        return leave(GR_ERROR_CAPTURE_INITIALIZE_FAIL);
    }
    reader.running = 1;
    return leave(GR_OK);
}

EXPORT int GrCapFinalize(void)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    int running = reader.running;
    leave(GR_OK);
    if (!running)
        return GR_ERROR_NOT_INITIALIZED;
    stop_reader();
    return GR_OK;
}

EXPORT int GrCapStartCapture(const char *sensor, GrFingerCallback on_finger, GrImageCallback on_image, GrImageCallback on_frame)
{
    int code;
    if ((code = enter_reader(sensor)) < 0)
        return code;
    reader.on_finger = on_finger;
    reader.on_image = on_image;
    reader.on_frame = on_frame;
    /* What lies in the folder now is not a finger. */
    forget_seen();
    DIR *dir = opendir(reader.folder);
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        char path[4096];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", reader.folder, entry->d_name);
        if (!stat(path, &st))
            mark_seen(entry->d_name, &st);
    }
    if (dir)
        closedir(dir);
    reader.capturing = 1;
    return leave(GR_OK);
}

EXPORT int GrCapStopCapture(const char *sensor)
{
    int code;
    if ((code = enter_reader(sensor)) < 0)
        return code;
    if (!reader.capturing)
        return leave(GR_ERROR_SENSOR_NOT_CAPTURING);
    reader.capturing = 0;
    return leave(GR_OK);
}

EXPORT int GrCapCapture(const char *sensor)
{
    GrImage *image = NULL;
    int code;
    if ((code = enter_reader(sensor)) < 0)
        return code;
    if (!reader.capturing)
        return leave(GR_ERROR_SENSOR_NOT_CAPTURING);
    if (!next_finger(1, &image))
        return leave(GR_ERROR_SENSOR);
    GrFingerCallback on_finger = reader.on_finger;
    GrImageCallback on_image = reader.on_image, on_frame = reader.on_frame;
    leave(GR_OK);
    deliver(sensor, image, on_finger, on_image, on_frame);
    return GR_OK;
}

EXPORT int GrCapSetAutomaticCaptureType(int type)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (type < 0 || type > CAPTURE_TYPE_LAST)
        return leave(GR_ERROR_PARAMETERS);
    reader.capture_type = type;
    return leave(GR_OK);
}

EXPORT int GrCapGetAutomaticCaptureType(const char *sensor, int *type)
{
    int code;
    if ((code = enter_reader(sensor)) < 0)
        return code;
    *type = reader.capture_type;
    return leave(GR_OK);
}

EXPORT int GrCapSetReaderInfo(const char *sensor, const char *info)
{
    char *copy;
    int code;
    if ((code = enter_reader(sensor)) < 0)
        return code;
    if (!info)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if (!(copy = strdup(info)))
        return leave(GR_ERROR_ALLOC);
    free(reader.reader_info);
    reader.reader_info = copy;
    return leave(GR_OK);
}

/* ---------------------------------------------------------------- extraction and matching */

EXPORT int GrSetExtractionParameters(GrExtractionParameters parameters)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    extraction_parameters = parameters;
    return leave(GR_OK);
}

/* The template's quality in Constants' image quality terms, from the image's NFIQ. */
static int quality_of(int nfiq)
{
    return nfiq <= 2 ? 2 : nfiq == 3 ? 1 : 0;
}

EXPORT int GrExtract(const GrImage *image, int format, int encoding, GrTemplate **tpt)
{
    static Features features;
    int nfiq, code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!tpt)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = extract_features(image, &features, &nfiq)) < 0)
        return leave(code);
    return leave(make_template(&features, format, encoding, quality_of(nfiq), tpt));
}

EXPORT int GrConvertTemplate(const GrTemplate *tpt, int format, int encoding, GrTemplate **result)
{
    static Features features;
    int code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!result)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = parse_template(tpt, &features)) < 0)
        return leave(code);
    /* The stand-in's points are the same in every format: only the header names the new one. */
    return leave(make_template(&features, format, encoding, tpt->quality, result));
}

EXPORT int GrSetVerifyParameters(GrVerifyParameters parameters)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (parameters.threshold < GR_MIN_THRESHOLD || parameters.threshold > GR_MAX_THRESHOLD
        || parameters.rotation_tolerance < 0 || parameters.rotation_tolerance > GR_ROT_MAX)
        return leave(GR_ERROR_PARAMETERS);
    verify_parameters = parameters;
    return leave(GR_OK);
}

EXPORT int GrGetVerifyParameters(GrVerifyParameters *parameters)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    *parameters = verify_parameters;
    return leave(GR_OK);
}

EXPORT int GrVerify(const GrTemplate *query, const GrTemplate *reference, int *score)
{
    static Features q, r;
    Transform t;
    int code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if ((code = parse_template(query, &q)) < 0 || (code = parse_template(reference, &r)) < 0)
        return leave(code);
    *score = match(&q, &r, verify_parameters.rotation_tolerance, &t);
    return leave(*score >= verify_parameters.threshold ? GR_MATCH : GR_NOT_MATCH);
}

EXPORT int GrStartConsolidation(void)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    consolidated.count = consolidated_images = 0;
    return leave(GR_OK);
}

/*
 * Adds one image: its points are aligned onto the merged ones, and those that agree with none are
 * added. Answers the merged template, the number of images and a status that rises with it.
 */
EXPORT int GrConsolidate(const GrImage *image, int format, int encoding, GrTemplate **result, int *images)
{
    static Features features;
    Transform t = { 1, 0, 0, 0, 0, 0, 0 };
    int nfiq, code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!result || !images)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = extract_features(image, &features, &nfiq)) < 0)
        return leave(code);
    if (consolidated.count == 0) {
        consolidated = features;
    } else {
        match(&features, &consolidated, verify_parameters.rotation_tolerance, &t);
        for (int i = 0; i < features.count && consolidated.count < MAX_POINTS; i++) {
            if (partner(&t, &features.points[i], &consolidated, NULL) >= 0)
                continue;
            double x, y;
            int angle;
            apply(&t, &features.points[i], &x, &y, &angle);
            GrMinutia *m = &consolidated.points[consolidated.count++];
            *m = features.points[i];
            m->x = (int16_t)lround(x);
            m->y = (int16_t)lround(y);
            m->angles[0] = angle;
        }
    }
    consolidated_images++;
    if ((code = make_template(&consolidated, format, encoding, quality_of(nfiq), result)) < 0)
        return leave(code);
    *images = consolidated_images;
    return leave(consolidated_images > 4 ? 3 : consolidated_images - 1);
}

/* ---------------------------------------------------------------- display and images */

EXPORT int GrSetBiometricDisplayColors(GrDisplayColors colors)
{
    const int32_t *c = &colors.minutiae;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    for (int i = 0; i < 6; i++)
        if ((c[i] < 0 || c[i] > 0xFFFFFF) && c[i] != GR_IMAGE_NO_COLOR)
            return leave(GR_ERROR_PARAMETERS);
    display_colors = colors;
    return leave(GR_OK);
}

static void plot(GrImage *rgb, int x, int y, int32_t color)
{
    if (color == GR_IMAGE_NO_COLOR || x < 0 || y < 0 || x >= rgb->width || y >= rgb->height)
        return;
    uint8_t *p = rgb->buffer + 3 * ((size_t)y * rgb->width + x);
    p[0] = color >> 16;
    p[1] = color >> 8;
    p[2] = color;
}

/* An RGB (R, G, B bytes) copy of the image with each point's ridge direction and a mark drawn on it. */
EXPORT int GrBiometricDisplay(const GrImage *image, const GrTemplate *tpt, GrImage **result)
{
    static Features features;
    const uint8_t *pixels;
    int width, height, code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!result)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0 || (code = parse_template(tpt, &features)) < 0)
        return leave(code);
    GrImage *rgb = new_image(width, height, image->resolution, FORMAT_RGB, 3 * width * height);
    if (!rgb)
        return leave(GR_ERROR_ALLOC);
    rgb->quality = image->quality;
    for (long i = 0; i < (long)width * height; i++)
        memset(rgb->buffer + 3 * i, pixels[i], 3);
    for (int i = 0; i < features.count; i++) {
        const GrMinutia *m = &features.points[i];
        double a = m->angles[0] * M_PI / 180;
        for (int d = -6; d <= 6; d++)
            plot(rgb, m->x + (int)lround(d * cos(a)), m->y + (int)lround(d * sin(a)), display_colors.direction);
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                plot(rgb, m->x + dx, m->y + dy, display_colors.minutiae);
    }
    *result = rgb;
    return leave(GR_OK);
}

EXPORT int GrConvertImage(const GrImage *image, int format, GrImage **converted)
{
    const uint8_t *pixels;
    int width, height, code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!converted)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0
        || (code = make_image(pixels, width, height, image->resolution, format, converted)) < 0)
        return leave(code);
    (*converted)->quality = image->quality;
    return leave(GR_OK);
}

EXPORT int GrSaveToFile(const GrImage *image, const char *path)
{
    const uint8_t *pixels;
    int width, height, code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!path)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0)
        return leave(code);
    FILE *f = fopen(path, "wb");
    if (!f)
        return leave(GR_ERROR_CANNOT_OPEN_FILE);
    /* Raw as a PGM file, WSQ as the container it already is. */
    int ok = image->format == FORMAT_WSQ
        ? fwrite(image->buffer, 1, WSQ_HEADER + (size_t)width * height, f) == WSQ_HEADER + (size_t)width * height
        : fprintf(f, "P5\n%d %d\n255\n", width, height) > 0 && fwrite(pixels, 1, (size_t)width * height, f) == (size_t)width * height;
    ok = !fclose(f) && ok;
    return leave(ok ? GR_OK : GR_ERROR_CANNOT_OPEN_FILE);
}

EXPORT int GrLoadFromFile(const char *path, GrImage **image)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!path || !image)
        return leave(GR_ERROR_NULL_ARGUMENT);
    return leave(load_image(path, image));
}

EXPORT int GrAnalyzeImageContrast(const GrImage *image, int *contrast)
{
    const uint8_t *pixels;
    int width, height, code;
    long histogram[256] = { 0 }, seen = 0, low = -1, high = 0;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0)
        return leave(code);
    long n = (long)width * height;
    for (long i = 0; i < n; i++)
        histogram[pixels[i]]++;
    /* The spread between the 5th and 95th percentile of the grey levels, in percent of the range. */
    for (int v = 0; v < 256; v++) {
        seen += histogram[v];
        if (low < 0 && seen * 20 >= n)
            low = v;
        if (seen * 20 >= n * 19) {
            high = v;
            break;
        }
    }
    *contrast = (int)((high - low) * 100 / 255);
    return leave(GR_OK);
}

EXPORT int GrAnalyzeImageNFIQ(const GrImage *image, int *nfiq)
{
    const uint8_t *pixels;
    int width, height, code;
    Field field;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if ((code = image_pixels(image, &pixels, &width, &height)) < 0 || (code = analyse(pixels, width, height, &field)) < 0)
        return leave(code);
    *nfiq = nfiq_of(&field);
    free_field(&field);
    return leave(GR_OK);
}

EXPORT int GrGetProcessedImage(int type, GrImage **image)
{
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (type < 0 || type > 2 || !image)
        return leave(GR_ERROR_PARAMETERS);
    if (!processed[type])
        return leave(GR_ERROR_PROCESSED_IMAGE_NOT_EXTRACTED);
    return leave(make_image(processed[type], processed_width, processed_height, GR_DEFAULT_RES, FORMAT_RAW, image));
}

/* ---------------------------------------------------------------- minutiae */

EXPORT int GrDeserializeTemplate(const GrTemplate *tpt, GrMinutia **minutiae, int *size)
{
    static Features features;
    int code;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!minutiae || !size)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if ((code = parse_template(tpt, &features)) < 0)
        return leave(code);
    /* The caller's marshaller copies the array and frees it. */
    *minutiae = malloc(features.count ? features.count * sizeof(GrMinutia) : 1);
    if (!*minutiae)
        return leave(GR_ERROR_ALLOC);
    memcpy(*minutiae, features.points, features.count * sizeof(GrMinutia));
    *size = features.count;
    return leave(GR_OK);
}

/* DorlaVoProxy hands the array by reference, so it arrives as a pointer to the array's pointer. */
EXPORT int GrSerializeTemplate(GrMinutia *const *minutiae, int size, int format, int encoding, GrTemplate **tpt)
{
    static Features features;
    if (enter() < 0)
        return GR_ERROR_NOT_INITIALIZED;
    if (!minutiae || (!*minutiae && size) || !tpt)
        return leave(GR_ERROR_NULL_ARGUMENT);
    if (size < 0 || size > MAX_POINTS)
        return leave(GR_ERROR_PARAMETERS);
    features.count = size;
    memcpy(features.points, *minutiae, size * sizeof(GrMinutia));
    return leave(make_template(&features, format, encoding, 0, tpt));
}

/* ---------------------------------------------------------------- licensing */

static int set_text(char **kept, const char *text)
{
    char *copy;
    if (!text)
        return GR_ERROR_NULL_ARGUMENT;
    if (!(copy = strdup(text)))
        return GR_ERROR_ALLOC;
    pthread_mutex_lock(&lock);
    free(*kept);
    *kept = copy;
    pthread_mutex_unlock(&lock);
    return GR_OK;
}

static int get_text(char *const *kept, char *buffer, int size)
{
    int code = GR_OK;
    if (!buffer)
        return GR_ERROR_NULL_ARGUMENT;
    pthread_mutex_lock(&lock);
    const char *text = *kept ? *kept : "";
    if ((int)strlen(text) + 1 > size)
        code = GR_ERROR_NOT_ENOUGH_SPACE;
    else
        strcpy(buffer, text);
    pthread_mutex_unlock(&lock);
    return code;
}

EXPORT int GrSetLicenseFolder(const char *folder)
{
    return set_text(&license_folder, folder);
}

EXPORT int GrGetLicenseFolder(char *folder, int size)
{
    return get_text(&license_folder, folder, size);
}

EXPORT int GrSetLicenseServerHost(const char *host)
{
    return set_text(&license_host, host);
}

EXPORT int GrGetLicenseServerHost(char *host, int size)
{
    return get_text(&license_host, host, size);
}

/* There is no licence server to ask: every product key is refused and nothing is installed. */
EXPORT int GrInstallLicense(const char *product_key)
{
    (void)product_key;
    return GR_ERROR_INTERNET_CONNECTION;
}
