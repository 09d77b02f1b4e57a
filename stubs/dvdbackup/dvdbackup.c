/* Stand-in for the native DVD library libfludvdbackup, which no registry serves: the calls that
 * the DVD sources (src/Banshee/DVD) make (BackupJob.cs, GetIdJob.cs), on a disc given as the folder it is mounted at
 * (the one holding VIDEO_TS).
 *
 *   dvdbackup_new, dvdbackup_destroy            a context; the callbacks get it back as context
 *   dvdbackup_set_error_callback (ctx, cb)      cb (context, message): what went wrong
 *   dvdbackup_set_progress_callback (ctx, cb)   cb (context, status, progress 0..1)
 *   dvdbackup_get_id (ctx, device)              "DVD-XXXXXXXX": a CRC-32 of the VIDEO_TS files'
 *                                               names and sizes and of the .IFO files' contents;
 *                                               NULL (after the error callback) without VIDEO_TS.
 *                                               The string lives as long as the context.
 *   dvdbackup_start (ctx, device, filename)     copies the disc into one ISO 9660 image file (its
 *                                               volume id the folder's name, its folders the
 *                                               disc's top folders with their files); true once
 *                                               all is written, false on an error (reported) or
 *                                               when aborted.
 *   dvdbackup_abort (ctx)                       stops a running copy before its next block.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define SECTOR 2048
#define BLOCK (256 * 1024)

typedef void (*dvdbackup_error_cb) (void *context, const char *error);
typedef void (*dvdbackup_progress_cb) (void *context, const char *status, double progress);

typedef struct {
	dvdbackup_error_cb on_error;
	dvdbackup_progress_cb on_progress;
	volatile int aborted;
	char *id;
} dvdbackup_t;

typedef struct entry {
	char name[256];      /* name on the disc */
	char iso_name[64];   /* "NAME.EXT;1" or "NAME" */
	char path[4096];
	int is_dir;
	uint64_t size;
	time_t mtime;
	uint32_t lba;
	uint32_t extent_size;    /* bytes: the data, or the directory's records */
	struct entry *children;  /* of a directory, sorted */
	int child_count;
	int number;              /* in the path table */
} entry_t;

__attribute__ ((format (printf, 2, 3)))
static void report_error (dvdbackup_t *ctx, const char *format, ...)
{
	char message[4400];
	va_list args;
	va_start (args, format);
	vsnprintf (message, sizeof message, format, args);
	va_end (args);
	if (ctx->on_error)
		ctx->on_error (ctx, message);
}

static void report_progress (dvdbackup_t *ctx, const char *status, double progress)
{
	if (ctx->on_progress)
		ctx->on_progress (ctx, status, progress);
}

dvdbackup_t *dvdbackup_new (void)
{
	return calloc (1, sizeof (dvdbackup_t));
}

void dvdbackup_destroy (dvdbackup_t *ctx)
{
	if (!ctx)
		return;
	free (ctx->id);
	free (ctx);
}

void dvdbackup_set_error_callback (dvdbackup_t *ctx, dvdbackup_error_cb cb)
{
	if (ctx)
		ctx->on_error = cb;
}

void dvdbackup_set_progress_callback (dvdbackup_t *ctx, dvdbackup_progress_cb cb)
{
	if (ctx)
		ctx->on_progress = cb;
}

int dvdbackup_abort (dvdbackup_t *ctx)
{
	if (!ctx)
		return 0;
	ctx->aborted = 1;
	return 1;
}

/* ---- the disc's files ---- */

static int compare_entries (const void *a, const void *b)
{
	return strcmp (((const entry_t *) a)->iso_name, ((const entry_t *) b)->iso_name);
}

static void iso_name (entry_t *e)
{
	size_t i, n = 0;
	for (i = 0; e->name[i] && n < 40; i++) {
		unsigned char c = (unsigned char) e->name[i];
		e->iso_name[n++] = (isalnum (c) || c == '.') ? (char) toupper (c) : '_';
	}
	e->iso_name[n] = 0;
	if (!e->is_dir && n + 2 < sizeof e->iso_name) {
		if (!strchr (e->iso_name, '.'))
			strcat (e->iso_name, ".");
		strcat (e->iso_name, ";1");
	}
}

/* The entries of a folder, sorted by their names on the disc; subfolders only at the top. */
static int read_folder (dvdbackup_t *ctx, const char *path, int top, entry_t **out, int *count)
{
	DIR *dir = opendir (path);
	struct dirent *d;
	entry_t *list = NULL;
	int n = 0;
	if (!dir) {
		report_error (ctx, "Cannot read %s: %s", path, strerror (errno));
		return 0;
	}
	while ((d = readdir (dir))) {
		struct stat st;
		entry_t *e;
		if (d->d_name[0] == '.')
			continue;
		list = realloc (list, (n + 1) * sizeof (entry_t));
		e = &list[n];
		memset (e, 0, sizeof *e);
		snprintf (e->name, sizeof e->name, "%s", d->d_name);
		snprintf (e->path, sizeof e->path, "%s/%s", path, d->d_name);
		if (stat (e->path, &st) != 0) {
			report_error (ctx, "Cannot read %s: %s", e->path, strerror (errno));
			closedir (dir);
			free (list);
			return 0;
		}
		e->is_dir = S_ISDIR (st.st_mode);
		if (e->is_dir && !top)
			continue;
		if (!e->is_dir && st.st_size > 0xFFFFFFFFLL) {
			report_error (ctx, "%s is too large for the image", e->path);
			closedir (dir);
			free (list);
			return 0;
		}
		e->size = e->is_dir ? 0 : (uint64_t) st.st_size;
		e->mtime = st.st_mtime;
		iso_name (e);
		n++;
	}
	closedir (dir);
	if (n > 0)
		qsort (list, n, sizeof (entry_t), compare_entries);
	for (int i = 0; i < n; i++) {
		if (list[i].is_dir && !read_folder (ctx, list[i].path, 0, &list[i].children, &list[i].child_count)) {
			free (list);
			return 0;
		}
	}
	*out = list;
	*count = n;
	return 1;
}

static void free_entries (entry_t *list, int count)
{
	for (int i = 0; i < count; i++)
		free_entries (list[i].children, list[i].child_count);
	free (list);
}

static int has_video_ts (dvdbackup_t *ctx, const char *device, char *video_ts, size_t size)
{
	struct stat st;
	snprintf (video_ts, size, "%s/VIDEO_TS", device);
	if (stat (video_ts, &st) != 0 || !S_ISDIR (st.st_mode)) {
		report_error (ctx, "No DVD video in %s (no VIDEO_TS folder)", device);
		return 0;
	}
	return 1;
}

/* ---- disc id ---- */

static uint32_t crc_table[256];

static uint32_t crc32_update (uint32_t crc, const unsigned char *data, size_t length)
{
	if (!crc_table[1]) {
		for (uint32_t i = 0; i < 256; i++) {
			uint32_t c = i;
			for (int k = 0; k < 8; k++)
				c = (c & 1) ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			crc_table[i] = c;
		}
	}
	crc = ~crc;
	while (length--)
		crc = crc_table[(crc ^ *data++) & 0xFF] ^ (crc >> 8);
	return ~crc;
}

const char *dvdbackup_get_id (dvdbackup_t *ctx, const char *device)
{
	char video_ts[4096];
	entry_t *files = NULL;
	int count = 0;
	uint32_t crc = 0;
	if (!ctx || !device)
		return NULL;
	if (!has_video_ts (ctx, device, video_ts, sizeof video_ts))
		return NULL;
	if (!read_folder (ctx, video_ts, 0, &files, &count))
		return NULL;
	for (int i = 0; i < count; i++) {
		unsigned char size[8];
		size_t len = strlen (files[i].iso_name);
		crc = crc32_update (crc, (const unsigned char *) files[i].iso_name, len);
		for (int b = 0; b < 8; b++)
			size[b] = (unsigned char) (files[i].size >> (8 * b));
		crc = crc32_update (crc, size, 8);
		if (len > 6 && strncmp (files[i].iso_name + len - 6, ".IFO;1", 6) == 0) {
			unsigned char buffer[65536];
			size_t got;
			FILE *f = fopen (files[i].path, "rb");
			if (!f) {
				report_error (ctx, "Cannot read %s: %s", files[i].path, strerror (errno));
				free_entries (files, count);
				return NULL;
			}
			while ((got = fread (buffer, 1, sizeof buffer, f)) > 0)
				crc = crc32_update (crc, buffer, got);
			fclose (f);
		}
	}
	free_entries (files, count);
	free (ctx->id);
	ctx->id = malloc (16);
	snprintf (ctx->id, 16, "DVD-%08X", crc);
	return ctx->id;
}

/* ---- the ISO 9660 image ---- */

static void both16 (unsigned char *p, uint16_t v)
{
	p[0] = v & 0xFF; p[1] = v >> 8; p[2] = v >> 8; p[3] = v & 0xFF;
}

static void both32 (unsigned char *p, uint32_t v)
{
	for (int i = 0; i < 4; i++) {
		p[i] = (v >> (8 * i)) & 0xFF;
		p[7 - i] = (v >> (8 * i)) & 0xFF;
	}
}

static void le32 (unsigned char *p, uint32_t v)
{
	for (int i = 0; i < 4; i++)
		p[i] = (v >> (8 * i)) & 0xFF;
}

static void be32 (unsigned char *p, uint32_t v)
{
	for (int i = 0; i < 4; i++)
		p[3 - i] = (v >> (8 * i)) & 0xFF;
}

static void padded (unsigned char *p, const char *text, size_t size)
{
	size_t n = strlen (text);
	memset (p, ' ', size);
	memcpy (p, text, n < size ? n : size);
}

static int record_length (const char *name_or_null)
{
	int n = name_or_null ? (int) strlen (name_or_null) : 1;
	return 33 + n + ((n % 2) ? 0 : 1);
}

/* One directory record at p; a NULL name is "." (0) or ".." (1) by self_or_parent. */
static int directory_record (unsigned char *p, const char *name, int self_or_parent, uint32_t lba,
			     uint32_t size, int is_dir, time_t mtime)
{
	int length = record_length (name);
	struct tm tm;
	gmtime_r (&mtime, &tm);
	memset (p, 0, length);
	p[0] = (unsigned char) length;
	both32 (p + 2, lba);
	both32 (p + 10, size);
	p[18] = tm.tm_year; p[19] = tm.tm_mon + 1; p[20] = tm.tm_mday;
	p[21] = tm.tm_hour; p[22] = tm.tm_min; p[23] = tm.tm_sec; p[24] = 0;
	p[25] = is_dir ? 2 : 0;
	both16 (p + 28, 1);
	if (name) {
		p[32] = (unsigned char) strlen (name);
		memcpy (p + 33, name, strlen (name));
	} else {
		p[32] = 1;
		p[33] = (unsigned char) self_or_parent;
	}
	return length;
}

/* The bytes of a directory's records, none crossing a sector. */
static uint32_t directory_size (entry_t *children, int count)
{
	uint32_t offset = 2 * record_length (NULL);
	for (int i = 0; i < count; i++) {
		int length = record_length (children[i].iso_name);
		if (offset % SECTOR + length > SECTOR)
			offset += SECTOR - offset % SECTOR;
		offset += length;
	}
	return (offset + SECTOR - 1) / SECTOR * SECTOR;
}

static void write_directory (unsigned char *buffer, entry_t *self, entry_t *parent)
{
	uint32_t offset = 0;
	offset += directory_record (buffer + offset, NULL, 0, self->lba, self->extent_size, 1, self->mtime);
	offset += directory_record (buffer + offset, NULL, 1, parent->lba, parent->extent_size, 1, parent->mtime);
	for (int i = 0; i < self->child_count; i++) {
		entry_t *e = &self->children[i];
		int length = record_length (e->iso_name);
		if (offset % SECTOR + length > SECTOR)
			offset += SECTOR - offset % SECTOR;
		offset += directory_record (buffer + offset, e->iso_name, 0, e->lba, e->extent_size, e->is_dir, e->mtime);
	}
}

static size_t path_table (unsigned char *p, entry_t *root, int big_endian)
{
	size_t offset = 0;
	/* the root, then its folders in order */
	p[0] = 1; p[1] = 0;
	if (big_endian) be32 (p + 2, root->lba); else le32 (p + 2, root->lba);
	p[6] = big_endian ? 0 : 1; p[7] = big_endian ? 1 : 0;
	p[8] = 0; p[9] = 0;
	offset = 10;
	for (int i = 0; i < root->child_count; i++) {
		entry_t *e = &root->children[i];
		size_t n = strlen (e->iso_name);
		if (!e->is_dir)
			continue;
		p[offset] = (unsigned char) n; p[offset + 1] = 0;
		if (big_endian) be32 (p + offset + 2, e->lba); else le32 (p + offset + 2, e->lba);
		p[offset + 6] = big_endian ? 0 : 1; p[offset + 7] = big_endian ? 1 : 0;
		memcpy (p + offset + 8, e->iso_name, n);
		offset += 8 + n + (n % 2);
	}
	return offset;
}

static void iso_date (unsigned char *p, time_t t)
{
	struct tm tm;
	char text[80];
	gmtime_r (&t, &tm);
	snprintf (text, sizeof text, "%04d%02d%02d%02d%02d%02d00", tm.tm_year + 1900, tm.tm_mon + 1,
		  tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec);
	memcpy (p, text, 16);
	p[16] = 0;
}

static int write_all (dvdbackup_t *ctx, FILE *out, const void *data, size_t size, const char *filename)
{
	if (fwrite (data, 1, size, out) != size) {
		report_error (ctx, "Cannot write %s: %s", filename, strerror (errno));
		return 0;
	}
	return 1;
}

int dvdbackup_start (dvdbackup_t *ctx, const char *device, const char *filename)
{
	char video_ts[4096], status[4400], volume_id[33];
	entry_t root;
	unsigned char *sector = NULL, *block = NULL;
	FILE *out = NULL;
	uint32_t next, path_table_size;
	uint64_t total = 0, done = 0;
	int ok = 0, folders = 0;
	const char *base;

	if (!ctx || !device || !filename)
		return 0;
	ctx->aborted = 0;
	if (!has_video_ts (ctx, device, video_ts, sizeof video_ts))
		return 0;

	memset (&root, 0, sizeof root);
	root.is_dir = 1;
	root.mtime = time (NULL);
	snprintf (root.path, sizeof root.path, "%s", device);
	if (!read_folder (ctx, device, 1, &root.children, &root.child_count))
		return 0;

	/* Layout: system area, descriptors (16, 17), path tables (18, 19), folders, then files. */
	next = 20;
	root.lba = next;
	root.extent_size = directory_size (root.children, root.child_count);
	next += root.extent_size / SECTOR;
	for (int i = 0; i < root.child_count; i++) {
		entry_t *d = &root.children[i];
		if (!d->is_dir)
			continue;
		folders++;
		d->lba = next;
		d->extent_size = directory_size (d->children, d->child_count);
		next += d->extent_size / SECTOR;
	}
	for (int i = 0; i < root.child_count; i++) {
		entry_t *e = &root.children[i];
		entry_t *list = e->is_dir ? e->children : e;
		int count = e->is_dir ? e->child_count : 1;
		for (int j = 0; j < count; j++) {
			list[j].lba = next;
			list[j].extent_size = (uint32_t) list[j].size;
			next += (uint32_t) ((list[j].size + SECTOR - 1) / SECTOR);
			total += list[j].size;
		}
	}
	if (folders * 40 + 10 > SECTOR) {
		report_error (ctx, "Too many folders on %s", device);
		goto done;
	}

	out = fopen (filename, "wb");
	if (!out) {
		report_error (ctx, "Cannot create %s: %s", filename, strerror (errno));
		goto done;
	}
	report_progress (ctx, "Reading the disc", 0.0);

	sector = calloc (1, SECTOR);
	block = malloc (BLOCK);
	for (int i = 0; i < 16; i++)
		if (!write_all (ctx, out, sector, SECTOR, filename))
			goto done;

	/* the primary volume descriptor */
	base = strrchr (device, '/');
	base = (base && base[1]) ? base + 1 : device;
	{
		size_t n = 0;
		for (size_t i = 0; base[i] && n < 32; i++) {
			unsigned char c = (unsigned char) base[i];
			volume_id[n++] = isalnum (c) ? (char) toupper (c) : '_';
		}
		volume_id[n] = 0;
	}
	sector[0] = 1; memcpy (sector + 1, "CD001", 5); sector[6] = 1;
	padded (sector + 8, "LINUX", 32);
	padded (sector + 40, volume_id, 32);
	both32 (sector + 80, next);
	both16 (sector + 120, 1);
	both16 (sector + 124, 1);
	both16 (sector + 128, SECTOR);
	{
		unsigned char table[SECTOR];
		path_table_size = (uint32_t) path_table (table, &root, 0);
	}
	both32 (sector + 132, path_table_size);
	le32 (sector + 140, 18);
	be32 (sector + 148, 19);
	directory_record (sector + 156, NULL, 0, root.lba, root.extent_size, 1, root.mtime);
	padded (sector + 190, volume_id, 128);
	padded (sector + 318, "", 128);
	padded (sector + 446, "", 128);
	padded (sector + 574, "LIBFLUDVDBACKUP", 128);
	padded (sector + 702, "", 37 * 3);
	iso_date (sector + 813, root.mtime);
	iso_date (sector + 830, root.mtime);
	memcpy (sector + 847, "0000000000000000", 16);
	memcpy (sector + 864, "0000000000000000", 16);
	sector[881] = 1;
	if (!write_all (ctx, out, sector, SECTOR, filename))
		goto done;

	memset (sector, 0, SECTOR);
	sector[0] = 255; memcpy (sector + 1, "CD001", 5); sector[6] = 1;
	if (!write_all (ctx, out, sector, SECTOR, filename))
		goto done;

	for (int big = 0; big < 2; big++) {
		memset (sector, 0, SECTOR);
		path_table (sector, &root, big);
		if (!write_all (ctx, out, sector, SECTOR, filename))
			goto done;
	}

	/* the folders */
	{
		unsigned char *records = calloc (1, root.extent_size);
		write_directory (records, &root, &root);
		if (!write_all (ctx, out, records, root.extent_size, filename)) {
			free (records);
			goto done;
		}
		free (records);
		for (int i = 0; i < root.child_count; i++) {
			entry_t *d = &root.children[i];
			if (!d->is_dir)
				continue;
			records = calloc (1, d->extent_size);
			write_directory (records, d, &root);
			if (!write_all (ctx, out, records, d->extent_size, filename)) {
				free (records);
				goto done;
			}
			free (records);
		}
	}

	/* the files, block by block */
	for (int i = 0; i < root.child_count; i++) {
		entry_t *e = &root.children[i];
		entry_t *list = e->is_dir ? e->children : e;
		int count = e->is_dir ? e->child_count : 1;
		for (int j = 0; j < count; j++) {
			FILE *in;
			uint64_t left = list[j].size;
			size_t pad;
			if (e->is_dir)
				snprintf (status, sizeof status, "Copying %s/%s", e->name, list[j].name);
			else
				snprintf (status, sizeof status, "Copying %s", list[j].name);
			in = fopen (list[j].path, "rb");
			if (!in) {
				report_error (ctx, "Cannot read %s: %s", list[j].path, strerror (errno));
				goto done;
			}
			while (left > 0) {
				size_t want = left < BLOCK ? (size_t) left : BLOCK;
				if (ctx->aborted) {
					fclose (in);
					goto done;
				}
				if (fread (block, 1, want, in) != want) {
					report_error (ctx, "Cannot read %s: %s", list[j].path,
						      ferror (in) ? strerror (errno) : "the file ended early");
					fclose (in);
					goto done;
				}
				if (!write_all (ctx, out, block, want, filename)) {
					fclose (in);
					goto done;
				}
				left -= want;
				done += want;
				report_progress (ctx, status, total ? (double) done / total : 1.0);
			}
			fclose (in);
			pad = (size_t) ((SECTOR - list[j].size % SECTOR) % SECTOR);
			memset (sector, 0, SECTOR);
			if (pad && !write_all (ctx, out, sector, pad, filename))
				goto done;
		}
	}
	if (ctx->aborted)
		goto done;
	if (fflush (out) != 0) {
		report_error (ctx, "Cannot write %s: %s", filename, strerror (errno));
		goto done;
	}
	report_progress (ctx, "Backup done", 1.0);
	ok = 1;

done:
	if (out && fclose (out) != 0 && ok) {
		report_error (ctx, "Cannot write %s: %s", filename, strerror (errno));
		ok = 0;
	}
	free (sector);
	free (block);
	free_entries (root.children, root.child_count);
	return ok;
}
