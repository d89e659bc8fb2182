/*
 * Provides small 3-D vector arithmetic and orbital diagnostics built on it: an eccentricity vector
 * in the plane, a resonant angle, the nearest coprime period ratio, the b-plane of a hyperbolic
 * state, its 2x2 covariance, and principal axes of a 3x3 covariance. BPlaneCovariance calls BPlane
 * once at the given state and twice per component at perturbed states, so any state BPlane rejects
 * also makes the covariance null. PrincipalAxes is independent and diagonalizes its matrix with
 * Jacobi rotations.
 */
namespace FindOrbGui;

internal readonly record struct DiagnosticVector(double X, double Y, double Z)
{
    internal double Norm => Math.Sqrt(Dot(this, this));

    public static DiagnosticVector operator +(DiagnosticVector a, DiagnosticVector b) =>
        new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static DiagnosticVector operator -(DiagnosticVector a, DiagnosticVector b) =>
        new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static DiagnosticVector operator *(DiagnosticVector a, double b) =>
        new(a.X * b, a.Y * b, a.Z * b);

    public static DiagnosticVector operator /(DiagnosticVector a, double b) =>
        new(a.X / b, a.Y / b, a.Z / b);

    internal static double Dot(DiagnosticVector a, DiagnosticVector b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    internal static DiagnosticVector Cross(DiagnosticVector a, DiagnosticVector b) =>
        new(a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

    /// <summary>
    /// Only 0 and 1 are matched; any other index, including negative ones or 3, returns Z.
    /// </summary>
    internal double this[int i] => i switch
    {
        0 => X,
        1 => Y,
        _ => Z,
    };
}

internal sealed record BPlanePoint(double Xi, double Zeta, DiagnosticVector B,
    DiagnosticVector Incoming, DiagnosticVector T, DiagnosticVector R, double VInfinity);

internal static class OrbitalDiagnostics
{
    internal const double Radians = Math.PI / 180d;

    /// <summary>
    /// The angle is node plus perihelion argument in degrees; for example e = 0.1 with a sum of 90
    /// gives about (0, 0.1).
    /// </summary>
    internal static (double x, double y) EccentricityVector(double e, double node, double peri) =>
        (e * Math.Cos((node + peri) * Radians), e * Math.Sin((node + peri) * Radians));

    internal static double ResonantAngle(int p, int q, int k,
        double objectLambda, double planetLambda, double objectVarpi, double planetVarpi)
    {
        // The guard keeps k within 0..|p − q|, so the two longitude-of-perihelion coefficients
        // never swap sign; out-of-range input yields NaN.
        if (p <= 0 || q <= 0 || k < 0 || k > Math.Abs(p - q))
            return double.NaN;
        // Coefficients sum to zero: for p = 3, q = 2, k = 1, delta is 1, giving 3λ − 2λ' − 0·ϖ −
        // 1·ϖ'. When p equals q, delta is 0 and k must be 0.
        int delta = Math.Sign(p - q);
        return ElementAngleGeometry.Normalize(p * objectLambda - q * planetLambda
            - (p - q - delta * k) * objectVarpi - delta * k * planetVarpi);
    }

    internal static (int p, int q, double offset) NearestRatio(double objectN, double planetN, int maximum)
    {
        if (objectN <= 0d || planetN <= 0d || !double.IsFinite(objectN + planetN) || maximum < 1)
            return (0, 0, double.NaN);
        (int p, int q, double offset) best = (1, 1, double.PositiveInfinity);
        for (int p = 1; p <= maximum; p++)
            for (int q = 1; q <= maximum; q++)
            {
                // Skipping non-reduced pairs such as 2:2 stops them duplicating 1:1.
                if (Gcd(p, q) != 1) continue;
                double offset = Math.Abs(p * objectN - q * planetN) / (q * planetN);
                if (offset < best.offset) best = (p, q, offset);
            }
        return best;
    }

    /// <summary>
    /// Euclid's algorithm; callers here pass only positive values.
    /// </summary>
    private static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }

    /// <summary>
    /// Project a state vector onto the b-plane of its incoming asymptote.
    /// <c>mu</c> must use the same units as <c>state</c>.
    /// </summary>
    internal static BPlanePoint? BPlane(double[] state, double mu)
    {
        if (state.Length < 6 || state.Take(6).Any(v => !double.IsFinite(v)) ||
            mu <= 0d || !double.IsFinite(mu))
            return null;

        DiagnosticVector r = new(state[0], state[1], state[2]);
        DiagnosticVector v = new(state[3], state[4], state[5]);
        double rNorm = r.Norm;
        if (rNorm <= 0d) return null;
        DiagnosticVector h = DiagnosticVector.Cross(r, v);
        double hNorm = h.Norm;
        double vInfinitySquared = DiagnosticVector.Dot(v, v) - 2d * mu / rNorm;
        double termsMagnitude = DiagnosticVector.Dot(v, v) + 2d * mu / rNorm;
        // vInfinitySquared is v² − 2μ/r, which is v∞² on a hyperbola. Requiring it to exceed 2e-14 of v²
        // + 2μ/r rejects bound orbits and near-parabolic states, where cancellation leaves only
        // rounding noise.
        if (!(vInfinitySquared > termsMagnitude * 2e-14) || !(hNorm > 0d) || !double.IsFinite(vInfinitySquared + hNorm))
            return null; // Bound two-body orbit: incoming asymptote is mathematically undefined.

        // Eccentricity vector (v × h)/μ − r̂ points to periapsis, and its length is e.
        DiagnosticVector eccentricity = DiagnosticVector.Cross(v, h) / mu - r / rNorm;
        double e = eccentricity.Norm;
        if (!(e > 1d) || !double.IsFinite(e)) return null;
        DiagnosticVector eHat = eccentricity / e;
        // qHat lies in the orbital plane, 90 degrees ahead of periapsis in the direction of
        // motion.
        DiagnosticVector qHat = DiagnosticVector.Cross(h / hNorm, eHat);
        // This is the approach velocity direction at infinity, at cosine 1/e from eHat; it already
        // has unit length because 1/e² + (e²−1)/e² = 1, so the next line only removes rounding.
        DiagnosticVector incoming = eHat / e + qHat * (Math.Sqrt((e - 1d) * (e + 1d)) / e);
        incoming = incoming / incoming.Norm;

        DiagnosticVector pole = new(0d, 0d, 1d);
        // T is taken perpendicular to the z pole; the x axis is the fallback when the asymptote is
        // nearly parallel to the pole and the cross product vanishes.
        DiagnosticVector t = DiagnosticVector.Cross(incoming, pole);
        if (t.Norm < 1e-10)
            t = DiagnosticVector.Cross(incoming, new DiagnosticVector(1d, 0d, 0d));
        t /= t.Norm;
        // B = S × h / v∞ lies in the b-plane with length h / v∞, the impact parameter.
        DiagnosticVector impact = DiagnosticVector.Cross(incoming, h) / Math.Sqrt(vInfinitySquared);
        // T, R and the incoming direction form a right-handed frame; xi and zeta are B's
        // components along T and R.
        DiagnosticVector rHat = DiagnosticVector.Cross(incoming, t);
        double xi = DiagnosticVector.Dot(impact, t);
        double zeta = DiagnosticVector.Dot(impact, rHat);
        return double.IsFinite(xi + zeta)
            ? new BPlanePoint(xi, zeta, impact, incoming, t, rHat, Math.Sqrt(vInfinitySquared))
            : null;
    }

    /// <summary>
    /// First-order 2x6 Jacobian of the b-plane coordinates propagated with a 6x6 covariance.
    /// </summary>
    internal static double[,]? BPlaneCovariance(double[] state, double mu, double[,] covariance)
    {
        BPlanePoint? center = BPlane(state, mu);
        if (center == null || covariance.GetLength(0) != 6 || covariance.GetLength(1) != 6) return null;
        double[,] jacobian = new double[2, 6];
        for (int column = 0; column < 6; column++)
        {
            // The step is relative to the component's size, with floors for near-zero values:
            // state[0] = 2 gives step 2e-5, while a zero velocity component gives 1e-12.
            double scale = Math.Max(Math.Abs(state[column]), column < 3 ? 1e-5 : 1e-7);
            double step = scale * 1e-5;
            double[] plus = (double[])state.Clone(), minus = (double[])state.Clone();
            plus[column] += step; minus[column] -= step;
            BPlanePoint? high = BPlane(plus, mu), low = BPlane(minus, mu);
            // If either perturbed state is no longer hyperbolic, no derivative exists and the
            // whole result is null.
            if (high == null || low == null) return null;
            DiagnosticVector db = (high.B - low.B) / (2d * step);
            // Derivatives of B are projected onto the center's fixed T and R, not onto each
            // perturbed frame.
            jacobian[0, column] = DiagnosticVector.Dot(db, center.T);
            jacobian[1, column] = DiagnosticVector.Dot(db, center.R);
        }

        // The result is J·C·Jᵀ, a 2x2 covariance of (xi, zeta).
        double[,] result = new double[2, 2];
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
                for (int left = 0; left < 6; left++)
                    for (int right = 0; right < 6; right++)
                        result[i, j] += jacobian[i, left] * covariance[left, right] * jacobian[j, right];
        return result.Cast<double>().All(double.IsFinite) ? result : null;
    }

    internal static (double[] variances, DiagnosticVector[] axes)? PrincipalAxes(double[,] covariance)
    {
        if (covariance.GetLength(0) != 3 || covariance.GetLength(1) != 3 ||
            covariance.Cast<double>().Any(x => !double.IsFinite(x)))
            return null;
        double[,] a = (double[,])covariance.Clone();
        double[,] vectors = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        // Tolerances below scale with the largest absolute entry; an all-zero matrix passes them
        // and returns zero variances with the identity axes.
        double scale = covariance.Cast<double>().Select(Math.Abs).Max();
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                if (Math.Abs(a[i, j] - a[j, i]) > scale * 1e-10) return null;

        // Each sweep zeroes the largest off-diagonal entry; after 64 rotations the current
        // diagonal is used even if not converged.
        for (int sweep = 0; sweep < 64; sweep++)
        {
            int p = 0, q = 1;
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                    if (Math.Abs(a[i, j]) > Math.Abs(a[p, q])) (p, q) = (i, j);
            if (Math.Abs(a[p, q]) <= scale * 1e-15) break;
            // This angle makes the rotated a[p,q] vanish, so it is set to exactly zero below
            // instead of computed.
            double angle = 0.5 * Math.Atan2(2d * a[p, q], a[q, q] - a[p, p]);
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double app = a[p, p], aqq = a[q, q], apq = a[p, q];
            for (int k = 0; k < 3; k++)
                if (k != p && k != q)
                {
                    double akp = a[k, p], akq = a[k, q];
                    a[p, k] = a[k, p] = c * akp - s * akq;
                    a[q, k] = a[k, q] = s * akp + c * akq;
                }
            a[p, p] = c * c * app - 2 * c * s * apq + s * s * aqq;
            a[q, q] = s * s * app + 2 * c * s * apq + c * c * aqq;
            a[p, q] = a[q, p] = 0;
            // Rotations accumulate into the columns of vectors, which become the eigenvectors.
            for (int k = 0; k < 3; k++)
            {
                double vip = vectors[k, p], viq = vectors[k, q];
                vectors[k, p] = c * vip - s * viq;
                vectors[k, q] = s * vip + c * viq;
            }
        }
        // Axes are sorted by variance, largest first.
        int[] order = Enumerable.Range(0, 3).OrderByDescending(i => a[i, i]).ToArray();
        // Eigenvalues clearly below zero mean the matrix is not a covariance; tiny negatives from
        // rounding are clamped to zero in the result.
        if (order.Any(i => !double.IsFinite(a[i, i]) || a[i, i] < -scale * 1e-10)) return null;
        return (order.Select(i => Math.Max(0, a[i, i])).ToArray(),
            order.Select(i => new DiagnosticVector(vectors[0, i], vectors[1, i], vectors[2, i])).ToArray());
    }
}
