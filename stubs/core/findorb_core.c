/*
 * findorb_core.c - plain stand-in for the orbit-determination engine used by OrbitWorkbench.
 *
 * The real native core cannot be had here, so this file replaces it with a small, self-contained
 * implementation written from the callers in src/ and from published astronomy formulas.
 *
 * Model and limitations:
 *  - two-body (Keplerian) motion about the Sun only: planetary perturbations, non-gravitational
 *    forces, relativity and astrometric debiasing are ignored;
 *  - the JPL ephemeris file is only checked for existence, its contents are never read;
 *  - the Earth comes from the low-precision solar coordinates (mean longitude / mean anomaly
 *    formulae), the planets from low-precision mean orbital elements (J2000 elements with linear
 *    rates), the Moon from a short trigonometric series;
 *  - fits: initial orbit (two-distance search with Lambert arcs, Gauss, Vaisala-type perihelion
 *    search, simplex or a ranging grid), then Levenberg-Marquardt differential correction of the
 *    heliocentric state vector with light-time and topocentric parallax.
 * All frames are heliocentric ecliptic J2000 (AU, AU/day) unless stated otherwise.
 *
 * Build: gcc -shared -fPIC -O2 -o findorb_core.dll findorb_core.c -lm
 */
#include <ctype.h>
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define PI 3.14159265358979323846
#define DEG (PI / 180.0)
#define ASEC (DEG / 3600.0)
#define GMS 2.9591220828559115e-4    /* k^2, AU^3/day^2 */
#define CAU 173.1446326846693        /* speed of light, AU/day */
#define ER_AU (6378.137 / 149597870.7)
#define OBL0 (23.4392911 * DEG)      /* J2000 obliquity */
#define J2000 2451545.0
#define FLAT (1.0 / 298.257223563)
#define JD_MIN 625673.5               /* model validity: 3000 BC ... 3000 AD */
#define JD_MAX 2816787.5

static volatile int cancel_flag;
static int cancelled(void) { return __atomic_load_n(&cancel_flag, __ATOMIC_SEQ_CST); }

/* ------------------------------------------------------------------ small helpers */
typedef struct { char *s; size_t n, cap; } Buf;

static void bp(Buf *b, const char *fmt, ...)
{
    for (;;) {
        va_list ap;
        size_t avail = b->cap - b->n;
        va_start(ap, fmt);
        int k = vsnprintf(b->s ? b->s + b->n : NULL, avail, fmt, ap);
        va_end(ap);
        if (k < 0) return;
        if ((size_t)k < avail) { b->n += (size_t)k; return; }
        size_t cap = b->cap * 2 + (size_t)k + 256;
        char *p = realloc(b->s, cap);
        if (!p) return;
        b->s = p; b->cap = cap;
    }
}
static void bnum(Buf *b, double v) { if (isfinite(v)) bp(b, "%.15g", v); else bp(b, "NaN"); }
static void bjstr(Buf *b, const char *s)
{
    bp(b, "\"");
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') bp(b, "\\%c", c);
        else if (c < 0x20) bp(b, "\\u%04x", c);
        else bp(b, "%c", c);
    }
    bp(b, "\"");
}

static int save(const char *path, const Buf *b)
{
    size_t n = strlen(path) + 8;
    char *tmp = malloc(n);
    if (!tmp) return 0;
    snprintf(tmp, n, "%s.part", path);
    FILE *f = fopen(tmp, "wb");
    int ok = f != NULL;
    if (f) { if (b->n) ok = fwrite(b->s, 1, b->n, f) == b->n; ok = (fclose(f) == 0) && ok; }
    if (ok) { remove(path); ok = rename(tmp, path) == 0; }
    if (!ok) remove(tmp);
    free(tmp);
    return ok;
}

static char *slurp(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 65536, n = 0;
    char *s = malloc(cap + 1);
    while (s) {
        size_t k = fread(s + n, 1, cap - n, f);
        n += k;
        if (n < cap) break;
        char *p = realloc(s, cap * 2 + 1);
        if (!p) { free(s); s = NULL; break; }
        s = p; cap *= 2;
    }
    fclose(f);
    if (!s) return NULL;
    s[n] = 0;
    if (len) *len = n;
    return s;
}

/* next line of a NUL-terminated text (CR/LF stripped, written into out) */
static const char *next_line(const char *p, char *out, size_t cap)
{
    size_t k = 0;
    if (!*p) return NULL;
    while (*p && *p != '\n') { if (*p != '\r' && k + 1 < cap) out[k++] = *p; p++; }
    out[k] = 0;
    return *p ? p + 1 : p;
}

static void trim(char *s)
{
    size_t n = strlen(s), i = 0;
    while (n && isspace((unsigned char)s[n - 1])) s[--n] = 0;
    while (isspace((unsigned char)s[i])) i++;
    memmove(s, s + i, n - i + 1);
}

static void sub(char *out, const char *line, int from, int len) /* 0-based column slice */
{
    memcpy(out, line + from, (size_t)len);
    out[len] = 0;
}

static void join_path(char *out, size_t cap, const char *dir, const char *name)
{
    if (name[0] == '/' || name[0] == '\\' || (isalpha((unsigned char)name[0]) && name[1] == ':'))
        snprintf(out, cap, "%s", name);
    else
        snprintf(out, cap, "%s/%s", dir, name);
}

static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static double norm(const double *a) { return sqrt(dot(a, a)); }
static void cross(const double *a, const double *b, double *c)
{
    double x = a[1] * b[2] - a[2] * b[1], y = a[2] * b[0] - a[0] * b[2], z = a[0] * b[1] - a[1] * b[0];
    c[0] = x; c[1] = y; c[2] = z;
}
static double wrap_pi(double a) { a = fmod(a, 2 * PI); if (a > PI) a -= 2 * PI; if (a <= -PI) a += 2 * PI; return a; }
static double deg360(double a) { a = fmod(a / DEG, 360.0); return a < 0 ? a + 360 : a; }
static void eq_to_ecl(const double *q, double *e)
{
    double c = cos(OBL0), s = sin(OBL0), y = q[1], z = q[2];
    e[0] = q[0]; e[1] = c * y + s * z; e[2] = -s * y + c * z;
}
static void ecl_to_eq(const double *e, double *q)
{
    double c = cos(OBL0), s = sin(OBL0), y = e[1], z = e[2];
    q[0] = e[0]; q[1] = c * y - s * z; q[2] = s * y + c * z;
}

/* n x n linear solve / inverse by Gauss-Jordan with partial pivoting (A is destroyed) */
static int gauss_jordan(int n, double *A, double *B, int m)
{
    for (int c = 0; c < n; c++) {
        int p = c;
        for (int r = c + 1; r < n; r++) if (fabs(A[r * n + c]) > fabs(A[p * n + c])) p = r;
        if (!(fabs(A[p * n + c]) > 1e-300)) return 0;
        for (int k = 0; k < n; k++) { double t = A[c * n + k]; A[c * n + k] = A[p * n + k]; A[p * n + k] = t; }
        for (int k = 0; k < m; k++) { double t = B[c * m + k]; B[c * m + k] = B[p * m + k]; B[p * m + k] = t; }
        double d = A[c * n + c];
        for (int k = 0; k < n; k++) A[c * n + k] /= d;
        for (int k = 0; k < m; k++) B[c * m + k] /= d;
        for (int r = 0; r < n; r++) {
            if (r == c) continue;
            double f = A[r * n + c];
            if (f == 0) continue;
            for (int k = 0; k < n; k++) A[r * n + k] -= f * A[c * n + k];
            for (int k = 0; k < m; k++) B[r * m + k] -= f * B[c * m + k];
        }
    }
    return 1;
}

/* ------------------------------------------------------------------ time scales */
static double cal_jd(int y, int m, double d)
{
    int gregorian = y > 1582 || (y == 1582 && (m > 10 || (m == 10 && d >= 15)));
    if (m <= 2) { y--; m += 12; }
    double b = 0;
    if (gregorian) { double a = floor(y / 100.0); b = 2 - a + floor(a / 4); }
    return floor(365.25 * (y + 4716)) + floor(30.6001 * (m + 1)) + d + b - 1524.5;
}

/* calendar date of jd; *u = fraction of the day counted in units (rounded, carried) */
static void jd_cal(double jd, double units, int *Y, int *M, int *D, long long *u)
{
    double j = jd + 0.5, z = floor(j);
    long long k = llround((j - z) * units);
    if (k >= (long long)units) { k -= (long long)units; z += 1; }
    double a = z;
    if (z >= 2299161) { double al = floor((z - 1867216.25) / 36524.25); a = z + 1 + al - floor(al / 4); }
    double b = a + 1524, c = floor((b - 122.1) / 365.25), d = floor(365.25 * c), e = floor((b - d) / 30.6001);
    *D = (int)(b - d - floor(30.6001 * e));
    *M = (int)(e < 14 ? e - 1 : e - 13);
    *Y = (int)(*M > 2 ? c - 4716 : c - 4715);
    *u = k;
}

static void fmt_iso(double jd, char *out) /* 2024-01-02T03:04:05.678Z */
{
    int Y, M, D; long long u;
    jd_cal(jd, 86400000.0, &Y, &M, &D, &u);
    sprintf(out, "%04d-%02d-%02dT%02d:%02d:%02d.%03dZ", Y, M, D, (int)(u / 3600000), (int)(u / 60000 % 60),
            (int)(u / 1000 % 60), (int)(u % 1000));
}
static void fmt_civil(double jd, char *out) /* 2024-01-02 03:04:05 */
{
    int Y, M, D; long long u;
    jd_cal(jd, 86400.0, &Y, &M, &D, &u);
    sprintf(out, "%04d-%02d-%02d %02d:%02d:%02d", Y, M, D, (int)(u / 3600), (int)(u / 60 % 60), (int)(u % 60));
}
static void fmt_day(double jd, int dec, char *out) /* 2024 Jan. 15.12345 */
{
    static const char *mon[] = {"Jan.", "Feb.", "Mar.", "Apr.", "May", "June", "July", "Aug.", "Sept.", "Oct.", "Nov.", "Dec."};
    int Y, M, D; long long u;
    double units = pow(10, dec);
    jd_cal(jd, units, &Y, &M, &D, &u);
    if (dec > 0) sprintf(out, "%d %s %d.%0*lld", Y, mon[M - 1], D, dec, u);
    else sprintf(out, "%d %s %d", Y, mon[M - 1], D);
}

static double tt_minus_utc(double jd_utc) /* seconds */
{
    static const short L[][3] = {{1972, 7, 11}, {1973, 1, 12}, {1974, 1, 13}, {1975, 1, 14}, {1976, 1, 15},
        {1977, 1, 16}, {1978, 1, 17}, {1979, 1, 18}, {1980, 1, 19}, {1981, 7, 20}, {1982, 7, 21}, {1983, 7, 22},
        {1985, 7, 23}, {1988, 1, 24}, {1990, 1, 25}, {1991, 1, 26}, {1992, 7, 27}, {1993, 7, 28}, {1994, 7, 29},
        {1996, 1, 30}, {1997, 7, 31}, {1999, 1, 32}, {2006, 1, 33}, {2009, 1, 34}, {2012, 7, 35}, {2015, 7, 36},
        {2017, 1, 37}};
    if (jd_utc < 2441317.5) { /* before 1972: smooth long-term Delta T parabola joined at 1972 */
        double u = (2000 + (jd_utc - J2000) / 365.25 - 1820) / 100, u0 = (1972 - 1820) / 100.0;
        return 42.184 + 32 * (u * u - u0 * u0);
    }
    int v = 10;
    for (size_t i = 0; i < sizeof L / sizeof L[0]; i++) if (jd_utc >= cal_jd(L[i][0], L[i][1], 1)) v = L[i][2];
    return 32.184 + v;
}
static double utc_tt(double u) { return u + tt_minus_utc(u) / 86400; }
static double tt_utc(double t)
{
    double u = t - tt_minus_utc(t) / 86400;
    return t - tt_minus_utc(u) / 86400;
}

/* ------------------------------------------------------------------ Sun, Moon, planets */
static double gmst_deg(double jd_ut)
{
    double T = (jd_ut - J2000) / 36525;
    return fmod(280.46061837 + 360.98564736629 * (jd_ut - J2000) + 0.000387933 * T * T - T * T * T / 38710000, 360.0);
}

/* geometric heliocentric Earth, ecliptic J2000, from the low-precision solar coordinates */
static void earth_pos(double jd_tt, double *p)
{
    double T = (jd_tt - J2000) / 36525;
    double L0 = 280.46646 + 36000.76983 * T + 0.0003032 * T * T;
    double M = (357.52911 + 35999.05029 * T - 0.0001537 * T * T) * DEG;
    double e = 0.016708634 - 0.000042037 * T - 0.0000001267 * T * T;
    double C = (1.914602 - 0.004817 * T - 0.000014 * T * T) * sin(M) + (0.019993 - 0.000101 * T) * sin(2 * M)
               + 0.000289 * sin(3 * M);
    double lon = (L0 + C - 1.397 * T) * DEG, nu = M + C * DEG;
    double R = 1.000001018 * (1 - e * e) / (1 + e * cos(nu));
    p[0] = -R * cos(lon); p[1] = -R * sin(lon); p[2] = 0;
}

/* apparent geocentric solar RA/Dec of date (radians) */
static void sun_radec(double jd_tt, double *ra, double *dec)
{
    double T = (jd_tt - J2000) / 36525;
    double L0 = 280.46646 + 36000.76983 * T + 0.0003032 * T * T;
    double M = (357.52911 + 35999.05029 * T - 0.0001537 * T * T) * DEG;
    double C = (1.914602 - 0.004817 * T - 0.000014 * T * T) * sin(M) + (0.019993 - 0.000101 * T) * sin(2 * M)
               + 0.000289 * sin(3 * M);
    double om = (125.04 - 1934.136 * T) * DEG;
    double lam = (L0 + C - 0.00569 - 0.00478 * sin(om)) * DEG;
    double eps = (23.4392911 - 0.0130042 * T + 0.00256 * cos(om)) * DEG;
    *ra = atan2(cos(eps) * sin(lam), cos(lam));
    *dec = asin(sin(eps) * sin(lam));
}

/* geocentric Moon, ecliptic J2000, AU (low-precision series) */
static void moon_geo(double jd_tt, double *p)
{
    double T = (jd_tt - J2000) / 36525;
#define S_(a, b) sin(((a) + (b) * T) * DEG)
#define C_(a, b) cos(((a) + (b) * T) * DEG)
    double lam = 218.32 + 481267.881 * T + 6.29 * S_(135.0, 477198.87) - 1.27 * S_(259.3, -413335.36)
                 + 0.66 * S_(235.7, 890534.22) + 0.21 * S_(269.9, 954397.74) - 0.19 * S_(357.5, 35999.05)
                 - 0.11 * S_(186.5, 966404.03) - 1.397 * T;
    double bet = 5.13 * S_(93.3, 483202.03) + 0.28 * S_(228.2, 960400.87) - 0.28 * S_(318.3, 6003.18)
                 - 0.17 * S_(217.6, -407332.20);
    double par = 0.9508 + 0.0518 * C_(135.0, 477198.87) + 0.0095 * C_(259.3, -413335.38)
                 + 0.0078 * C_(235.7, 890534.23) + 0.0028 * C_(269.9, 954397.70);
#undef S_
#undef C_
    double r = ER_AU / sin(par * DEG);
    p[0] = r * cos(bet * DEG) * cos(lam * DEG);
    p[1] = r * cos(bet * DEG) * sin(lam * DEG);
    p[2] = r * sin(bet * DEG);
}

/* mean elements (J2000 ecliptic): a, e, I, L, long.peri, node and rates per Julian century.
   Rows: Mercury, Venus, Earth-Moon barycentre, Mars, Jupiter, Saturn, Uranus, Neptune, Pluto. */
static const double PEL[9][12] = {
    {0.38709927, 0.20563593, 7.00497902, 252.25032350, 77.45779628, 48.33076593,
     0.00000037, 0.00001906, -0.00594749, 149472.67411175, 0.16047689, -0.12534081},
    {0.72333566, 0.00677672, 3.39467605, 181.97909950, 131.60246718, 76.67984255,
     0.00000390, -0.00004107, -0.00078890, 58517.81538729, 0.00268329, -0.27769418},
    {1.00000261, 0.01671123, -0.00001531, 100.46457166, 102.93768193, 0.0,
     0.00000562, -0.00004392, -0.01294668, 35999.37244981, 0.32327364, 0.0},
    {1.52371034, 0.09339410, 1.84969142, -4.55343205, -23.94362959, 49.55953891,
     0.00001847, 0.00007882, -0.00813131, 19140.30268499, 0.44441088, -0.29257343},
    {5.20288700, 0.04838624, 1.30439695, 34.39644051, 14.72847983, 100.47390909,
     -0.00011607, -0.00013253, -0.00183714, 3034.74612775, 0.21252668, 0.20469106},
    {9.53667594, 0.05386179, 2.48599187, 49.95424423, 92.59887831, 113.66242448,
     -0.00125060, -0.00050991, 0.00193609, 1222.49362201, -0.41897216, -0.28867794},
    {19.18916464, 0.04725744, 0.77263783, 313.23810451, 170.95427630, 74.01692503,
     -0.00196176, -0.00004397, -0.00242939, 428.48202785, 0.40805281, 0.04240589},
    {30.06992276, 0.00859048, 1.77004347, -55.12002969, 44.96476227, 131.78422574,
     0.00026291, 0.00005105, 0.00035372, 218.45945325, -0.32241464, -0.00508664},
    {39.48211675, 0.24882730, 17.14001206, 238.92903833, 224.06891629, 110.30393684,
     -0.00031596, 0.00005170, 0.00004818, 145.20780515, -0.04062942, -0.01183482}};

/* GM of bodies 0..10 (Sun, Mercury..Neptune, Pluto, Moon) from Sun/body mass ratios */
static double body_gm(int b)
{
    static const double ratio[11] = {1, 6023600, 408523.71, 332946.0487, 3098703.59, 1047.348644, 3497.9018,
                                     22902.98, 19412.26, 1.36566e8, 332946.0487 * 81.30056};
    return GMS / ratio[b];
}

static double kepler_E(double M, double e)
{
    double E = M + e * sin(M);
    for (int i = 0; i < 50; i++) {
        double d = (E - e * sin(E) - M) / (1 - e * cos(E));
        E -= d;
        if (fabs(d) < 1e-15) break;
    }
    return E;
}

/* mean-element planet k (table row) at jd_tt, mean anomaly shifted by dM (rad) */
static void planet_pos(int k, double jd_tt, double dM, double *p)
{
    double T = (jd_tt - J2000) / 36525, el[6];
    for (int i = 0; i < 6; i++) el[i] = PEL[k][i] + PEL[k][i + 6] * T;
    double a = el[0], e = el[1], I = el[2] * DEG, Om = el[5] * DEG, w = (el[4] - el[5]) * DEG;
    double E = kepler_E(fmod((el[3] - el[4]) * DEG + dM, 2 * PI), e);
    double x = a * (cos(E) - e), y = a * sqrt(1 - e * e) * sin(E);
    double cw = cos(w), sw = sin(w), co = cos(Om), so = sin(Om), ci = cos(I), si = sin(I);
    p[0] = (cw * co - sw * so * ci) * x + (-sw * co - cw * so * ci) * y;
    p[1] = (cw * so + sw * co * ci) * x + (-sw * so + cw * co * ci) * y;
    p[2] = sw * si * x + cw * si * y;
}

/* heliocentric position of body b (0 Sun, 1..8 planets, 9 Pluto, 10 Moon) */
static void body_pos(int b, double t, double *p)
{
    if (b == 0) { p[0] = p[1] = p[2] = 0; return; }
    if (b == 3 || b == 10) {
        earth_pos(t, p);
        if (b == 10) { double m[3]; moon_geo(t, m); for (int k = 0; k < 3; k++) p[k] += m[k]; }
        return;
    }
    planet_pos(b - 1, t, 0, p);
}
static void body_state(int b, double t, double *p, double *v)
{
    double a[3], c[3], h = 0.01;
    body_pos(b, t, p);
    body_pos(b, t - h, a); body_pos(b, t + h, c);
    for (int k = 0; k < 3; k++) v[k] = (c[k] - a[k]) / (2 * h);
}

/* precession matrix, mean equator/equinox J2000 -> of date (v_date = P v_2000) */
static void precession(double jd_tt, double P[3][3])
{
    double T = (jd_tt - J2000) / 36525;
    double ze = (2306.2181 * T + 0.30188 * T * T + 0.017998 * T * T * T) * ASEC;
    double z = (2306.2181 * T + 1.09468 * T * T + 0.018203 * T * T * T) * ASEC;
    double th = (2004.3109 * T - 0.42665 * T * T - 0.041833 * T * T * T) * ASEC;
    double cz = cos(ze), sz = sin(ze), cZ = cos(z), sZ = sin(z), ct = cos(th), st = sin(th);
    P[0][0] = cz * cZ * ct - sz * sZ; P[0][1] = -sz * cZ * ct - cz * sZ; P[0][2] = -cZ * st;
    P[1][0] = cz * sZ * ct + sz * cZ; P[1][1] = -sz * sZ * ct + cz * cZ; P[1][2] = -sZ * st;
    P[2][0] = cz * st; P[2][1] = -sz * st; P[2][2] = ct;
}

/* ------------------------------------------------------------------ observing sites */
typedef struct { double lon, rc, rs; int topo; } Site; /* east longitude deg, parallax constants */

static void geodetic_site(double lat, double lon, double h_m, Site *s)
{
    double f2 = (1 - FLAT) * (1 - FLAT), cl = cos(lat * DEG), sl = sin(lat * DEG);
    double C = 1 / sqrt(cl * cl + f2 * sl * sl), S = f2 * C, h = h_m / 6378137.0;
    s->lon = lon; s->rc = (C + h) * cl; s->rs = (S + h) * sl; s->topo = 1;
}
static double site_lat(const Site *s) { return atan2(s->rs, s->rc * (1 - FLAT) * (1 - FLAT)) / DEG; }

/* geocentric site vector, ecliptic J2000, AU */
static void site_vec(const Site *s, double jd_utc, double *out)
{
    out[0] = out[1] = out[2] = 0;
    if (!s->topo) return;
    double th = (gmst_deg(jd_utc) + s->lon) * DEG, d[3] = {s->rc * cos(th) * ER_AU, s->rc * sin(th) * ER_AU, s->rs * ER_AU};
    double P[3][3], q[3];
    precession(utc_tt(jd_utc), P);
    for (int i = 0; i < 3; i++) q[i] = P[0][i] * d[0] + P[1][i] * d[1] + P[2][i] * d[2];
    eq_to_ecl(q, out);
}

/* ------------------------------------------------------------------ two-body motion */
static double stC(double z)
{
    if (z > 1e-4) return (1 - cos(sqrt(z))) / z;
    if (z < -1e-4) return (cosh(sqrt(-z)) - 1) / -z;
    return 0.5 - z / 24 + z * z / 720 - z * z * z / 40320;
}
static double stS(double z)
{
    if (z > 1e-4) { double s = sqrt(z); return (s - sin(s)) / (s * s * s); }
    if (z < -1e-4) { double s = sqrt(-z); return (sinh(s) - s) / (s * s * s); }
    return 1.0 / 6 - z / 120 + z * z / 5040 - z * z * z / 362880;
}

/* universal-variable Kepler propagation; F(x) is increasing (F' = r), so a safeguarded Newton
   iteration inside a bracket always converges */
static int kepler(const double *r0, const double *v0, double dt, double mu, double *r, double *v)
{
    double n0 = norm(r0), sm = sqrt(mu), rv = dot(r0, v0) / sm, al = 2 / n0 - dot(v0, v0) / mu;
    if (!(n0 > 0) || !isfinite(al)) return 0;
    if (al > 1e-12) dt = fmod(dt, 2 * PI / (sm * pow(al, 1.5)));
    double tg = sm * dt, x, lo, hi, F = 0, dF = 1;
#define KF(X) (z_ = al * (X) * (X), C_ = stC(z_), S_ = stS(z_), \
    dF = rv * (X) * (1 - z_ * S_) + (1 - al * n0) * (X) * (X) * C_ + n0, \
    rv * (X) * (X) * C_ + (1 - al * n0) * (X) * (X) * (X) * S_ + n0 * (X) - tg)
    double z_, C_, S_;
    if (dt == 0) { memcpy(r, r0, 3 * sizeof *r); memcpy(v, v0, 3 * sizeof *v); return 1; }
    x = al > 0 ? tg * al : tg / n0;
    if (dt > 0) {
        lo = 0; hi = fabs(x) > 1e-9 ? fabs(x) : 1e-3;
        while ((F = KF(hi)) < 0) { lo = hi; hi *= 2; if (hi > 1e7) return 0; }
    } else {
        hi = 0; lo = -(fabs(x) > 1e-9 ? fabs(x) : 1e-3);
        while ((F = KF(lo)) > 0) { hi = lo; lo *= 2; if (lo < -1e7) return 0; }
    }
    if (!(x > lo && x < hi)) x = 0.5 * (lo + hi);
    for (int it = 0; it < 200; it++) {
        F = KF(x);
        if (F < 0) lo = x; else hi = x;
        double xn = x - F / dF;
        if (!(xn > lo && xn < hi)) xn = 0.5 * (lo + hi);
        if (fabs(xn - x) <= 1e-15 * (1 + fabs(x))) { x = xn; break; }
        x = xn;
    }
#undef KF
    double z = al * x * x, C = stC(z), S = stS(z);
    double f = 1 - x * x / n0 * C, g = dt - x * x * x * S / sm;
    for (int k = 0; k < 3; k++) r[k] = f * r0[k] + g * v0[k];
    double n = norm(r), fd = sm / (n * n0) * (al * x * x * x * S - x), gd = 1 - x * x * C / n;
    for (int k = 0; k < 3; k++) v[k] = fd * r0[k] + gd * v0[k];
    return isfinite(n);
}

/* short-way Lambert arc (universal variables, bisection on z) -> velocity at r1 */
static int lambert(const double *r1, const double *r2, double dt, double *v1)
{
    double n1 = norm(r1), n2 = norm(r2), c = dot(r1, r2) / (n1 * n2), A = sqrt(n1 * n2 * (1 + c)), sm = sqrt(GMS);
    if (!(A > 1e-9) || !(dt > 0)) return 0;
    double lo = -400, hi = 4 * PI * PI * (1 - 1e-9), y = 0, z = 0;
    for (int it = 0; it < 120; it++) {
        z = 0.5 * (lo + hi);
        double C = stC(z), S = stS(z);
        y = n1 + n2 + A * (z * S - 1) / sqrt(C);
        double F = -1;
        if (y > 0) { double x = sqrt(y / C); F = (x * x * x * S + A * sqrt(y)) / sm - dt; }
        if (F < 0) lo = z; else hi = z;
    }
    if (!(y > 0) || lo < -399) return 0;
    double f = 1 - y / n1, g = A * sqrt(y / GMS);
    for (int k = 0; k < 3; k++) v1[k] = (r2[k] - f * r1[k]) / g;
    return isfinite(v1[0] + v1[1] + v1[2]);
}

typedef struct { double t, r[3], v[3]; } State;

static int prop(const State *s, double t, double *r, double *v) { return kepler(s->r, s->v, t - s->t, GMS, r, v); }

typedef struct { double a, e, q, i, node, peri, M, Tp, n; } Elem; /* angles in degrees */

static void elements(const double *r, const double *v, double mu, double t, Elem *E)
{
    double h[3], ev[3], rn = norm(r), m[3];
    cross(r, v, h);
    double hn = norm(h);
    cross(v, h, ev);
    for (int k = 0; k < 3; k++) ev[k] = ev[k] / mu - r[k] / rn;
    double e = norm(ev), node = hypot(h[0], h[1]) > 1e-13 * hn ? atan2(h[0], -h[1]) : 0;
    double nh[3] = {cos(node), sin(node), 0}, hh[3] = {h[0] / hn, h[1] / hn, h[2] / hn};
    cross(hh, nh, m);
    double peri = e > 1e-12 ? atan2(dot(ev, m), dot(ev, nh)) : 0;
    double nu = atan2(dot(r, m), dot(r, nh)) - peri, Mr;
    E->e = e; E->a = 1 / (2 / rn - dot(v, v) / mu); E->q = hn * hn / mu / (1 + e);
    E->i = acos(fmax(-1, fmin(1, hh[2]))) / DEG; E->node = deg360(node); E->peri = deg360(peri);
    if (e < 1) {
        double Ea = 2 * atan2(sqrt(1 - e) * sin(nu / 2), sqrt(1 + e) * cos(nu / 2));
        Mr = wrap_pi(Ea - e * sin(Ea));
        E->n = sqrt(mu / (E->a * E->a * E->a));
        E->M = deg360(Mr);
    } else if (e > 1) {
        double H = 2 * atanh(sqrt((e - 1) / (e + 1)) * tan(wrap_pi(nu) / 2));
        Mr = e * sinh(H) - H;
        E->n = sqrt(mu / (-E->a * E->a * E->a));
        E->M = Mr / DEG;
    } else {
        double D = tan(wrap_pi(nu) / 2);
        E->n = NAN; E->M = 0;
        E->Tp = t - sqrt(2 * E->q * E->q * E->q / mu) * (D + D * D * D / 3);
        return;
    }
    E->Tp = t - Mr / E->n;
    E->n /= DEG;
}

/* ------------------------------------------------------------------ MPC designations */
static int b62(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
    if (c >= 'a' && c <= 'z') return c - 'a' + 36;
    return -1;
}
static char b62c(int v) { return (char)(v < 10 ? '0' + v : v < 36 ? 'A' + v - 10 : 'a' + v - 36); }
static int alldig(const char *s, int n) { for (int i = 0; i < n; i++) if (!isdigit((unsigned char)s[i])) return 0; return 1; }

static int unpack_prov(const char *p, char *out) /* 7 packed characters */
{
    if (p[0] == 'P' && p[1] == 'L' && p[2] == 'S' && alldig(p + 3, 4)) { sprintf(out, "%.4s P-L", p + 3); return 1; }
    if (p[0] == 'T' && p[1] >= '1' && p[1] <= '3' && p[2] == 'S' && alldig(p + 3, 4)) { sprintf(out, "%.4s T-%c", p + 3, p[1]); return 1; }
    int c = b62(p[0]), cyc = b62(p[4]) * 10 + (p[5] - '0');
    if (c < 10 || c > 35 || !alldig(p + 1, 2) || !isupper((unsigned char)p[3]) || b62(p[4]) < 0 || !isdigit((unsigned char)p[5]) || !isupper((unsigned char)p[6])) return 0;
    int year = c * 100 + (p[1] - '0') * 10 + (p[2] - '0');
    if (cyc) sprintf(out, "%d %c%c%d", year, p[3], p[6], cyc); else sprintf(out, "%d %c%c", year, p[3], p[6]);
    return 1;
}

static int unpack(const char *packed, char *out)
{
    char s[13];
    size_t n = strlen(packed);
    memset(s, ' ', 12); s[12] = 0;
    memcpy(s, packed, n < 12 ? n : 12);
    int blank_num = 1, blank_prov = 1;
    for (int i = 0; i < 5; i++) if (s[i] != ' ') blank_num = 0;
    for (int i = 5; i < 12; i++) if (s[i] != ' ') blank_prov = 0;
    if (!blank_num) {
        if (alldig(s, 4) && strchr("PCDXI", s[4])) { sprintf(out, "%d%c", atoi((char[]){s[0], s[1], s[2], s[3], 0}), s[4]); return 1; }
        if (s[0] == ' ' && s[1] == ' ' && s[2] == ' ' && s[3] == ' ' && strchr("PCDXIA", s[4]) && !blank_prov) {
            int c = b62(s[5]), cyc = b62(s[9]) * 10 + (s[10] - '0');
            if (c < 10 || !alldig(s + 6, 2) || !isupper((unsigned char)s[8]) || b62(s[9]) < 0 || !isdigit((unsigned char)s[10])) return 0;
            int len = sprintf(out, "%c/%d %c%d", s[4], c * 100 + (s[6] - '0') * 10 + (s[7] - '0'), s[8], cyc);
            if (islower((unsigned char)s[11])) sprintf(out + len, "-%c", toupper((unsigned char)s[11]));
            return 1;
        }
        if (s[0] == '~') {
            long v = 0;
            for (int i = 1; i < 5; i++) { if (b62(s[i]) < 0) return 0; v = v * 62 + b62(s[i]); }
            sprintf(out, "%ld", v + 620000);
            return 1;
        }
        if (b62(s[0]) >= 0 && alldig(s + 1, 4)) { sprintf(out, "%ld", b62(s[0]) * 10000L + (s[1] - '0') * 1000 + (s[2] - '0') * 100 + (s[3] - '0') * 10 + (s[4] - '0')); return 1; }
        return 0;
    }
    if (blank_prov) return 0;
    char p[8];
    memcpy(p, s + 5, 7); p[7] = 0;
    return unpack_prov(p, out);
}

/* readable -> packed (numbers 5 chars, provisional/survey 7 chars, comets 5+7 chars) */
static void pack_number(long n, char *out)
{
    if (n < 100000) sprintf(out, "%05ld", n);
    else if (n < 620000) sprintf(out, "%c%04ld", b62c((int)(n / 10000)), n % 10000);
    else { n -= 620000; sprintf(out, "~%c%c%c%c", b62c((int)(n / 238328 % 62)), b62c((int)(n / 3844 % 62)), b62c((int)(n / 62 % 62)), b62c((int)(n % 62))); }
}
static int pack_prov(const char *d, char *out, char *comet_type)
{
    int year, num = 0, k = 0;
    char a = 0, b = 0, frag = 0;
    *comet_type = 0;
    if (strlen(d) > 2 && d[1] == '/' && strchr("PCDXIA", d[0])) { *comet_type = d[0]; d += 2; }
    if (sscanf(d, "%4d P-L", &year) == 1 && strstr(d, "P-L")) { sprintf(out, "PLS%04d", year); return 1; }
    if (sscanf(d, "%4d T-%c", &year, &a) == 2 && a >= '1' && a <= '3') { sprintf(out, "T%cS%04d", a, year); return 1; }
    if (sscanf(d, "%d %c%n", &year, &a, &k) < 2 || year < 1000 || year > 2199 || !isupper((unsigned char)a)) return 0;
    d += k;
    if (!*comet_type) { if (!isupper((unsigned char)*d)) return 0; b = *d++; }
    if (isdigit((unsigned char)*d)) num = (int)strtol(d, (char **)&d, 10);
    if (*comet_type && d[0] == '-' && isupper((unsigned char)d[1])) frag = (char)tolower((unsigned char)d[1]);
    if (num > 619) return 0;
    sprintf(out, "%c%02d%c%c%c%c", b62c(year / 100), year % 100, a, b62c(num / 10), '0' + num % 10,
            *comet_type ? (frag ? frag : '0') : b);
    return 1;
}

EXPORT int findorb_unpack_designation(const char *packed12, char *name_out, int capacity)
{
    char out[64];
    if (!packed12 || !name_out || capacity <= 0) return -1;
    if (!unpack(packed12, out)) { name_out[0] = 0; return 1; }
    if ((int)strlen(out) >= capacity) { name_out[0] = 0; return 2; }
    strcpy(name_out, out);
    return 0;
}

/* ------------------------------------------------------------------ observation import */
typedef struct { char perm[32], prov[32], trk[32], time[48], ra[32], dec[32], stn[8], mag[16], band[8], mode[8], disc[4], notes[16], sys[16], ctr[8], pos[3][32]; } Ades;

static void ades_set(Ades *a, const char *name, const char *val)
{
    static const char *names[] = {"permID", "provID", "trkSub", "obsTime", "ra", "dec", "stn", "mag", "band", "mode", "disc", "notes", "sys", "ctr", "pos1", "pos2", "pos3"};
    char *dst[] = {a->perm, a->prov, a->trk, a->time, a->ra, a->dec, a->stn, a->mag, a->band, a->mode, a->disc, a->notes, a->sys, a->ctr, a->pos[0], a->pos[1], a->pos[2]};
    size_t cap[] = {32, 32, 32, 48, 32, 32, 8, 16, 8, 8, 4, 16, 16, 8, 32, 32, 32};
    for (int i = 0; i < 17; i++)
        if (!strcmp(name, names[i])) { snprintf(dst[i], cap[i], "%s", val); trim(dst[i]); }
}

static void put(char *L, int col, const char *s) { memcpy(L + col, s, strlen(s)); } /* 0-based column */

/* one ADES record -> OBS80 line(s); returns 1 when a measurement line was written */
static int ades_obs80(const Ades *a, Buf *out)
{
    char L[81], t[32], ct = 0;
    int y, mo, d, h, mi, Y, M, D;
    double s, ra, dec;
    long long u;
    memset(L, ' ', 80); L[80] = 0;
    if (sscanf(a->time, "%d-%d-%dT%d:%d:%lf", &y, &mo, &d, &h, &mi, &s) != 6 || !a->ra[0] || !a->dec[0] || !a->stn[0]) return 0;
    ra = strtod(a->ra, NULL); dec = strtod(a->dec, NULL);
    if (!(ra >= 0 && ra < 360.0000001 && fabs(dec) <= 90)) return 0;
    if (a->perm[0]) {
        char *e; long n = strtol(a->perm, &e, 10);
        if (*e && strchr("PCDXI", *e) && n > 0 && n < 10000) { sprintf(t, "%04ld%c", n, *e); put(L, 0, t); }
        else if (!*e && n > 0) { pack_number(n, t); put(L, 0, t); }
    }
    if (a->prov[0] && pack_prov(a->prov, t, &ct)) { put(L, 5, t); if (ct) L[4] = ct; }
    else if (!a->perm[0] && a->trk[0]) { snprintf(t, 8, "%s", a->trk); put(L, 5, t); }
    if (a->disc[0] == '*') L[12] = '*';
    if (a->notes[0]) L[13] = a->notes[0];
    static const char *modes[][2] = {{"CCD", "C"}, {"CMO", "B"}, {"PHO", "P"}, {"ENC", "e"}, {"MIC", "M"}, {"MER", "T"}, {"TDI", "C"}, {"OCC", "E"}};
    L[14] = 'C';
    for (int i = 0; i < 8; i++) if (!strcmp(a->mode, modes[i][0])) L[14] = modes[i][1][0];
    int rover = !strcmp(a->sys, "WGS84"), sat = !strncmp(a->sys, "ICRF_", 5) && !strcmp(a->ctr, "399");
    if (rover) L[14] = 'V';
    if (sat) L[14] = 'S';
    jd_cal(cal_jd(y, mo, d + (h + mi / 60.0 + s / 3600) / 24), 1e6, &Y, &M, &D, &u);
    sprintf(t, "%04d %02d %02d.%06lld", Y, M, D, u); put(L, 15, t);
    long long ms = llround(ra / 15 * 3600000) % 86400000;
    sprintf(t, "%02lld %02lld %02lld.%03lld", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000); put(L, 32, t);
    long long cs = llround(fabs(dec) * 360000);
    sprintf(t, "%c%02lld %02lld %02lld.%02lld", dec < 0 ? '-' : '+', cs / 360000, cs / 6000 % 60, cs / 100 % 60, cs % 100); put(L, 44, t);
    if (a->mag[0]) { sprintf(t, "%5.2f", strtod(a->mag, NULL)); if (strlen(t) == 5) put(L, 65, t); if (a->band[0]) L[70] = a->band[0]; }
    snprintf(t, 4, "%-3s", a->stn); put(L, 77, t);
    bp(out, "%s\n", L);
    if (rover || sat) { /* companion line with the observer position */
        char C[81];
        memcpy(C, L, 81);
        memset(C + 32, ' ', 45);
        C[14] = rover ? 'v' : 's';
        if (rover) {
            sprintf(t, "%10.6f", fmod(strtod(a->pos[0], NULL) + 360, 360)); put(C, 34, t);
            sprintf(t, "%+10.6f", strtod(a->pos[1], NULL)); put(C, 45, t);
            sprintf(t, "%5.0f", strtod(a->pos[2], NULL)); put(C, 56, t);
        } else {
            int km = strcmp(a->sys, "ICRF_AU") != 0;
            C[32] = km ? '1' : '2';
            for (int k = 0; k < 3; k++) {
                double v = strtod(a->pos[k], NULL);
                C[34 + 12 * k] = v < 0 ? '-' : '+';
                sprintf(t, km ? "%10.4f" : "%10.8f", fabs(v));
                if (strlen(t) == 10) put(C, 35 + 12 * k, t);
            }
        }
        bp(out, "%s\n", C);
    }
    return 1;
}

static int obs80_valid(const char *l)
{
    if (strlen(l) != 80) return 0;
    if (strchr("rsv", l[14])) return 2;
    return isdigit((unsigned char)l[15]) && isdigit((unsigned char)l[18]) && isdigit((unsigned char)l[20]) && isdigit((unsigned char)l[24]);
}

EXPORT int findorb_import_observations(const char *input_path, const char *output_path)
{
    size_t len;
    char *text = input_path ? slurp(input_path, &len) : NULL;
    if (!text) return -1;
    const char *p = text;
    if ((unsigned char)p[0] == 0xEF && (unsigned char)p[1] == 0xBB && (unsigned char)p[2] == 0xBF) p += 3;
    Buf out = {0};
    int count = 0;
    char *line = malloc(len + 2);
    if (!line) { free(text); return -4; }
    if (strstr(p, "<optical")) {                                  /* ADES XML */
        const char *q = p;
        while ((q = strstr(q, "<optical")) != NULL) {
            const char *end = strstr(q, "</optical>");
            if (!end) break;
            Ades a;
            memset(&a, 0, sizeof a);
            for (const char *t = strchr(q + 1, '<'); t && t < end; t = strchr(t + 1, '<')) {
                char name[32];
                int k = 0;
                if (t[1] == '/' || t[1] == '!' || t[1] == '?') continue;
                for (t++; (isalnum((unsigned char)*t) || *t == '_') && k < 31; t++) name[k++] = *t;
                name[k] = 0;
                const char *gt = strchr(t, '>'), *lt = gt ? strchr(gt, '<') : NULL;
                if (!gt || !lt || lt > end || gt[-1] == '/') continue;
                size_t n = (size_t)(lt - gt - 1);
                char val[64];
                if (n > 63) n = 63;
                memcpy(val, gt + 1, n); val[n] = 0;
                ades_set(&a, name, val);
            }
            count += ades_obs80(&a, &out);
            q = end;
        }
    } else {
        char *names[64];
        int nf = 0, psv = -1;
        for (const char *q = p; (q = next_line(q, line, len + 2)) != NULL;) {
            char *l = line;
            if (psv < 0) {   /* first significant line decides: PSV header or OBS80 */
                if (!*l || l[0] == '#' || l[0] == '!') continue;
                psv = strchr(l, '|') && strstr(l, "obsTime") ? 1 : 0;
                if (psv) {
                    char *sp = NULL;
                    for (char *tok = strtok_r(l, "|", &sp); tok && nf < 64; tok = strtok_r(NULL, "|", &sp)) { trim(tok); names[nf++] = strdup(tok); }
                    continue;
                }
            }
            if (psv) {
                if (!*l || l[0] == '#' || l[0] == '!') continue;
                Ades a;
                memset(&a, 0, sizeof a);
                int f = 0;
                for (char *s = l, *bar; f < nf; f++, s = bar + 1) {
                    bar = strchr(s, '|');
                    if (bar) *bar = 0;
                    ades_set(&a, names[f], s);
                    if (!bar) break;
                }
                count += ades_obs80(&a, &out);
                continue;
            }
            size_t n = strlen(l);
            while (n > 80 && isspace((unsigned char)l[n - 1])) l[--n] = 0;
            if (!strncmp(l, "COD ", 4) || !strncmp(l, "OBS ", 4) || !strncmp(l, "MEA ", 4) || !strncmp(l, "TEL ", 4) || !strncmp(l, "CON ", 4)) {
                bp(&out, "%s\n", l);
                continue;
            }
            int v = obs80_valid(l);
            if (v) { bp(&out, "%s\n", l); if (v == 1) count++; }
        }
        for (int i = 0; i < nf; i++) free(names[i]);
    }
    free(line); free(text);
    FILE *f = fopen(output_path, "wb");
    if (!f) { free(out.s); return -2; }
    int ok = out.n == 0 || fwrite(out.s, 1, out.n, f) == out.n;
    ok = (fclose(f) == 0) && ok;
    free(out.s);
    return ok ? count : -3;
}

/* ------------------------------------------------------------------ exports: Sun, planets */
EXPORT int findorb_sun_altitudes(const char *jpl_file, const double *epochs_jd_utc, int count, double lat_deg,
                                 double lon_deg, double height_m, double *alt_deg_out)
{
    (void)jpl_file; (void)height_m; /* geometric altitude: the height does not change it */
    if (count < 0 || (count > 0 && (!epochs_jd_utc || !alt_deg_out))) return -1;
    for (int i = 0; i < count; i++) {
        double ra, dec, jd = epochs_jd_utc[i];
        sun_radec(utc_tt(jd), &ra, &dec);
        double H = (gmst_deg(jd) + lon_deg) * DEG - ra, la = lat_deg * DEG;
        alt_deg_out[i] = asin(fmax(-1, fmin(1, sin(la) * sin(dec) + cos(la) * cos(dec) * cos(H)))) / DEG;
    }
    return 0;
}

EXPORT int findorb_sample_planets(const char *jpl_file, double epoch_jd_tt, int samples, double *xyz_out)
{
    (void)jpl_file;
    if (samples < 1 || !xyz_out || !isfinite(epoch_jd_tt)) return -1;
    for (int b = 0; b < 8; b++)
        for (int s = 0; s <= samples; s++)
            planet_pos(b, epoch_jd_tt, s < samples ? 2 * PI * s / samples : 0, xyz_out + ((size_t)b * (samples + 1) + s) * 3);
    return 0;
}

/* ------------------------------------------------------------------ element continuation file
   "OWECONT1", uint32 version 1, uint32 count, double epoch_tt, double state[6], count x double
   (TT epochs already propagated, ascending). Two files merge when epoch and state match exactly. */
typedef struct { double head[7]; double *ep; uint32_t n; } Cont;

static int cont_read(const char *path, Cont *c)
{
    size_t len;
    char *s = path ? slurp(path, &len) : NULL;
    c->ep = NULL; c->n = 0;
    if (!s) return 0;
    uint32_t n = 0;
    int ok = len >= 72 && !memcmp(s, "OWECONT1", 8);
    if (ok) { memcpy(&n, s + 12, 4); ok = len == 72 + (size_t)n * 8; }
    if (ok) {
        memcpy(c->head, s + 16, 56);
        c->ep = malloc((n ? n : 1) * sizeof(double));
        ok = c->ep != NULL;
        if (ok) { memcpy(c->ep, s + 72, (size_t)n * 8); c->n = n; }
    }
    free(s);
    return ok;
}
static int cmp_dbl(const void *a, const void *b) { double x = *(const double *)a, y = *(const double *)b; return (x > y) - (x < y); }
static int cont_write(const char *path, const double *head, double *ep, uint32_t n)
{
    qsort(ep, n, sizeof *ep, cmp_dbl);
    uint32_t m = 0, ver = 1;
    for (uint32_t i = 0; i < n; i++) if (!m || ep[i] != ep[m - 1]) ep[m++] = ep[i];
    Buf b = {0};
    bp(&b, "OWECONT1");
    size_t need = 72 + (size_t)m * 8;
    char *p = realloc(b.s, need);
    if (!p) { free(b.s); return 0; }
    b.s = p; b.cap = need; b.n = need;
    memcpy(p + 8, &ver, 4); memcpy(p + 12, &m, 4); memcpy(p + 16, head, 56);
    memcpy(p + 72, ep, (size_t)m * 8);
    int ok = save(path, &b);
    free(b.s);
    return ok;
}

EXPORT int findorb_merge_element_continuations(const char *first, const char *second, const char *output)
{
    Cont a, b;
    int ra = cont_read(first, &a), rb = cont_read(second, &b), rc = 1;
    if (ra && rb && !memcmp(a.head, b.head, sizeof a.head) && output) {
        double *all = malloc((a.n + b.n + 1) * sizeof(double));
        if (all) {
            memcpy(all, a.ep, a.n * sizeof(double));
            memcpy(all + a.n, b.ep, b.n * sizeof(double));
            rc = cont_write(output, a.head, all, a.n + b.n) ? 0 : 2;
            free(all);
        }
    }
    free(a.ep); free(b.ep);
    return rc;
}

/* ------------------------------------------------------------------ the calculation run */
typedef struct {
    char line[81], code[4];
    int usable, incl, sel, pred, fixed;
    double sigma, jd_utc, jd_tt, ra, dec, mag, nra, ndec;
    char band;
    Site site;
    double geo[3], obs[3], u[3];
    double dra, ddec, mra, mdec, phase;
} Obs;

typedef struct { char code[4], name[80]; Site site; int valid; } Station;

typedef struct {
    const char *dir;
    char **key, **val;
    int nset;
    Obs *o;
    int n;
    char (*comp)[81];
    int ncomp;
    Station *st;
    int nst;
    State orb;
    double cov[36], H, G, rms, *f, *J, mc_sg[7];   /* mc_sg: element sigmas from the Monte Carlo variants */
    int have_cov, nmag, used, comet, center, steps, reused, method, mc_ok, mc_trials;
    char packed[16], name[64], eph_code[16], eph_file[512], progress[1024];
} Run;

static const char *get(const Run *R, const char *k)
{
    for (int i = R->nset - 1; i >= 0; i--) if (!strcmp(R->key[i], k)) return R->val[i];
    return NULL;
}
static int is1(const char *v) { return v && !strcmp(v, "1"); }
static void path_of(const Run *R, const char *name, char *out) { join_path(out, 1024, R->dir, name); }

static void phase(Run *R, const char *fmt, ...)
{
    if (!R->progress[0]) return;
    Buf b = {0};
    va_list ap;
    char text[256];
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    bp(&b, "%s", text);
    save(R->progress, &b);
    free(b.s);
}
static void marker(const Run *R, const char *name)
{
    char p[1024];
    Buf b = {0};
    bp(&b, "%s\n", name);
    path_of(R, name, p);
    save(p, &b);
    free(b.s);
}

static void parse_settings(Run *R, const char *settings)
{
    char *copy = strdup(settings), *save_ptr = NULL;
    if (!copy) return;
    int cap = 0;
    for (char *l = strtok_r(copy, "\n", &save_ptr); l; l = strtok_r(NULL, "\n", &save_ptr)) {
        size_t n = strlen(l);
        if (n && l[n - 1] == '\r') l[--n] = 0;
        char *eq = strchr(l, '=');
        if (!eq) continue;
        *eq = 0;
        if (!strcmp(l, "@arg")) {
            const char *a = eq + 1;
            if (a[0] != '-') continue;
            if (a[1] == 'h') R->center = atoi(a + 2);
            else if (a[1] == 'y') R->steps = atoi(a + 2);
            else if (a[1] == 'C') snprintf(R->eph_code, sizeof R->eph_code, "%s", a + 2);
            else if (a[1] == 'e') snprintf(R->eph_file, sizeof R->eph_file, "%s", a + 2);
            continue;
        }
        if (R->nset == cap) {
            cap = cap * 2 + 32;
            char **k = realloc(R->key, cap * sizeof *k), **v = k ? realloc(R->val, cap * sizeof *v) : NULL;
            if (k) R->key = k;
            if (!v) break;
            R->val = v;
        }
        R->key[R->nset] = strdup(l);
        R->val[R->nset] = strdup(eq + 1);
        R->nset++;
    }
    free(copy);
}

static void load_stations(Run *R)
{
    char p[1024], line[512];
    path_of(R, "ObsCodes.htm", p);
    char *text = slurp(p, NULL);
    if (!text) return;
    int cap = 0;
    for (const char *q = text; (q = next_line(q, line, sizeof line)) != NULL;) {
        if (strlen(line) < 4 || line[3] != ' ' || !isalnum((unsigned char)line[0]) || !isalnum((unsigned char)line[1]) || !isalnum((unsigned char)line[2])) continue;
        if (R->nst == cap) { Station *s = realloc(R->st, (cap = cap * 2 + 256) * sizeof *s); if (!s) break; R->st = s; }
        Station *s = &R->st[R->nst++];
        memset(s, 0, sizeof *s);
        memcpy(s->code, line, 3);
        char f[16];
        size_t n = strlen(line);
        if (n >= 30) {
            char *e1, *e2, *e3;
            sub(f, line, 4, 9); s->site.lon = strtod(f, &e1);
            sub(f, line, 13, 8); s->site.rc = strtod(f, &e2);
            sub(f, line, 21, 9); s->site.rs = strtod(f, &e3);
            s->valid = e1 != f && e2 != f && e3 != f;
            s->site.topo = s->site.rc != 0 || s->site.rs != 0;
            snprintf(s->name, sizeof s->name, "%s", line + 30);
        } else if (n > 4) snprintf(s->name, sizeof s->name, "%s", line + 4);
        trim(s->name);
    }
    free(text);
}

static const Station *station(const Run *R, const char *code)
{
    for (int i = R->nst - 1; i >= 0; i--) if (!strcmp(R->st[i].code, code)) return &R->st[i];
    return NULL;
}

static int site_for(const Run *R, const char *code, Site *s)
{
    const Station *st = station(R, code);
    memset(s, 0, sizeof *s);
    if (st && st->valid) { *s = st->site; return 1; }
    return !strcmp(code, "500");
}

static void observer_at(const Obs *o, double jd_utc, double *out)
{
    double g[3];
    earth_pos(utc_tt(jd_utc), out);
    if (o->fixed) memcpy(g, o->geo, sizeof g); else site_vec(&o->site, jd_utc, g);
    for (int k = 0; k < 3; k++) out[k] += g[k];
}

static double band_to_v(char b)
{
    static const char *bands = " BVRIGgrioczywCUuJHK";
    static const double off[] = {-0.8, -0.8, 0, 0.4, 0.8, 0.28, -0.35, 0.14, 0.32, 0.33, -0.05, 0.26, 0.32, -0.13, 0.4, -1.3, 2.5, 1.2, 1.4, 1.7};
    const char *p = strchr(bands, b);
    return p && b ? off[p - bands] : 0;
}

static int parse_line(Obs *o)
{
    const char *l = o->line;
    char f[16];
    double a[3] = {0, 0, 0}, b[3] = {0, 0, 0};
    int y, m;
    memcpy(o->code, l + 77, 3); o->code[3] = 0;
    char *e;
    sub(f, l, 65, 5); o->mag = strtod(f, &e); if (e == f) o->mag = NAN;
    o->band = l[70];
    if (l[14] == 'R' || l[14] == 'r') return 0;
    sub(f, l, 15, 4); y = atoi(f);
    sub(f, l, 20, 2); m = atoi(f);
    sub(f, l, 23, 9);
    double d = strtod(f, &e);
    if (e == f || m < 1 || m > 12 || d < 1 || d >= 32 || !isdigit((unsigned char)l[15])) return 0;
    sub(f, l, 32, 12);
    int na = sscanf(f, "%lf %lf %lf", &a[0], &a[1], &a[2]);
    sub(f, l, 45, 11);
    int nd = sscanf(f, "%lf %lf %lf", &b[0], &b[1], &b[2]);
    if (na < 2 || nd < 2 || (l[44] != '+' && l[44] != '-' && l[44] != ' ')) return 0;
    o->ra = (a[0] + a[1] / 60 + a[2] / 3600) * 15 * DEG;
    o->dec = (b[0] + b[1] / 60 + b[2] / 3600) * DEG * (l[44] == '-' ? -1 : 1);
    o->jd_utc = cal_jd(y, m, d);
    o->jd_tt = utc_tt(o->jd_utc);
    return o->ra >= 0 && o->ra < 2 * PI + 1e-9 && fabs(o->dec) <= PI / 2 && o->jd_utc > JD_MIN && o->jd_utc < JD_MAX;
}

static int pair_key_eq(const char *a, const char *b)
{
    return !memcmp(a, b, 12) && toupper((unsigned char)a[14]) == toupper((unsigned char)b[14]) && !memcmp(a + 15, b + 15, 16) && !memcmp(a + 77, b + 77, 3);
}

static int read_obs(Run *R, const char *input)
{
    size_t len;
    char *text = slurp(input, &len), *line;
    if (!text || !(line = malloc(len + 2))) { free(text); return -12; }
    int cap = 0, ccap = 0, suppress = 0;
    double sigma = NAN;
    for (const char *q = text; (q = next_line(q, line, len + 2)) != NULL;) {
        if (line[0] == '#') {
            if (!strncmp(line, "#suppress_obs", 13)) suppress = 1;
            else if (!strncmp(line, "#include_obs", 12)) suppress = 0;
            else if (!strncmp(line, "#Posn sigma", 11)) sigma = strtod(line + 11, NULL);
            continue;
        }
        if (strlen(line) != 80) continue;
        if (strchr("rsv", line[14])) {
            if (R->ncomp == ccap) { void *p = realloc(R->comp, (ccap = ccap * 2 + 16) * sizeof *R->comp); if (!p) break; R->comp = p; }
            memcpy(R->comp[R->ncomp++], line, 81);
            continue;
        }
        if (R->n == cap) { Obs *p = realloc(R->o, (cap = cap * 2 + 64) * sizeof *p); if (!p) break; R->o = p; }
        Obs *o = &R->o[R->n++];
        memset(o, 0, sizeof *o);
        memcpy(o->line, line, 81);
        o->incl = !suppress;
        o->sigma = isfinite(sigma) && sigma > 0 ? sigma : 1.0;
        sigma = NAN;
        o->usable = parse_line(o);
    }
    free(line); free(text);
    if (!R->n) return -12;
    memcpy(R->packed, R->o[0].line, 12); R->packed[12] = 0;
    if (!unpack(R->packed, R->name)) { snprintf(R->name, sizeof R->name, "%s", R->packed); trim(R->name); }
    if (!R->name[0]) snprintf(R->name, sizeof R->name, "Object");
    R->comet = strchr("PCDXI", R->packed[4]) && R->packed[4] != ' ';
    return 0;
}

/* observer geometry: station table, satellite ('s') or roving ('v') companion lines */
static int geometry(Run *R)
{
    for (int i = 0; i < R->n; i++) {
        Obs *o = &R->o[i];
        if (!o->usable) continue;
        const char *c = NULL;
        for (int k = 0; k < R->ncomp && !c; k++) if (pair_key_eq(R->comp[k], o->line)) c = R->comp[k];
        if (c && c[14] == 's' && (o->line[14] == 'S')) {
            double q[3], unit = c[32] == '2' ? 1 : 1 / 149597870.7;
            char f[16];
            for (int k = 0; k < 3; k++) { sub(f, c, 35 + 12 * k, 10); q[k] = strtod(f, NULL) * unit * (c[34 + 12 * k] == '-' ? -1 : 1); }
            eq_to_ecl(q, o->geo);
            o->fixed = 1;
        } else if (c && c[14] == 'v') {
            char f[16];
            double lon, lat, h;
            sub(f, c, 34, 10); lon = strtod(f, NULL);
            sub(f, c, 45, 10); lat = strtod(f, NULL);
            sub(f, c, 56, 5); h = strtod(f, NULL);
            geodetic_site(lat, lon, h, &o->site);
        } else if (!site_for(R, o->code, &o->site)) {
            if (o->incl) return -16;
            o->usable = 0;
            continue;
        }
        observer_at(o, o->jd_utc, o->obs);
        double q[3] = {cos(o->dec) * cos(o->ra), cos(o->dec) * sin(o->ra), sin(o->dec)};
        eq_to_ecl(q, o->u);
    }
    return 0;
}

/* astrometric (light-time corrected) J2000 RA/Dec of the orbit seen from pos at jd_tt */
static int predict(const State *s, double jd_tt, const double *pos, double *ra, double *dec, double *delta, double *rh)
{
    double r[3], v[3], d[3], q[3], tau = 0;
    for (int k = 0; k < 3; k++) {
        if (!prop(s, jd_tt - tau, r, v)) return 0;
        for (int j = 0; j < 3; j++) d[j] = r[j] - pos[j];
        tau = norm(d) / CAU;
    }
    ecl_to_eq(d, q);
    *delta = norm(q);
    *ra = atan2(q[1], q[0]);
    if (*ra < 0) *ra += 2 * PI;
    *dec = asin(q[2] / *delta);
    if (rh) *rh = norm(r);
    return 1;
}

/* weighted residual vector over selected observations; returns its length or -1 */
static int resid(Run *R, const State *s, double *f)
{
    int m = 0;
    for (int i = 0; i < R->n; i++) {
        Obs *o = &R->o[i];
        double ra, dec, dl;
        if (!o->sel) continue;
        if (!predict(s, o->jd_tt, o->obs, &ra, &dec, &dl, NULL)) return -1;
        f[m++] = wrap_pi(o->ra + o->nra - ra) * cos(o->dec) / ASEC / o->sigma;
        f[m++] = (o->dec + o->ndec - dec) / ASEC / o->sigma;
    }
    return m;
}
static double cost(Run *R, const State *s)
{
    int m = resid(R, s, R->f);
    double c = 0;
    if (m < 0) return INFINITY;
    for (int i = 0; i < m; i++) c += R->f[i] * R->f[i];
    return isfinite(c) ? c : INFINITY;
}
static int nsel(const Run *R) { int k = 0; for (int i = 0; i < R->n; i++) k += R->o[i].sel; return k; }
static void select_all(Run *R) { for (int i = 0; i < R->n; i++) R->o[i].sel = R->o[i].usable && R->o[i].incl; }

static void shift(State *s, int p, double h) { if (p < 3) s->r[p] += h; else s->v[p - 3] += h; }
static double step_of(const State *s, int p) { return p < 3 ? 1e-7 * fmax(norm(s->r), 1e-3) : 1e-7 * fmax(norm(s->v), 1e-5); }

/* Jacobian of the weighted residuals; returns m or -1 */
static int jacobian(Run *R, const State *s, int m)
{
    double *fp = R->f + 2 * R->n;
    for (int p = 0; p < 6; p++) {
        State a = *s, b = *s;
        double h = step_of(s, p);
        shift(&a, p, h); shift(&b, p, -h);
        if (resid(R, &a, fp) != m || resid(R, &b, R->f) != m) return -1;
        for (int i = 0; i < m; i++) R->J[i * 6 + p] = (fp[i] - R->f[i]) / (2 * h);
    }
    return m;
}

/* Levenberg-Marquardt differential correction of the state; returns the final cost */
static double diff_corr(Run *R, State *s, int iters, int want_cov)
{
    int m = 2 * nsel(R);
    double c = cost(R, s), lam = 1e-3;
    if (m < 6 || !isfinite(c)) return INFINITY;
    for (int it = 0; it <= iters && !cancelled(); it++) {
        double A[36] = {0}, g[6] = {0};
        if (it == iters && !want_cov) break;
        if (jacobian(R, s, m) < 0 || resid(R, s, R->f) < 0) return INFINITY;
        for (int i = 0; i < m; i++)
            for (int p = 0; p < 6; p++) {
                g[p] += R->J[i * 6 + p] * R->f[i];
                for (int q = 0; q < 6; q++) A[p * 6 + q] += R->J[i * 6 + p] * R->J[i * 6 + q];
            }
        if (it == iters) {   /* final pass: covariance only */
            double I[36] = {0};
            for (int p = 0; p < 6; p++) I[p * 7] = 1;
            if (want_cov && gauss_jordan(6, A, I, 6)) { memcpy(R->cov, I, sizeof I); R->have_cov = 1; }
            break;
        }
        int ok = 0;
        double c0 = c;
        for (int tries = 0; tries < 14 && !ok; tries++) {
            double M[36], d[6];
            memcpy(M, A, sizeof M);
            for (int p = 0; p < 6; p++) { M[p * 7] += lam * A[p * 7]; d[p] = -g[p]; }
            if (!gauss_jordan(6, M, d, 1)) { lam *= 10; continue; }
            State t = *s;
            for (int p = 0; p < 6; p++) shift(&t, p, d[p]);
            double ct = cost(R, &t);
            if (ct < c) { *s = t; c = ct; ok = 1; lam = fmax(lam / 10, 1e-12); } else lam *= 10;
        }
        if (!ok || c0 - c < 1e-10 * c0 + 1e-16) { iters = it + 1; }
    }
    return c;
}

static double rms_of(Run *R, const State *s) /* RMS of the total residual, arcsec, over selected obs */
{
    int m = resid(R, s, R->f), k = 0;
    double sum = 0;
    if (m < 0) return INFINITY;
    for (int i = 0; i < R->n; i++)
        if (R->o[i].sel) { double w = R->o[i].sigma; sum += (R->f[k] * R->f[k] + R->f[k + 1] * R->f[k + 1]) * w * w; k += 2; }
    return k ? sqrt(sum / (k / 2)) : INFINITY;
}

/* ---- initial orbits */
static void first_last(Run *R, Obs **a, Obs **b)
{
    *a = *b = NULL;
    for (int i = 0; i < R->n; i++) {
        Obs *o = &R->o[i];
        if (!o->sel) continue;
        if (!*a || o->jd_tt < (*a)->jd_tt) *a = o;
        if (!*b || o->jd_tt > (*b)->jd_tt) *b = o;
    }
}

/* orbit through two observations at topocentric distances r1, r2 (Lambert arc) */
static int two_point(const Obs *a, const Obs *b, double r1, double r2, State *s)
{
    double p2[3];
    for (int k = 0; k < 3; k++) { s->r[k] = a->obs[k] + r1 * a->u[k]; p2[k] = b->obs[k] + r2 * b->u[k]; }
    s->t = a->jd_tt - r1 / CAU;
    return lambert(s->r, p2, b->jd_tt - r2 / CAU - s->t, s->v);
}
static double rho_cost(Run *R, const Obs *a, const Obs *b, double r1, double r2, State *s)
{
    if (!(r1 > 0 && r2 > 0) || !two_point(a, b, r1, r2, s)) return INFINITY;
    return cost(R, s);
}

/* Nelder-Mead simplex over (ln r1, ln r2) */
static double simplex(Run *R, const Obs *a, const Obs *b, double *x, double step, int iters, State *best)
{
    double P[3][2] = {{x[0], x[1]}, {x[0] + step, x[1]}, {x[0], x[1] + step}}, F[3];
    State s;
    for (int i = 0; i < 3; i++) F[i] = rho_cost(R, a, b, exp(P[i][0]), exp(P[i][1]), &s);
    for (int it = 0; it < iters && !cancelled(); it++) {
        for (int i = 0; i < 2; i++)          /* sort ascending */
            for (int j = 0; j < 2 - i; j++)
                if (F[j + 1] < F[j]) { double t = F[j]; F[j] = F[j + 1]; F[j + 1] = t; for (int k = 0; k < 2; k++) { t = P[j][k]; P[j][k] = P[j + 1][k]; P[j + 1][k] = t; } }
        if (fabs(P[2][0] - P[0][0]) + fabs(P[2][1] - P[0][1]) < 1e-12 || (isfinite(F[2]) && F[2] - F[0] <= 1e-12 * F[0] + 1e-18)) break;
        double c[2] = {(P[0][0] + P[1][0]) / 2, (P[0][1] + P[1][1]) / 2}, xr[2], xe[2], xc[2];
        for (int k = 0; k < 2; k++) xr[k] = c[k] + (c[k] - P[2][k]);
        double fr = rho_cost(R, a, b, exp(xr[0]), exp(xr[1]), &s);
        if (fr < F[0]) {
            for (int k = 0; k < 2; k++) xe[k] = c[k] + 2 * (c[k] - P[2][k]);
            double fe = rho_cost(R, a, b, exp(xe[0]), exp(xe[1]), &s);
            if (fe < fr) { memcpy(P[2], xe, sizeof xe); F[2] = fe; } else { memcpy(P[2], xr, sizeof xr); F[2] = fr; }
        } else if (fr < F[1]) { memcpy(P[2], xr, sizeof xr); F[2] = fr; }
        else {
            for (int k = 0; k < 2; k++) xc[k] = c[k] + 0.5 * (P[2][k] - c[k]);
            double fc = rho_cost(R, a, b, exp(xc[0]), exp(xc[1]), &s);
            if (fc < F[2]) { memcpy(P[2], xc, sizeof xc); F[2] = fc; }
            else for (int i = 1; i < 3; i++) {
                for (int k = 0; k < 2; k++) P[i][k] = P[0][k] + 0.5 * (P[i][k] - P[0][k]);
                F[i] = rho_cost(R, a, b, exp(P[i][0]), exp(P[i][1]), &s);
            }
        }
    }
    int k = F[1] < F[0] ? (F[2] < F[1] ? 2 : 1) : (F[2] < F[0] ? 2 : 0);
    x[0] = P[k][0]; x[1] = P[k][1];
    if (isfinite(F[k])) rho_cost(R, a, b, exp(x[0]), exp(x[1]), best);
    return F[k];
}

/* log grid of topocentric distance pairs, best pair polished by the simplex */
static double grid_search(Run *R, double lo, double hi, int n, State *best)
{
    Obs *a, *b;
    first_last(R, &a, &b);
    if (!a || b->jd_tt - a->jd_tt < 1e-3) return INFINITY;
    double bc = INFINITY, x[2] = {0, 0};
    State s;
    for (int i = 0; i < n && !cancelled(); i++)
        for (int j = 0; j < n; j++) {
            double r1 = lo * pow(hi / lo, i / (n - 1.0)), r2 = lo * pow(hi / lo, j / (n - 1.0));
            double c = rho_cost(R, a, b, r1, r2, &s);
            if (c < bc) { bc = c; x[0] = log(r1); x[1] = log(r2); }
        }
    if (!isfinite(bc)) return INFINITY;
    return simplex(R, a, b, x, 0.5 * log(hi / lo) / (n - 1), 400, best);
}

static double simplex_search(Run *R, State *best)
{
    Obs *a, *b;
    first_last(R, &a, &b);
    if (!a || b->jd_tt - a->jd_tt < 1e-3) return INFINITY;
    double bc = INFINITY, starts[] = {0.05, 0.3, 1.0, 2.5, 8.0, 30.0};
    for (int i = 0; i < 6; i++) {
        double x[2] = {log(starts[i]), log(starts[i])};
        State s;
        double c = simplex(R, a, b, x, 0.4, 600, &s);
        if (c < bc) { bc = c; *best = s; }
    }
    return bc;
}

/* Vaisala-type search: first observation taken at perihelion (r1.v1 = 0) */
static double vaisala(Run *R, State *best)
{
    Obs *a, *b;
    first_last(R, &a, &b);
    if (!a || b->jd_tt - a->jd_tt < 1e-3) return INFINITY;
    double bc = INFINITY;
    for (int i = 0; i < 40 && !cancelled(); i++) {
        double r1 = 0.01 * pow(5000, i / 39.0), prev = NAN, rp = 0;
        for (int j = 0; j < 60; j++) {
            double r2 = 0.005 * pow(10000, j / 59.0);
            State s;
            double rv = two_point(a, b, r1, r2, &s) ? dot(s.r, s.v) : NAN;
            if (isfinite(rv) && isfinite(prev) && (rv > 0) != (prev > 0)) {
                double lo = rp, hi = r2;
                for (int k = 0; k < 60; k++) {
                    double mid = 0.5 * (lo + hi);
                    double v = two_point(a, b, r1, mid, &s) ? dot(s.r, s.v) : NAN;
                    if (!isfinite(v)) break;
                    if ((v > 0) == (prev > 0)) lo = mid; else hi = mid;
                }
                double c = rho_cost(R, a, b, r1, 0.5 * (lo + hi), &s);
                if (c < bc) { bc = c; *best = s; }
            }
            prev = rv; rp = r2;
        }
    }
    return bc;
}

/* classical Gauss method on the first, middle and last selected observations */
static double gauss_iod(Run *R, State *best)
{
    Obs *a, *c, *b = NULL;
    first_last(R, &a, &c);
    if (!a || c->jd_tt - a->jd_tt < 1e-3) return INFINITY;
    double mid = 0.5 * (a->jd_tt + c->jd_tt), bc = INFINITY;
    for (int i = 0; i < R->n; i++)
        if (R->o[i].sel && &R->o[i] != a && &R->o[i] != c && (!b || fabs(R->o[i].jd_tt - mid) < fabs(b->jd_tt - mid))) b = &R->o[i];
    if (!b) return INFINITY;
    const double *L1 = a->u, *L2 = b->u, *L3 = c->u, *R1 = a->obs, *R2 = b->obs, *R3 = c->obs;
    double t1 = a->jd_tt - b->jd_tt, t3 = c->jd_tt - b->jd_tt, t = t3 - t1, p1[3], p2[3], p3[3], D[3][3];
    cross(L2, L3, p1); cross(L1, L3, p2); cross(L1, L2, p3);
    double D0 = dot(L1, p1);
    const double *Rs[3] = {R1, R2, R3}, *ps[3] = {p1, p2, p3};
    if (fabs(D0) < 1e-14) return INFINITY;
    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) D[i][j] = dot(Rs[i], ps[j]);
    double A = (-D[0][1] * t3 / t + D[1][1] + D[2][1] * t1 / t) / D0;
    double B = (D[0][1] * (t3 * t3 - t * t) * t3 / t + D[2][1] * (t * t - t1 * t1) * t1 / t) / (6 * D0);
    double E = dot(R2, L2), R2s = dot(R2, R2), mu = GMS;
    double ca = -(A * A + 2 * A * E + R2s), cb = -2 * mu * B * (A + E), cc = -mu * mu * B * B;
#define POLY(x) (pow(x, 8) + ca * pow(x, 6) + cb * pow(x, 3) + cc)
    double prev = NAN, xp = 0;
    for (int k = 0; k <= 400; k++) {
        double x = 0.01 * pow(10000, k / 400.0), v = POLY(x);
        if (k && (v > 0) != (prev > 0)) {
            double lo = xp, hi = x;
            for (int it = 0; it < 100; it++) { double m = 0.5 * (lo + hi); if ((POLY(m) > 0) == (prev > 0)) lo = m; else hi = m; }
            double r2 = 0.5 * (lo + hi), r23 = r2 * r2 * r2;
            double rho2 = A + mu * B / r23;
            double rho1 = ((6 * (D[2][0] * t1 / t3 + D[1][0] * t / t3) * r23 + mu * D[2][0] * (t * t - t1 * t1) * t1 / t3)
                           / (6 * r23 + mu * (t * t - t3 * t3)) - D[0][0]) / D0;
            double rho3 = ((6 * (D[0][2] * t3 / t1 - D[1][2] * t / t1) * r23 + mu * D[0][2] * (t * t - t3 * t3) * t3 / t1)
                           / (6 * r23 + mu * (t * t - t1 * t1)) - D[2][2]) / D0;
            if (rho1 > 0 && rho2 > 0 && rho3 > 0) {
                double f1 = 1 - mu * t1 * t1 / (2 * r23), f3 = 1 - mu * t3 * t3 / (2 * r23);
                double g1 = t1 - mu * t1 * t1 * t1 / (6 * r23), g3 = t3 - mu * t3 * t3 * t3 / (6 * r23), r1v[3], r3v[3];
                State s;
                for (int j = 0; j < 3; j++) {
                    r1v[j] = R1[j] + rho1 * L1[j]; r3v[j] = R3[j] + rho3 * L3[j];
                    s.r[j] = R2[j] + rho2 * L2[j];
                    s.v[j] = (-f3 * r1v[j] + f1 * r3v[j]) / (f1 * g3 - f3 * g1);
                }
                s.t = b->jd_tt - rho2 / CAU;
                double cst = cost(R, &s);
                if (cst < bc) { bc = cst; *best = s; }
            }
        }
        prev = v; xp = x;
    }
#undef POLY
    return bc;
}

static int method_code(const char *a)
{
    static const char *names[] = {"", "herget", "simplex", "gauss", "vaisala", "monte", "ranging"};
    for (int i = 0; i < 7; i++) if (!strcmp(a, names[i])) return i;
    return -1;
}

static int iod(Run *R, int method, State *s)
{
    double c;
    switch (method) {
    case 2: c = simplex_search(R, s); return isfinite(c) ? 0 : -35;
    case 3: c = gauss_iod(R, s); return isfinite(c) ? 0 : -38;
    case 4: c = vaisala(R, s); return isfinite(c) ? 0 : -37;
    case 6: c = grid_search(R, 0.001, 100, 64, s); return isfinite(c) ? 0 : -40;
    default:
        c = grid_search(R, 0.005, 60, 30, s);
        if (!isfinite(c)) c = gauss_iod(R, s);
        return isfinite(c) ? 0 : -35;
    }
}

/* the initial-orbit searches use at most about 60 observations spread over the arc */
static int initial_orbit(Run *R, int method, State *s)
{
    int n = nsel(R), k = 0, stride = (n + 59) / 60, rc;
    unsigned char *saved = n > 60 ? malloc((size_t)R->n) : NULL;
    Obs *a, *b;
    first_last(R, &a, &b);
    for (int i = 0; saved && i < R->n; i++) {
        saved[i] = (unsigned char)R->o[i].sel;
        if (R->o[i].sel) R->o[i].sel = &R->o[i] == a || &R->o[i] == b || k++ % stride == 0;
    }
    rc = iod(R, method, s);
    for (int i = 0; saved && i < R->n; i++) R->o[i].sel = saved[i];
    free(saved);
    return rc;
}

static double fit_epoch(Run *R)
{
    double sum = 0;
    int k = 0;
    for (int i = 0; i < R->n; i++) if (R->o[i].sel) { sum += R->o[i].jd_tt; k++; }
    return round(sum / k - 0.5) + 0.5;
}
static int to_epoch(State *s, double t)
{
    State n = {t, {0}, {0}};
    if (!prop(s, t, n.r, n.v)) return 0;
    *s = n;
    return 1;
}
static double sigma_rms(Run *R)
{
    double s = 0;
    int k = 0;
    for (int i = 0; i < R->n; i++) if (R->o[i].sel) { s += R->o[i].sigma * R->o[i].sigma; k++; }
    return k ? sqrt(s / k) : 1;
}

/* fit from scratch: initial orbit, differential correction, arc extension when needed */
static int full_fit(Run *R, int method)
{
    State s, best;
    select_all(R);
    int n = nsel(R);
    if (n < 3) return method == 3 ? -38 : method == 4 ? -37 : method == 6 ? -40 : -35;
    phase(R, "Initial orbit (%d observations)", n);
    int rc = initial_orbit(R, method, &s);
    if (cancelled()) return -50;
    if (rc) return rc;
    double t0 = fit_epoch(R), bc;
    if (!to_epoch(&s, t0)) return -36;
    phase(R, "Differential correction");
    diff_corr(R, &s, 30 + R->steps, 0);
    best = s; bc = rms_of(R, &s);
    Obs *a, *b;
    first_last(R, &a, &b);
    double span = b->jd_tt - a->jd_tt;
    if (!(bc < 5 * sigma_rms(R) + 1) && span > 20 && method != 3 && method != 4) {
        /* long arc: fit a short leading arc first, then double it until all are included */
        double first = a->jd_tt;
        int have = 0;
        for (double len = 10; !cancelled(); len *= 2) {
            for (int i = 0; i < R->n; i++) R->o[i].sel = R->o[i].usable && R->o[i].incl && R->o[i].jd_tt <= first + len + 1e-9;
            if (nsel(R) >= 3) {
                if (!have) { if (initial_orbit(R, method, &s)) { if (len >= span) break; continue; } have = 1; }
                diff_corr(R, &s, 20, 0);
            }
            if (len >= span) break;
        }
        select_all(R);
        if (have && to_epoch(&s, t0)) {
            diff_corr(R, &s, 30 + R->steps, 0);
            double c = rms_of(R, &s);
            if (c < bc) { bc = c; best = s; }
        }
    }
    if (cancelled()) return -50;
    if (!isfinite(bc)) return -36;
    R->orb = best;
    diff_corr(R, &R->orb, 0, 1);
    return 0;
}

/* ---- fit.bin: 32-byte header + body (see the report) */
static uint64_t obs_hash(const Run *R)
{
    uint64_t h = 1469598103934665603ULL;
    for (int i = 0; i < R->n; i++)
        for (int k = 12; k < 81; k++) {
            unsigned char c = k == 80 ? (unsigned char)('0' + R->o[i].incl) : k == 64 ? ' ' : (unsigned char)R->o[i].line[k];
            h = (h ^ c) * 1099511628211ULL;
        }
    return h;
}
#define FIT_SIZE 432
static void put32(unsigned char *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static uint32_t get32(const unsigned char *p) { uint32_t v = 0; for (int i = 0; i < 4; i++) v |= (uint32_t)p[i] << (8 * i); return v; }
static void putd(unsigned char *p, double d) { uint64_t v; memcpy(&v, &d, 8); for (int i = 0; i < 8; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static double getd(const unsigned char *p) { uint64_t v = 0; double d; for (int i = 0; i < 8; i++) v |= (uint64_t)p[i] << (8 * i); memcpy(&d, &v, 8); return d; }

static int write_fit(Run *R, const char *path)
{
    unsigned char b[FIT_SIZE];
    memset(b, 0, sizeof b);
    memcpy(b, "OWFIT001", 8);
    put32(b + 8, 1); put32(b + 12, FIT_SIZE);
    uint64_t h = obs_hash(R);
    put32(b + 16, (uint32_t)h); put32(b + 20, (uint32_t)(h >> 32));
    put32(b + 24, 0); put32(b + 28, (uint32_t)R->n);
    memcpy(b + 32, R->packed, 12);
    putd(b + 48, R->orb.t);
    for (int k = 0; k < 3; k++) { putd(b + 56 + 8 * k, R->orb.r[k]); putd(b + 80 + 8 * k, R->orb.v[k]); }
    for (int k = 0; k < 36; k++) putd(b + 104 + 8 * k, R->have_cov ? R->cov[k] : NAN);
    putd(b + 392, R->H); putd(b + 400, R->G); putd(b + 408, R->rms);
    put32(b + 416, (uint32_t)R->used); put32(b + 420, (uint32_t)R->method);
    Buf out = {(char *)b, FIT_SIZE, FIT_SIZE};
    return save(path, &out);
}

static int read_fit(const char *path, State *s, double *cov, int *have_cov)
{
    size_t len;
    unsigned char *b = (unsigned char *)slurp(path, &len);
    int ok = b && len >= FIT_SIZE && !memcmp(b, "OWFIT001", 8) && get32(b + 8) == 1;
    if (ok) {
        s->t = getd(b + 48);
        for (int k = 0; k < 3; k++) { s->r[k] = getd(b + 56 + 8 * k); s->v[k] = getd(b + 80 + 8 * k); }
        ok = isfinite(s->t + s->r[0] + s->r[1] + s->r[2] + s->v[0] + s->v[1] + s->v[2]) && norm(s->r) > 0;
        *have_cov = 1;
        for (int k = 0; k < 36; k++) { cov[k] = getd(b + 104 + 8 * k); if (!isfinite(cov[k])) *have_cov = 0; }
    }
    free(b);
    return ok;
}

static int read_mpc_seed(const char *path, State *s)
{
    char *t = slurp(path, NULL), l[256];
    const char *q = t;
    int ok = 0;
    if (t && (q = next_line(q, l, sizeof l)) && !strncmp(l, "OWMPCSEED001", 12) && (q = next_line(q, l, sizeof l))
        && (q = next_line(q, l, sizeof l)) && sscanf(l, "%lf", &s->t) == 1 && (q = next_line(q, l, sizeof l)))
        ok = sscanf(l, "%lf %lf %lf %lf %lf %lf", &s->r[0], &s->r[1], &s->r[2], &s->v[0], &s->v[1], &s->v[2]) == 6;
    free(t);
    return ok;
}

static int copy_file(const char *from, const char *to)
{
    size_t len;
    char *s;
    if (!strcmp(from, to)) return 1;
    if (!(s = slurp(from, &len))) return 0;
    Buf b = {s, len, len};
    int ok = save(to, &b);
    free(s);
    return ok;
}

/* pick the orbit: restored (GUI_FIT_READ), refined seed (GUI_FIT_SEED) or a fresh fit */
static int obtain_orbit(Run *R, int method)
{
    char p[1024];
    const char *rd = get(R, "GUI_FIT_READ"), *sd = get(R, "GUI_FIT_SEED"), *ms = get(R, "GUI_MPC_SEED");
    int present = is1(get(R, "GUI_FIT_DISABLE")) || is1(get(R, "GUI_ELEMENT_ONLY")) || is1(get(R, "GUI_ENCOUNTER_ONLY"))
                  || is1(get(R, "GUI_EPHEM_ONLY")) || is1(get(R, "GUI_EPHEM_HORIZON_REFINEMENT")) || is1(get(R, "GUI_ORBIT_MARKER_ONLY"));
    select_all(R);
    if (rd && *rd) {
        path_of(R, rd, p);
        if (!read_fit(p, &R->orb, R->cov, &R->have_cov)) return -39;
        if (present || (R->steps == 0 && method == 0)) { R->reused = 1; return 0; }
        if (method == 0) {
            phase(R, "Full step from the applied orbit");
            State s = R->orb;
            if (nsel(R) < 3 || !isfinite(diff_corr(R, &s, R->steps, 1))) return -36;
            R->orb = s;
            marker(R, "fit-start.txt");
            return 0;
        }
    } else if (sd && *sd && R->steps > 0 && method == 0) {
        State s;
        double cov[36];
        int hc;
        path_of(R, sd, p);
        if (read_fit(p, &s, cov, &hc) && nsel(R) >= 3) {
            phase(R, "Refining the previous estimate");
            double c = diff_corr(R, &s, R->steps, 1);
            if (isfinite(c) && rms_of(R, &s) < 10 * sigma_rms(R) + 1) { R->orb = s; marker(R, "fit-start.txt"); return 0; }
        }
        marker(R, "fit-start-rejected.txt");
    }
    if (ms && *ms && method == 0 && nsel(R) >= 3) {
        State s;
        path_of(R, ms, p);
        if (read_mpc_seed(p, &s) && to_epoch(&s, fit_epoch(R)) && isfinite(diff_corr(R, &s, 30 + R->steps, 1))
            && rms_of(R, &s) < 5 * sigma_rms(R) + 1) { R->orb = s; return 0; }
    }
    return full_fit(R, method);
}

/* residuals and motions for every row, photometric H, RMS */
static void residuals(Run *R)
{
    double hs = 0;
    int nh = 0;
    R->used = 0;
    double sum = 0;
    for (int i = 0; i < R->n; i++) {
        Obs *o = &R->o[i];
        double ra, dec, dl, rh, r2, d2, dl2, E[3], P[3];
        o->pred = o->usable && predict(&R->orb, o->jd_tt, o->obs, &ra, &dec, &dl, &rh);
        if (!o->pred) continue;
        o->dra = wrap_pi(o->ra - ra) * cos(o->dec) / ASEC;
        o->ddec = (o->dec - dec) / ASEC;
        observer_at(o, o->jd_utc + 30 / 86400.0, P);
        predict(&R->orb, o->jd_tt + 30 / 86400.0, P, &r2, &d2, &dl2, NULL);
        observer_at(o, o->jd_utc - 30 / 86400.0, P);
        predict(&R->orb, o->jd_tt - 30 / 86400.0, P, &ra, &dec, &dl2, NULL);
        o->mra = wrap_pi(r2 - ra) * cos(o->dec) / ASEC;
        o->mdec = (d2 - dec) / ASEC;
        /* phase angle at the object */
        double r[3], v[3];
        prop(&R->orb, o->jd_tt - dl / CAU, r, v);
        for (int k = 0; k < 3; k++) E[k] = r[k] - o->obs[k];
        o->phase = acos(fmax(-1, fmin(1, dot(r, E) / (norm(r) * norm(E)))));
        if (o->incl) { R->used++; sum += o->dra * o->dra + o->ddec * o->ddec; }
        if (o->incl && isfinite(o->mag)) {
            double m = o->mag + band_to_v(o->band), t = tan(o->phase / 2);
            hs += R->comet ? m - 5 * log10(dl) - 10 * log10(rh)
                           : m - 5 * log10(rh * dl) + 2.5 * log10(0.85 * exp(-3.33 * pow(t, 0.63)) + 0.15 * exp(-1.87 * pow(t, 1.22)));
            nh++;
        }
    }
    R->rms = R->used ? sqrt(sum / R->used) : 0;
    R->nmag = nh; R->G = 0.15; R->H = nh ? hs / nh : NAN;
}

static double magnitude(const Run *R, double rh, double dl, double ph)
{
    if (!isfinite(R->H)) return NAN;
    if (R->comet) return R->H + 5 * log10(dl) + 10 * log10(rh);
    double t = tan(ph / 2);
    return R->H + 5 * log10(rh * dl) - 2.5 * log10((1 - R->G) * exp(-3.33 * pow(t, 0.63)) + R->G * exp(-1.87 * pow(t, 1.22)));
}

/* ---- element sigmas: numeric Jacobian of quantities wrt a state, J C J^T */
typedef void (*QFun)(const double *x, void *ctx, double *q);
static void sigmas(QFun fn, void *ctx, const double *x, const double *C, int nq, double *sig, double *Cq)
{
    double J[16 * 6], qp[16], qm[16];
    if (!C) {
        for (int i = 0; i < nq; i++) { if (sig) sig[i] = NAN; for (int j = 0; Cq && j < nq; j++) Cq[i * nq + j] = NAN; }
        return;
    }
    for (int p = 0; p < 6; p++) {
        double xp[6], xm[6], h = p < 3 ? 1e-7 * fmax(norm(x), 1e-3) : 1e-7 * fmax(norm(x + 3), 1e-5);
        memcpy(xp, x, sizeof xp); memcpy(xm, x, sizeof xm);
        xp[p] += h; xm[p] -= h;
        fn(xp, ctx, qp); fn(xm, ctx, qm);
        for (int i = 0; i < nq; i++) {
            double d = qp[i] - qm[i];
            if (d > 180) d -= 360; else if (d < -180) d += 360;   /* wrapped angles */
            J[i * 6 + p] = d / (2 * h);
        }
    }
    for (int i = 0; i < nq; i++)
        for (int j = 0; j < nq; j++) {
            double s = 0;
            for (int p = 0; p < 6; p++) for (int q = 0; q < 6; q++) s += J[i * 6 + p] * C[p * 6 + q] * J[j * 6 + q];
            if (i == j && sig) sig[i] = sqrt(fmax(s, 0));
            if (Cq) Cq[i * nq + j] = s;
        }
}

/* state and covariance at time t (two-body state transition matrix by differences) */
static int state_cov_at(const Run *R, double t, double *x, double *C)
{
    double Phi[36];
    if (!prop(&R->orb, t, x, x + 3)) return 0;
    if (!C) return 1;
    for (int p = 0; p < 6; p++) {
        State a = R->orb, b = R->orb;
        double h = step_of(&R->orb, p), xa[6], xb[6];
        shift(&a, p, h); shift(&b, p, -h);
        if (!prop(&a, t, xa, xa + 3) || !prop(&b, t, xb, xb + 3)) return 0;
        for (int i = 0; i < 6; i++) Phi[i * 6 + p] = (xa[i] - xb[i]) / (2 * h);
    }
    for (int i = 0; i < 6; i++)
        for (int j = 0; j < 6; j++) {
            double s = 0;
            for (int p = 0; p < 6; p++) for (int q = 0; q < 6; q++) s += Phi[i * 6 + p] * R->cov[p * 6 + q] * Phi[j * 6 + q];
            C[i * 6 + j] = R->have_cov ? s : NAN;
        }
    return 1;
}

typedef struct { double t, mu, c[6]; } ElCtx; /* centre state to subtract, mu */
static void q_elements(const double *x, void *vc, double *q)
{
    ElCtx *c = vc;
    double r[3], v[3];
    Elem E;
    for (int k = 0; k < 3; k++) { r[k] = x[k] - c->c[k]; v[k] = x[k + 3] - c->c[k + 3]; }
    elements(r, v, c->mu, c->t, &E);
    double P = E.e < 1 ? 360 / E.n / 365.25 : NAN;
    q[0] = E.a; q[1] = E.e; q[2] = E.q; q[3] = E.i; q[4] = E.node; q[5] = E.peri; q[6] = E.M;
    q[7] = E.e < 1 ? E.a * (1 + E.e) : NAN; q[8] = P; q[9] = E.n;
}

/* centre state (-1 barycentre, 0 Sun, 1..10 bodies) and GM for elements */
static void centre_state(int c, double t, double *x, double *mu)
{
    memset(x, 0, 6 * sizeof *x);
    *mu = GMS;
    if (c == -1) {
        double m = GMS;
        for (int b = 1; b <= 10; b++) {
            double p[3], v[3], g = body_gm(b);
            body_state(b, t, p, v);
            for (int k = 0; k < 3; k++) { x[k] += g * p[k]; x[k + 3] += g * v[k]; }
            m += g;
        }
        for (int k = 0; k < 6; k++) x[k] /= m;
        *mu = m;
    } else if (c >= 1 && c <= 10) {
        body_state(c, t, x, x + 3);
        *mu = body_gm(c);
    }
}

/* ---- output: total.json, elements, residual reports, fit.bin */
static void residual_text(const Obs *o, int paren, char *out)
{
    if (!o->pred) { strcpy(out, "---\t---"); return; }
    sprintf(out, "%s%+.3f\t%+.3f%s", paren ? "(" : "", o->dra, o->ddec, paren ? ")" : "");
}

/* b: the classic layout with sigmas; alt: the same orbit in the MPC 8-line layout, whose P and Q
   are the equatorial J2000 unit vectors towards perihelion and 90 degrees past it */
static void element_lines(Run *R, Buf *b, Buf *alt, const Elem *E, const double *sg)
{
    char d1[64], d2[64], d3[64], ep[32];
    Obs *a = NULL, *z = NULL;
    for (int i = 0; i < R->n; i++) if (R->o[i].pred) { if (!a || R->o[i].jd_utc < a->jd_utc) a = &R->o[i]; if (!z || R->o[i].jd_utc > z->jd_utc) z = &R->o[i]; }
    fmt_day(E->Tp, 6, d1); fmt_day(R->orb.t, 1, d2);
    fmt_civil(R->orb.t, ep);
    bp(b, "Orbital elements: %s\n", R->name);
    bp(b, "   Perihelion %s TT\n", d1);
    bp(b, "Epoch %s TT = JDT %.1f   two-body fit (Sun only)\n", d2, R->orb.t);
    bp(b, "M %13.8f +/- %-10.3g      (J2000 ecliptic)\n", E->M, sg[6]);
    if (isfinite(E->n)) bp(b, "n %13.8f                    Peri. %12.7f +/- %.3g\n", E->n, E->peri, sg[5]);
    else bp(b, "n           ---                    Peri. %12.7f +/- %.3g\n", E->peri, sg[5]);
    bp(b, "a %13.8f +/- %-10.3g      Node  %12.7f +/- %.3g\n", E->a, sg[0], E->node, sg[4]);
    bp(b, "e %13.8f +/- %-10.3g      Incl. %12.7f +/- %.3g\n", E->e, sg[1], E->i, sg[3]);
    if (E->e < 1) bp(b, "P %9.3f yr   Q %10.6f      q     %12.8f +/- %.3g\n", 360 / E->n / 365.25, E->a * (1 + E->e), E->q, sg[2]);
    else bp(b, "q %13.8f +/- %.3g\n", E->q, sg[2]);
    if (isfinite(R->H)) bp(b, "%s %.2f  (%d magnitudes)\n", R->comet ? "M1" : "H", R->H, R->nmag);
    if (a) { fmt_day(a->jd_utc, 0, d1); fmt_day(z->jd_utc, 0, d3); }
    bp(b, "From %d observations %s to %s; RMS residual %.3f\"\n", R->used, a ? d1 : "-", a ? d3 : "-", R->rms);
    if (R->mc_ok) bp(b, "Uncertainties from the spread of %d of %d Monte Carlo variant orbits\n", R->mc_ok, R->mc_trials);
    bp(b, "# State vector, heliocentric ecliptic J2000 (AU, AU/day), epoch JDT %.17g:\n", R->orb.t);
    bp(b, "#  %+.15e %+.15e %+.15e\n#  %+.15e %+.15e %+.15e\n", R->orb.r[0], R->orb.r[1], R->orb.r[2], R->orb.v[0], R->orb.v[1], R->orb.v[2]);
    bp(b, "# Model: two-body Keplerian about the Sun; perturbations and debiasing ignored.\n");
    double w = E->peri * DEG, O = E->node * DEG, inc = E->i * DEG, P[3], Q[3];
    double Pe[3] = {cos(w) * cos(O) - sin(w) * sin(O) * cos(inc), cos(w) * sin(O) + sin(w) * cos(O) * cos(inc), sin(w) * sin(inc)};
    double Qe[3] = {-sin(w) * cos(O) - cos(w) * sin(O) * cos(inc), -sin(w) * sin(O) + cos(w) * cos(O) * cos(inc), cos(w) * sin(inc)};
    ecl_to_eq(Pe, P); ecl_to_eq(Qe, Q);
    bp(alt, "%s\nEpoch %s TT = JDT %.1f\n", R->name, d2, R->orb.t);
    bp(alt, "M %12.7f              (2000.0)          P               Q\n", E->M);
    bp(alt, "n %12.8f     Peri. %11.7f     %+.8f     %+.8f\n", E->n, E->peri, P[0], Q[0]);
    bp(alt, "a %12.8f     Node  %11.7f     %+.8f     %+.8f\n", E->a, E->node, P[1], Q[1]);
    bp(alt, "e %12.8f     Incl. %11.7f     %+.8f     %+.8f\n", E->e, E->i, P[2], Q[2]);
    if (E->e < 1) bp(alt, "P %12.3f yr  ", 360 / E->n / 365.25); else bp(alt, "q %12.8f     ", E->q);
    if (isfinite(R->H)) bp(alt, "%s %6.2f   G %.2f", R->comet ? "M1" : "H", R->H, R->G);
    bp(alt, "\nFrom %d observations %s to %s, mean residual %.3f\".\n", R->used, a ? d1 : "-", a ? d3 : "-", R->rms);
}

static int write_presentation(Run *R)
{
    char p[1024], line[128], iso[40];
    Buf tj = {0}, ej = {0}, et = {0}, ea = {0}, rt = {0}, mp = {0}, oi = {0}, oe = {0}, el = {0};
    double x[6] = {R->orb.r[0], R->orb.r[1], R->orb.r[2], R->orb.v[0], R->orb.v[1], R->orb.v[2]}, q[10], sg[10];
    ElCtx ctx = {R->orb.t, GMS, {0}};
    Elem E;
    elements(R->orb.r, R->orb.v, GMS, R->orb.t, &E);
    q_elements(x, &ctx, q);
    sigmas(q_elements, &ctx, x, R->have_cov ? R->cov : NULL, 10, sg, NULL);
    if (R->mc_ok) memcpy(sg, R->mc_sg, sizeof R->mc_sg);
    /* elements object shared by total.json and elements.json */
    fmt_civil(R->orb.t, iso);
    bp(&el, "{\"central body\":\"Sun\",\"frame\":\"J2000 ecliptic\",\"epoch\":%.17g,\"epoch_iso\":\"%s\"", R->orb.t, iso);
    static const char *names[] = {"a", "e", "q", "i", "asc_node", "arg_per", "M"};
    for (int k = 0; k < 7; k++) if (isfinite(q[k])) bp(&el, ",\"%s\":%.15g", names[k], q[k]);
    if (isfinite(E.Tp)) bp(&el, ",\"Tp\":%.15g", E.Tp);
    if (isfinite(E.n)) bp(&el, ",\"n\":%.15g", E.n);
    for (int k = 0; k < 7; k++) if (isfinite(sg[k])) bp(&el, ",\"sigma_%s\":%.6g", names[k], sg[k]);
    if (isfinite(R->H)) bp(&el, ",\"H\":%.3f,\"G\":%.2f", R->H, R->G);
    bp(&el, ",\"rms_residual\":%.6g}", R->rms);
    /* total.json and the residual reports */
    bp(&tj, "{\"objects\":{"); bjstr(&tj, R->name);
    bp(&tj, ":{\"observations\":{\"used\":%d,\"residuals\":[", R->used);
    bp(&rt, "Residuals for %s (arcsec; two-body orbit, Sun only)\n", R->name);
    bp(&rt, "Date (UTC)          Obs   dRA      dDec     incl\n");
    bp(&mp, "Residuals in seconds of arc\n");
    int col = 0;
    for (int i = 0; i < R->n; i++) {
        Obs *o = &R->o[i];
        char day[32];
        int Y, M, D;
        long long u;
        bp(&tj, "%s{\"OBS80\":", i ? "," : ""); bjstr(&tj, o->line);
        bp(&tj, ",\"incl\":%d,\"obscode\":", o->incl); bjstr(&tj, o->code);
        if (o->usable) { fmt_iso(o->jd_utc, iso); bp(&tj, ",\"iso date\":\"%s\"", iso); }
        if (o->pred) bp(&tj, ",\"dRA\":%.4f,\"dDec\":%.4f,\"RAMotion\":%.6g,\"decMotion\":%.6g,\"sigma\":%.4g", o->dra, o->ddec, o->mra, o->mdec, o->sigma);
        else bp(&tj, ",\"prediction_available\":false");
        /* time residual along the track, seconds: the residual projected on the motion (arcsec/min) */
        double m2 = o->pred ? o->mra * o->mra + o->mdec * o->mdec : 0;
        if (m2 > 1e-20) bp(&tj, ",\"dTime\":%.4f", (o->dra * o->mra + o->ddec * o->mdec) * 60 / m2);
        bp(&tj, "}");
        if (o->usable) { jd_cal(o->jd_utc, 1e5, &Y, &M, &D, &u); sprintf(day, "%04d %02d %02d.%05lld", Y, M, D, u); }
        else strcpy(day, "---");
        residual_text(o, 0, line);
        bp(&oi, "%s\t%s\t%s\n", day, o->code, line);
        residual_text(o, 1, line);
        bp(&oe, "%s\t%s\t%s\n", day, o->code, line);
        if (o->pred) bp(&rt, "%-18s  %-3s %8.3f %8.3f    %s\n", day, o->code, o->dra, o->ddec, o->incl ? "yes" : "no");
        else bp(&rt, "%-18s  %-3s      ---      ---    %s\n", day, o->code, o->incl ? "yes" : "no");
        if (o->usable) {
            bp(&mp, "%02d%02d%02d %-3s %s%6.2f%6.2f%s", Y % 100, M, D, o->code, o->incl ? " " : "(", o->pred ? o->dra : 0, o->pred ? o->ddec : 0, o->incl ? " " : ")");
            bp(&mp, ++col % 3 ? "  " : "\n");
        }
    }
    if (col % 3) bp(&mp, "\n");
    bp(&mp, "\n");
    bp(&tj, "]},\"elements\":%s}}}\n", el.s);
    bp(&ej, "{\"objects\":{"); bjstr(&ej, R->name); bp(&ej, ":{\"elements\":%s}}}\n", el.s);
    bp(&rt, "\nUsed %d observations; RMS residual %.3f arcsec\n\nStation data:\n", R->used, R->rms);
    for (int i = 0; i < R->n; i++) {
        int seen = 0, cnt = 0;
        for (int j = 0; j < i; j++) if (!strcmp(R->o[j].code, R->o[i].code)) seen = 1;
        if (seen) continue;
        for (int j = i; j < R->n; j++) cnt += !strcmp(R->o[j].code, R->o[i].code);
        const Station *s = station(R, R->o[i].code);
        bp(&rt, "(%s) %s\n", R->o[i].code, s && s->name[0] ? s->name : !strcmp(R->o[i].code, "500") ? "Geocentric" : "(not in ObsCodes.htm)");
        if (s && s->valid) bp(&rt, "   longitude %.5f E, rho cos phi' %.6f, rho sin phi' %+.6f\n", s->site.lon, s->site.rc, s->site.rs);
        bp(&rt, "   %d observation%s\n", cnt, cnt == 1 ? "" : "s");
    }
    element_lines(R, &et, &ea, &E, sg);
    int ok = 1;
    path_of(R, "total.json", p); ok &= save(p, &tj);
    path_of(R, "elements.json", p); ok &= save(p, &ej);
    path_of(R, "elements.txt", p); ok &= save(p, &et);
    path_of(R, "elements_alt.txt", p); ok &= save(p, &ea);
    path_of(R, "residual.txt", p); ok &= save(p, &rt);
    path_of(R, "mpec_residuals.txt", p); ok &= save(p, &mp);
    path_of(R, "original-included.txt", p); ok &= save(p, &oi);
    path_of(R, "original-excluded.txt", p); ok &= save(p, &oe);
    Buf *all[] = {&tj, &ej, &et, &ea, &rt, &mp, &oi, &oe, &el};
    for (int i = 0; i < 9; i++) free(all[i]->s);
    return ok ? 0 : -15;
}

/* ---- ephemeris */
static int parse_location(const char *s, Site *site)
{
    double v[3] = {0, 0, 0};
    char h[2] = {0, 0};
    int n = 0;
    while (*s && n < 3) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s) break;
        char c = 0, *e;
        if (isalpha((unsigned char)*s)) c = (char)toupper((unsigned char)*s++);
        v[n] = strtod(s, &e);
        if (e == s) return 0;
        s = e;
        if (!c && isalpha((unsigned char)*s)) c = (char)toupper((unsigned char)*s++);
        if (n < 2) {
            if (c == 'S' || c == 'W') v[n] = -v[n];
            h[n] = c;
        }
        n++;
        while (*s && !isspace((unsigned char)*s)) s++;
    }
    if (n < 2) return 0;
    if (h[0] == 'E' || h[0] == 'W') { double t = v[0]; v[0] = v[1]; v[1] = t; }
    if (fabs(v[0]) > 90) return 0;
    geodetic_site(v[0], v[1], v[2], site);
    return 1;
}

static double parse_time(const char *s)
{
    int y, m, d, H = 0, M = 0;
    double S = 0;
    while (isspace((unsigned char)*s)) s++;
    if (!strncmp(s, "JD", 2)) return strtod(s + 2, NULL);
    if (sscanf(s, "%d-%d-%d %d:%d:%lf", &y, &m, &d, &H, &M, &S) >= 3 || sscanf(s, "%d-%d-%dT%d:%d:%lf", &y, &m, &d, &H, &M, &S) >= 3)
        return cal_jd(y, m, d + (H + M / 60.0 + S / 3600) / 24);
    char *e;
    double v = strtod(s, &e);
    return e != s ? v : NAN;
}

/* requested ephemeris epochs (UTC JD); returns count, -1 on error */
static int ephem_epochs(Run *R, double **out)
{
    const char *st = get(R, "EPHEM_START"), *ss = get(R, "EPHEM_STEP_SIZE"), *sn = get(R, "EPHEM_STEPS");
    int steps = sn ? atoi(sn) : 20, n = 0;
    double *e = NULL;
    if (ss && ss[0] == 't') {
        char p[1024], l[256];
        path_of(R, ss + 1, p);
        char *text = slurp(p, NULL);
        if (!text) return -1;
        int cap = 0;
        for (const char *q = text; (q = next_line(q, l, sizeof l)) != NULL;) {
            double v = parse_time(l);
            if (!isfinite(v)) continue;
            if (n == cap) { double *t = realloc(e, (cap = cap * 2 + 64) * sizeof *t); if (!t) break; e = t; }
            e[n++] = v;
        }
        free(text);
        if (steps > 0 && n > steps) n = steps;
    } else {
        double start = st ? parse_time(st) : tt_utc(R->orb.t), step = 1;
        if (!isfinite(start) || steps < 1 || steps > 1000000) return -1;
        if (ss && *ss) {
            char *end;
            double v = strtod(ss, &end);
            if (end == ss) v = 1;
            switch (tolower((unsigned char)*end)) {
            case 'h': step = v / 24; break;
            case 'm': step = v / 1440; break;
            case 's': step = v / 86400; break;
            case 'w': step = v * 7; break;
            case 'y': step = v * 365.25; break;
            default: step = v;
            }
        }
        e = malloc(steps * sizeof *e);
        if (!e) return -1;
        for (n = 0; n < steps; n++) e[n] = start + n * step;
    }
    *out = e;
    return n;
}

static void radec_text(double ra, double dec, char *out)
{
    long long ms = llround(ra / DEG / 15 * 3600000) % 86400000, cs = llround(fabs(dec) / DEG * 360000);
    sprintf(out, "%02lld %02lld %02lld.%03lld %c%02lld %02lld %02lld.%02lld", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000,
            dec < 0 ? '-' : '+', cs / 360000, cs / 6000 % 60, cs / 100 % 60, cs % 100);
}

static int write_ephemeris(Run *R)
{
    Site site;
    char label[256];
    const char *loc = get(R, "GUI_EPHEM_LOCATION");
    const Station *st = station(R, R->eph_code);
    if (loc && *loc) {
        if (!parse_location(loc, &site)) return -10;
        snprintf(label, sizeof label, "#Custom location %s", loc);
    } else {
        if (!site_for(R, R->eph_code, &site)) return -16;
        snprintf(label, sizeof label, "#(%s) %s", R->eph_code, st && st->name[0] ? st->name : "Geocentric");
    }
    double *ep = NULL;
    int n = ephem_epochs(R, &ep);
    if (n < 0) return -10;
    phase(R, "Ephemeris: %d positions", n);
    Obs probe;
    memset(&probe, 0, sizeof probe);
    probe.site = site;
    Buf tx = {0}, js = {0}, eps = {0}, hz = {0};
    double lat = site_lat(&site) * DEG;
    bp(&tx, "%s\nEphemeris for %s (two-body orbit; astrometric J2000, light-time corrected)\n", label, R->name);
    bp(&tx, "Date (UTC)            RA (J2000)   Dec           Delta (AU)   r (AU)     Elong  Phase   Mag%s\n", site.topo ? "    Alt     Az" : "");
    bp(&js, "{\"ephemeris\":{\"obscode\":"); bjstr(&js, R->eph_code);
    char pk[16];
    snprintf(pk, sizeof pk, "%s", R->packed); trim(pk);
    bp(&js, ",\"packed\":"); bjstr(&js, pk);
    bp(&js, ",\"model\":\"two-body\",\"entries\":{");
    bp(&eps, "UTC\n");
    bp(&hz, "jd_utc,azimuth_deg,altitude_deg,flag\n");
    int rc = 0;
    for (int i = 0; i < n; i++) {
        if (cancelled()) { rc = -50; break; }
        double jd = ep[i], tt = utc_tt(jd), pos[3], ra, dec, dl, rh, r[3], v[3], E[3];
        if (!(jd > JD_MIN && jd < JD_MAX)) { rc = -63; break; }
        observer_at(&probe, jd, pos);
        if (!predict(&R->orb, tt, pos, &ra, &dec, &dl, &rh)) { rc = -60; break; }
        prop(&R->orb, tt - dl / CAU, r, v);
        for (int k = 0; k < 3; k++) E[k] = r[k] - pos[k];
        double elong = acos(fmax(-1, fmin(1, -dot(pos, E) / (norm(pos) * dl)))) / DEG;
        double ph = acos(fmax(-1, fmin(1, dot(r, E) / (rh * dl)))), mag = magnitude(R, rh, dl, ph), alt = NAN, az = NAN;
        if (site.topo) {
            double P[3][3], q[3] = {cos(dec) * cos(ra), cos(dec) * sin(ra), sin(dec)}, d[3];
            precession(tt, P);
            for (int k = 0; k < 3; k++) d[k] = P[k][0] * q[0] + P[k][1] * q[1] + P[k][2] * q[2];
            double rad = atan2(d[1], d[0]), ded = asin(d[2]), H = (gmst_deg(jd) + site.lon) * DEG - rad;
            alt = asin(fmax(-1, fmin(1, sin(lat) * sin(ded) + cos(lat) * cos(ded) * cos(H)))) / DEG;
            az = deg360(atan2(-cos(ded) * sin(H), sin(ded) * cos(lat) - cos(ded) * cos(H) * sin(lat)));
        }
        char civ[32], iso[40], rd[64];
        fmt_civil(jd, civ); fmt_iso(jd, iso); radec_text(ra, dec, rd);
        bp(&tx, "%s  %s  %11.7f %10.6f  %5.1f  %5.1f ", civ, rd, dl, rh, elong, ph / DEG);
        if (isfinite(mag)) bp(&tx, "%5.1f", mag); else bp(&tx, "  ---");
        if (site.topo) bp(&tx, "  %+6.1f  %5.1f", alt, az);
        bp(&tx, "\n");
        bp(&js, "%s\"%d\":{\"ISO_time\":\"%s\",\"JD\":%.17g,\"RA\":%.9f,\"Dec\":%.9f,\"delta\":%.12g,\"r\":%.12g,\"elong\":%.5f,\"phase\":%.5f",
           i ? "," : "", i, iso, jd, ra / DEG, dec / DEG, dl, rh, elong, ph / DEG);
        if (isfinite(mag)) bp(&js, ",\"mag\":%.3f", mag);
        if (site.topo) bp(&js, ",\"alt\":%.6f,\"az\":%.6f", alt, az);
        bp(&js, "}");
        bp(&eps, "%.17g\n", jd);
        if (site.topo) bp(&hz, "%.17g,%.10f,%.10f,1\n", jd, az, alt);
    }
    bp(&js, "}}}\n");
    char p[1024];
    if (!rc) {
        int ok = 1;
        path_of(R, R->eph_file, p); ok &= save(p, &tx);
        path_of(R, "ephemeri.json", p); ok &= save(p, &js);
        path_of(R, "ephemeris-epochs.txt", p); ok &= save(p, &eps);
        path_of(R, "horizon-points.csv", p); ok &= save(p, &hz);
        if (!ok) rc = -15;
    }
    free(ep); free(tx.s); free(js.s); free(eps.s); free(hz.s);
    return rc;
}

/* ---- element series */
static double influence(int b, const double *r, double t)
{
    double p[3], d[3], as = GMS / dot(r, r), g = body_gm(b), a[3];
    if (b == 0) return 1;
    body_pos(b, t, p);
    for (int k = 0; k < 3; k++) d[k] = p[k] - r[k];
    double dn = norm(d), pn = norm(p);
    for (int k = 0; k < 3; k++) a[k] = g * d[k] / (dn * dn * dn) - g * p[k] / (pn * pn * pn);
    return norm(a) / as;
}

static int write_elements(Run *R)
{
    char p[1024], l[256];
    const char *ef = get(R, "GUI_ELEMENT_EPOCH_FILE"), *ts = get(R, "GUI_ELEMENT_TIMESCALE"), *oc = get(R, "GUI_ELEMENT_OBSERVER");
    int tt_scale = ts && !strcmp(ts, "TT"), center = R->center < -1 || R->center > 10 ? 0 : R->center, n = 0, cap = 0;
    double *ep = NULL;
    path_of(R, ef, p);
    char *text = slurp(p, NULL);
    if (!text) return -10;
    for (const char *q = text; (q = next_line(q, l, sizeof l)) != NULL;) {
        double v = parse_time(l);
        if (!isfinite(v)) continue;
        if (n == cap) { double *t = realloc(ep, (cap = cap * 2 + 64) * sizeof *t); if (!t) break; ep = t; }
        ep[n++] = v;
    }
    free(text);
    for (int i = 0; i < n; i++) {
        double t = tt_scale ? ep[i] : utc_tt(ep[i]);
        if (!(t > JD_MIN && t < JD_MAX)) { free(ep); return -63; }
    }
    Obs probe;
    memset(&probe, 0, sizeof probe);
    site_for(R, oc && *oc ? oc : "500", &probe.site);
    Buf se = {0}, ex = {0}, di = {0}, pu = {0}, os = {0}, dy = {0}, sc = {0}, ec = {0}, pc = {0}, ph = {0}, cs = {0};
    const char *sc_name = tt_scale ? "JD_TT" : "JD_UTC";
    bp(&se, "%s,center,a,e,q,i,node,peri,M,sigma_a,sigma_e,sigma_q,sigma_i,sigma_node,sigma_peri,sigma_M\n", sc_name);
    bp(&ex, "%s,Q,P_yr,n_deg_day,mag,sigma_Q,sigma_P,sigma_n\n", sc_name);
    bp(&di, "%s", sc_name);
    bp(&dy, "%s", sc_name);
    static const char *bn[] = {"Sun", "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon"};
    for (int b = 1; b <= 10; b++) {
        bp(&di, ",%s_dist_au,%s_accel_ratio", bn[b], bn[b]);
        bp(&dy, ",%s_GM,%s_a,%s_e,%s_i,%s_node,%s_peri,%s_M,%s_x,%s_y,%s_z,%s_vx,%s_vy,%s_vz", bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b], bn[b]);
    }
    bp(&di, "\n"); bp(&dy, "\n");
    bp(&pu, "%s,position_sigma_au\n", sc_name);
    bp(&os, "JD_UTC,JD_TT,x,y,z,vx,vy,vz\n");
    bp(&sc, "%s", sc_name); bp(&ec, "%s", sc_name); bp(&pc, "%s", sc_name);
    for (int i = 0; i < 36; i++) { bp(&sc, ",c%d%d", i / 6, i % 6); bp(&ec, ",c%d%d", i / 6, i % 6); }
    for (int i = 0; i < 9; i++) bp(&pc, ",c%d%d", i / 3, i % 3);
    bp(&sc, "\n"); bp(&ec, "\n"); bp(&pc, "\n");
    int rc = 0;
    for (int i = 0; i < n; i++) {
        if (cancelled()) { rc = -50; break; }
        if (i % 50 == 0) phase(R, "Elements: epoch %d of %d", i + 1, n);
        double t = tt_scale ? ep[i] : utc_tt(ep[i]), utc = tt_scale ? tt_utc(ep[i]) : ep[i], x[6], C[36], q[10], sg[10], Cq[100];
        if (!state_cov_at(R, t, x, C)) { rc = -60; break; }
        ElCtx ctx = {t, GMS, {0}};
        centre_state(center, t, ctx.c, &ctx.mu);
        q_elements(x, &ctx, q);
        sigmas(q_elements, &ctx, x, R->have_cov ? C : NULL, 10, sg, Cq);
        bp(&se, "%.17g,%d", ep[i], center);
        for (int k = 0; k < 7; k++) { bp(&se, ","); bnum(&se, q[k]); }
        for (int k = 0; k < 7; k++) { bp(&se, ","); bnum(&se, sg[k]); }
        bp(&se, "\n");
        double pos[3], dl, ra, dec, rh, E[3];
        observer_at(&probe, utc, pos);
        predict(&R->orb, t, pos, &ra, &dec, &dl, &rh);
        for (int k = 0; k < 3; k++) E[k] = x[k] - pos[k];
        double mag = magnitude(R, rh, dl, acos(fmax(-1, fmin(1, dot(x, E) / (norm(x) * norm(E))))));
        bp(&ex, "%.17g", ep[i]);
        double xv[7] = {q[7], q[8], q[9], mag, sg[7], sg[8], sg[9]};
        for (int k = 0; k < 7; k++) { bp(&ex, ","); bnum(&ex, xv[k]); }
        bp(&ex, "\n");
        bp(&di, "%.17g", ep[i]); bp(&dy, "%.17g", ep[i]);
        for (int b = 1; b <= 10; b++) {
            double bs[6], rel[6], pm;
            Elem be;
            body_state(b, t, bs, bs + 3);
            for (int k = 0; k < 6; k++) rel[k] = x[k] - bs[k];
            bp(&di, ",%.12g,%.6g", norm(rel), influence(b, x, t));
            if (b == 10) { double es[6]; body_state(3, t, es, es + 3); for (int k = 0; k < 6; k++) es[k] = bs[k] - es[k]; elements(es, es + 3, body_gm(3) + body_gm(10), t, &be); }
            else elements(bs, bs + 3, GMS + body_gm(b), t, &be);
            pm = body_gm(b);
            bp(&dy, ",%.10g,%.12g,%.10g,%.10g,%.10g,%.10g,%.10g", pm, be.a, be.e, be.i, be.node, be.peri, be.M);
            for (int k = 0; k < 6; k++) bp(&dy, ",%.15g", rel[k]);
        }
        bp(&di, "\n"); bp(&dy, "\n");
        bp(&pu, "%.17g,", ep[i]); bnum(&pu, sqrt(C[0] + C[7] + C[14])); bp(&pu, "\n");
        bp(&os, "%.17g,%.17g", tt_scale ? utc : ep[i], tt_scale ? ep[i] : t);
        for (int k = 0; k < 6; k++) bp(&os, ",%.15g", x[k]);
        bp(&os, "\n");
        bp(&sc, "%.17g", ep[i]); bp(&ec, "%.17g", ep[i]); bp(&pc, "%.17g", ep[i]);
        static const int eidx[6] = {0, 1, 3, 4, 5, 6};  /* a, e, i, node, peri, M */
        for (int k = 0; k < 36; k++) { bp(&sc, ","); bnum(&sc, C[k]); bp(&ec, ","); bnum(&ec, R->have_cov ? Cq[eidx[k / 6] * 10 + eidx[k % 6]] : NAN); }
        for (int k = 0; k < 9; k++) { bp(&pc, ","); bnum(&pc, C[(k / 3) * 6 + k % 3]); }
        bp(&sc, "\n"); bp(&ec, "\n"); bp(&pc, "\n");
    }
    if (!rc) {
        if (isfinite(R->H)) bp(&ph, "%s = %.2f from %d magnitudes (%s)\n", R->comet ? "M1" : "H", R->H, R->nmag, R->comet ? "comet law 5 log Delta + 10 log r" : "H-G, G = 0.15");
        else bp(&ph, "No magnitudes: absolute magnitude unknown\n");
        bp(&ph, "Magnitudes for observer %s from two-body geometry; no extinction or light curve.\n", oc && *oc ? oc : "500");
        bp(&cs, "{\"covariance_available_at_fit\":%s}\n", R->have_cov ? "true" : "false");
        const char *names[] = {"element-series.csv", "element-extra.csv", "element-distances.csv", "element-position-uncertainty.csv",
                               "orbit-states.csv", "element-dynamics.csv", "element-state-covariance.csv", "element-covariance.csv",
                               "element-position-covariance.csv", "element-photometry.txt", "element-covariance-status.json"};
        Buf *bufs[] = {&se, &ex, &di, &pu, &os, &dy, &sc, &ec, &pc, &ph, &cs};
        int ok = 1;
        for (int k = 0; k < 11; k++) { path_of(R, names[k], p); ok &= save(p, bufs[k]); }
        /* continuation: orbit identity + all epochs covered so far */
        double head[7] = {R->orb.t, R->orb.r[0], R->orb.r[1], R->orb.r[2], R->orb.v[0], R->orb.v[1], R->orb.v[2]};
        const char *cf = get(R, "GUI_ELEMENT_CONTINUATION");
        Cont prev = {{0}, NULL, 0};
        if (cf && *cf) { path_of(R, cf, p); if (!cont_read(p, &prev) || memcmp(prev.head, head, sizeof head)) prev.n = 0; }
        double *all = malloc((prev.n + n + 1) * sizeof *all);
        if (all) {
            for (uint32_t k = 0; k < prev.n; k++) all[k] = prev.ep[k];
            for (int k = 0; k < n; k++) all[prev.n + k] = tt_scale ? ep[k] : utc_tt(ep[k]);
            path_of(R, "element-continuation.bin", p);
            ok &= cont_write(p, head, all, prev.n + (uint32_t)n);
            free(all);
        } else ok = 0;
        free(prev.ep);
        if (!ok) rc = -60;
    }
    Buf *bufs[] = {&se, &ex, &di, &pu, &os, &dy, &sc, &ec, &pc, &ph, &cs};
    for (int k = 0; k < 11; k++) free(bufs[k]->s);
    free(ep);
    return rc;
}

/* ---- encounters */
typedef struct { int body, boundary; double t, d, v, st, sd, sv, infl; } Enc;

static void enc_eval(const State *s, int b, double t, double *d, double *v, double *rel)
{
    double r[3], w[3], p[3], pv[3], x[6];
    prop(s, t, r, w);
    if (b) body_state(b, t, p, pv); else p[0] = p[1] = p[2] = pv[0] = pv[1] = pv[2] = 0;
    for (int k = 0; k < 3; k++) { x[k] = r[k] - p[k]; x[k + 3] = w[k] - pv[k]; }
    *d = norm(x); *v = norm(x + 3);
    if (rel) memcpy(rel, x, sizeof x);
}
static double golden_min(const State *s, int b, double lo, double hi)
{
    const double g = 0.6180339887498949;
    double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1, f2, v;
    enc_eval(s, b, x1, &f1, &v, NULL); enc_eval(s, b, x2, &f2, &v, NULL);
    for (int i = 0; i < 90 && hi - lo > 1e-10; i++) {
        if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); enc_eval(s, b, x1, &f1, &v, NULL); }
        else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); enc_eval(s, b, x2, &f2, &v, NULL); }
    }
    return 0.5 * (lo + hi);
}

/* (t, d, v) of a minimum for a perturbed orbit; boundary minima keep t fixed */
typedef struct { const Run *R; int b, boundary; double lo, hi, t; } EncCtx;
static void q_enc(const double *x, void *vc, double *q)
{
    EncCtx *c = vc;
    State s = {c->R->orb.t, {x[0], x[1], x[2]}, {x[3], x[4], x[5]}};
    q[0] = c->boundary ? c->t : golden_min(&s, c->b, c->lo, c->hi);
    enc_eval(&s, c->b, q[0], &q[1], &q[2], NULL);
}

/* B-plane of a body-centred state (same construction as the C# diagnostics; pole = ecliptic z,
   fallback ecliptic y) */
static int bplane(const double *x, double mu, double *out /* xi, zeta, vinf, B[3], T[3], Rr[3] */)
{
    double h[3], ev[3], r = norm(x), v2 = dot(x + 3, x + 3), src = v2 - 2 * mu / r;
    cross(x, x + 3, h);
    double hn = norm(h);
    if (!(src > (v2 + 2 * mu / r) * 2e-14) || !(hn > 0)) return 0;
    cross(x + 3, h, ev);
    for (int k = 0; k < 3; k++) ev[k] = ev[k] / mu - x[k] / r;
    double e = norm(ev), eh[3], qh[3], hh[3] = {h[0] / hn, h[1] / hn, h[2] / hn}, S[3], T[3], Rr[3], B[3];
    if (!(e > 1)) return 0;
    for (int k = 0; k < 3; k++) eh[k] = ev[k] / e;
    cross(hh, eh, qh);
    for (int k = 0; k < 3; k++) S[k] = eh[k] / e + qh[k] * sqrt((e - 1) * (e + 1)) / e;
    double sn = norm(S), pole[3] = {0, 0, 1}, alt[3] = {0, 1, 0};
    for (int k = 0; k < 3; k++) S[k] /= sn;
    cross(S, pole, T);
    if (norm(T) < 1e-10) cross(S, alt, T);
    double tn = norm(T);
    for (int k = 0; k < 3; k++) T[k] /= tn;
    cross(S, h, B);
    for (int k = 0; k < 3; k++) B[k] /= sqrt(src);
    cross(S, T, Rr);
    out[0] = dot(B, T); out[1] = dot(B, Rr); out[2] = sqrt(src);
    memcpy(out + 3, B, sizeof B); memcpy(out + 6, T, sizeof T); memcpy(out + 9, Rr, sizeof Rr);
    return isfinite(out[0] + out[1]);
}

static void enc_row(Buf *b, const Enc *e, int pending)
{
    bp(b, "%d,%.17g,%.15g,%.15g,%d,", e->body, tt_utc(e->t), e->d, e->v, e->boundary);
    bnum(b, pending ? NAN : e->st); bp(b, ",");
    bnum(b, pending ? NAN : e->sd); bp(b, ",");
    bnum(b, pending ? NAN : e->sv); bp(b, ",");
    bnum(b, e->infl); bp(b, ",%d\n", pending);
}

static int write_encounters(Run *R)
{
    const char *s0 = get(R, "GUI_ENCOUNTER_START"), *s1 = get(R, "GUI_ENCOUNTER_END"), *md = get(R, "GUI_ENCOUNTER_MODE"), *pv = get(R, "GUI_ENCOUNTER_PREVIEW_PATH"), *ip = get(R, "GUI_INFLUENCE_PERCENT");
    double u0 = s0 && s1 ? strtod(s0, NULL) : NAN, u1 = s1 ? strtod(s1, NULL) : NAN, pct = ip ? strtod(ip, NULL) : 1;
    int all = md && !strcmp(md, "all");
    if (!(u1 > u0)) return -10;
    if (!(u0 > JD_MIN && u1 < JD_MAX)) return -63;
    if (!(pct > 0)) pct = 1;
    double t0 = utc_tt(u0), t1 = utc_tt(u1);
    int N = (int)fmin(200000, fmax(400, ceil((t1 - t0) / 0.02)));
    double h = (t1 - t0) / N, *d = malloc((N + 1) * sizeof *d), v;
    Enc *list = NULL;
    int ne = 0, cap = 0;
    if (!d) return -62;
    for (int b = 0; b <= 10; b++) {
        if (cancelled()) { free(d); free(list); return -50; }
        phase(R, "Encounters: body %d of 11", b + 1);
        for (int k = 0; k <= N; k++) enc_eval(&R->orb, b, t0 + k * h, &d[k], &v, NULL);
        int kmin = 0;
        for (int k = 1; k <= N; k++) if (d[k] < d[kmin]) kmin = k;
        for (int k = 0; k <= N; k++) {
            int edge = k == 0 || k == N, is_min = edge ? (k == 0 ? d[0] < d[1] : d[N] < d[N - 1]) : d[k] < d[k - 1] && d[k] <= d[k + 1];
            if (all ? !is_min : k != kmin) continue;
            Enc e = {b, edge, edge ? t0 + k * h : golden_min(&R->orb, b, t0 + (k - 1) * h, t0 + (k + 1) * h), 0, 0, NAN, NAN, NAN, 0};
            double r[3], w[3];
            enc_eval(&R->orb, b, e.t, &e.d, &e.v, NULL);
            prop(&R->orb, e.t, r, w);
            e.infl = influence(b, r, e.t);
            if (all && 100 * e.infl < pct) continue;
            if (ne == cap) { Enc *p = realloc(list, (cap = cap * 2 + 32) * sizeof *p); if (!p) { free(d); free(list); return -62; } list = p; }
            list[ne++] = e;
        }
    }
    free(d);
    Buf b = {0}, bp_ = {0};
    bp(&b, "body,jd_utc_min,distance_au,rel_speed_au_per_day,boundary,time_sigma_d,distance_sigma_au,speed_sigma_au_d,influence_ratio,pending\n");
    size_t head = b.n;
    for (int i = 0; i < ne; i++) enc_row(&b, &list[i], 1);
    if (pv && *pv) save(pv, &b);
    b.n = head;
    bp(&bp_, "body,jd_utc,xi,zeta,vinf,cxx,cxy,cyy,pending\n");
    double x0[6] = {R->orb.r[0], R->orb.r[1], R->orb.r[2], R->orb.v[0], R->orb.v[1], R->orb.v[2]};
    int rc = 0;
    for (int i = 0; i < ne && !rc; i++) {
        Enc *e = &list[i];
        if (cancelled()) { rc = -50; break; }
        if (R->have_cov) {
            EncCtx c = {R, e->body, e->boundary, e->t - h, e->t + h, e->t};
            double sg[3];
            sigmas(q_enc, &c, x0, R->cov, 3, sg, NULL);
            e->st = e->boundary ? NAN : sg[0]; e->sd = sg[1]; e->sv = sg[2];
        }
        enc_row(&b, e, 0);
        if (e->body >= 1 && !e->boundary) {
            double rel[6], o[12], C[36], xs[6], cb[4] = {NAN, NAN, NAN, NAN}, dd, vv;
            enc_eval(&R->orb, e->body, e->t, &dd, &vv, rel);
            if (!bplane(rel, body_gm(e->body), o)) continue;
            if (R->have_cov && state_cov_at(R, e->t, xs, C)) {   /* J C J^T, B projected on nominal T, R */
                double J[12];
                int ok = 1;
                for (int p = 0; p < 6; p++) {
                    double a[6], m[6], oa[12], om[12], st = fmax(fabs(rel[p]), p < 3 ? 1e-5 : 1e-7) * 1e-5;
                    memcpy(a, rel, sizeof a); memcpy(m, rel, sizeof m);
                    a[p] += st; m[p] -= st;
                    if (!bplane(a, body_gm(e->body), oa) || !bplane(m, body_gm(e->body), om)) { ok = 0; break; }
                    double dB[3] = {(oa[3] - om[3]) / (2 * st), (oa[4] - om[4]) / (2 * st), (oa[5] - om[5]) / (2 * st)};
                    J[p] = dot(dB, o + 6); J[6 + p] = dot(dB, o + 9);
                }
                for (int ii = 0; ii < 2 && ok; ii++)
                    for (int jj = 0; jj < 2; jj++) {
                        double s = 0;
                        for (int p = 0; p < 6; p++) for (int q = 0; q < 6; q++) s += J[ii * 6 + p] * C[p * 6 + q] * J[jj * 6 + q];
                        cb[ii * 2 + jj] = s;
                    }
            }
            bp(&bp_, "%d,%.17g,%.15g,%.15g,%.15g,", e->body, tt_utc(e->t), o[0], o[1], o[2]);
            bnum(&bp_, cb[0]); bp(&bp_, ","); bnum(&bp_, cb[1]); bp(&bp_, ","); bnum(&bp_, cb[3]); bp(&bp_, ",0\n");
        }
    }
    if (!rc) {
        char p[1024];
        int ok = 1;
        path_of(R, "encounters.csv", p); ok &= save(p, &b);
        path_of(R, "encounter-bplanes.csv", p); ok &= save(p, &bp_);
        if (pv && *pv) save(pv, &b);
        if (!ok) rc = -62;
    }
    free(b.s); free(bp_.s); free(list);
    return rc;
}

/* ---- Monte Carlo variants around the nominal orbit (GUI_ACTION=monte) */
static int monte_carlo(Run *R)
{
    uint64_t seed = obs_hash(R) | 1;
    int ok = 0, trials = 40;
    double sum[7] = {0}, sq[7] = {0}, q0[10], x[6] = {R->orb.r[0], R->orb.r[1], R->orb.r[2], R->orb.v[0], R->orb.v[1], R->orb.v[2]}, q[10];
    ElCtx ctx = {R->orb.t, GMS, {0}};
    State nominal = R->orb;
    q_elements(x, &ctx, q0);
    select_all(R);
    for (int t = 0; t < trials && !cancelled(); t++) {
        for (int i = 0; i < R->n; i++) {
            double g[2];
            for (int k = 0; k < 2; k++) {   /* xorshift + Box-Muller */
                double u1, u2;
                seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17; u1 = ((seed >> 11) + 1) / 9007199254740993.0;
                seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17; u2 = (seed >> 11) / 9007199254740992.0;
                g[k] = sqrt(-2 * log(u1)) * cos(2 * PI * u2);
            }
            R->o[i].nra = g[0] * R->o[i].sigma * ASEC / fmax(cos(R->o[i].dec), 1e-6);
            R->o[i].ndec = g[1] * R->o[i].sigma * ASEC;
        }
        State s = nominal;
        if (!isfinite(diff_corr(R, &s, 8, 0))) continue;
        for (int k = 0; k < 3; k++) { x[k] = s.r[k]; x[k + 3] = s.v[k]; }
        q_elements(x, &ctx, q);
        for (int k = 0; k < 7; k++) {   /* deviations from the nominal elements, angles wrapped */
            double d = k > 3 ? remainder(q[k] - q0[k], 360) : q[k] - q0[k];
            sum[k] += d; sq[k] += d * d;
        }
        ok++;
    }
    for (int i = 0; i < R->n; i++) R->o[i].nra = R->o[i].ndec = 0;
    if (cancelled()) return -50;
    if (!ok) return -45;
    Buf b = {0};
    char p[1024];
    static const char *nm[] = {"a", "e", "q", "i", "node", "peri", "M"};
    bp(&b, "Monte Carlo: %d of %d variant orbits (observations perturbed by their sigmas, two-body fits)\n", ok, trials);
    for (int k = 0; k < 7; k++) {
        double m = sum[k] / ok;
        R->mc_sg[k] = sqrt(fmax(sq[k] / ok - m * m, 0));
        bp(&b, "%-4s mean %.10g  sigma %.4g\n", nm[k], q0[k] + m, R->mc_sg[k]);
    }
    R->mc_ok = ok; R->mc_trials = trials;
    path_of(R, "monte.txt", p);
    int w = save(p, &b);
    free(b.s);
    return w ? 0 : -43;
}

static int run(Run *R, const char *input, const char *settings)
{
    char fitw[1024];
    parse_settings(R, settings);
    const char *pf = get(R, "GUI_PROGRESS_FILE");
    if (pf && *pf) path_of(R, pf, R->progress);
    phase(R, "Reading observations");
    int rc = read_obs(R, input);
    if (rc) return rc;
    load_stations(R);
    if ((rc = geometry(R))) return rc;
    const char *fm = get(R, "GUI_FORCE_MODEL"), *cn = get(R, "GUI_CONSTRAINTS"), *ac = get(R, "GUI_ACTION");
    if (fm && *fm && strcmp(fm, "0")) return -31;
    if (cn && strspn(cn, " \t") != strlen(cn)) return -33;
    int method = method_code(ac ? ac : "");
    if (method < 0) return -47;
    R->method = method;
    R->f = malloc((4 * R->n + 8) * sizeof *R->f);
    R->J = malloc((2 * R->n + 8) * 6 * sizeof *R->J);
    if (!R->f || !R->J) return -44;
    if ((rc = obtain_orbit(R, method))) return cancelled() ? -50 : rc;
    if (method == 5 && !R->reused && (rc = monte_carlo(R))) return rc;
    if (cancelled()) return -50;
    phase(R, "Writing results");
    residuals(R);
    const char *fw = get(R, "GUI_FIT_WRITE");
    path_of(R, fw && *fw ? fw : "fit.bin", fitw);
    if (R->reused) {
        char rp[1024];
        path_of(R, get(R, "GUI_FIT_READ"), rp);
        if (!copy_file(rp, fitw)) return -15;
        marker(R, "fit-reuse.txt");
    } else if (!write_fit(R, fitw)) return -15;
    if ((rc = write_presentation(R))) return rc;
    if (R->eph_code[0] && R->eph_file[0] && (rc = write_ephemeris(R))) return rc;
    const char *ef = get(R, "GUI_ELEMENT_EPOCH_FILE");
    if (ef && *ef && (rc = write_elements(R))) return rc;
    if (get(R, "GUI_ENCOUNTER_START") && (rc = write_encounters(R))) return rc;
    phase(R, "Done");
    return cancelled() ? -50 : 0;
}

EXPORT int findorb_calculate(const char *input, const char *output_dir, const char *jpl_filename, const char *settings)
{
    struct stat sb;
    if (!input || !output_dir || !jpl_filename || !settings || !*input || !*output_dir) return -10;
    if (stat(output_dir, &sb) != 0 || !S_ISDIR(sb.st_mode)) return -14;
    FILE *f = fopen(jpl_filename, "rb");
    if (!f) return -13;
    fclose(f);
    Run *R = calloc(1, sizeof *R);
    if (!R) return -44;
    R->dir = output_dir;
    int rc = run(R, input, settings);
    for (int i = 0; i < R->nset; i++) { free(R->key[i]); free(R->val[i]); }
    free(R->key); free(R->val); free(R->o); free(R->comp); free(R->st); free(R->f); free(R->J);
    free(R);
    return rc;
}

EXPORT void findorb_request_cancel(void) { __atomic_store_n(&cancel_flag, 1, __ATOMIC_SEQ_CST); }
