/*
 * Converts colors among CIE XYZ, L*a*b*, L*u*v*, LCh, linear RGB, 8-bit sRGB, CMYK and spectral
 * reflectance or density, and measures color differences with the ∆E76, ∆E94, ∆E2000 and ∆ECmc
 * formulas. The conversions chain through one another. For example, SRgbToXyz decodes bytes to
 * linear values, builds an RGB-to-XYZ matrix from primary and white chromaticities, then
 * Bradford-adapts the result to the requested reference white. The CMYK paths go through D50
 * L*a*b* and interpolate in integer lookup tables. Those tables are parsed once from resource text
 * into static readonly fields, and LoadLutResources can force that parse early. Many public
 * methods return an empty array or NaN for null or wrongly sized input instead of throwing, while
 * the private 3x3 matrix helpers assume well-formed input.
 */
using System;

namespace NordeLix;

public static class ColorUtils
{
    // Some constants for XYZ <-> L*a*b* computations
    private const double EPS = 0.008856451679035631;
    /// <summary>
    /// Slope of the linear branch used at or below EPS; KAPPA * EPS comes to 8, which is why the
    /// inverse conversions switch branches at L* = 8.
    /// </summary>
    private const double KAPPA = 903.2962962962963;

    /// <summary>
    /// Default parametric weights for the lightness, chroma and hue terms; DeltaE00 takes all three
    /// as parameter defaults, while DeltaE94 always uses the chroma and hue ones.
    /// </summary>
    private const double DELTA_E_KL_DEFAULT = 1.0;
    private const double DELTA_E_KC_DEFAULT = 1.0;
    private const double DELTA_E_KH_DEFAULT = 1.0;

    // Constants for ∆E94
    private const double DELTA_E94_K1_GRAPHICS = 0.045;
    private const double DELTA_E94_K2_GRAPHICS = 0.015;
    private const double DELTA_E94_KL_GRAPHICS = 1.0;

    /// <summary>
    /// The textile set doubles kL, so a given lightness difference counts half as much as with the
    /// graphics set.
    /// </summary>
    private const double DELTA_E94_K1_TEXTILES = 0.048;
    private const double DELTA_E94_K2_TEXTILES = 0.014;
    private const double DELTA_E94_KL_TEXTILES = 2.0;

    // Matrix convenience tools.

    // m1 * m2
    private static double[][] MatrixMultiply3x3(double[][] m1, double[][] m2)
    {
        // A fresh result array is allocated, so neither operand is modified; each cell is the
        // row-by-column dot product.
        double[][] retVal = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            retVal[i] = new double[3];
        }
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                retVal[row][column] = 0.0;
                for (int i = 0; i < 3; i++)
                {
                    retVal[row][column] += m1[row][i] * m2[i][column];
                }
            }
        }
        return retVal;
    }

    /// <summary>
    /// Inverts by the adjugate: b collects the transposed cofactors, and each entry is then divided
    /// by the determinant. A singular matrix gives det = 0, so the entries become infinity or NaN
    /// instead of raising an exception.
    /// </summary>
    private static double[][] MatrixInvert3x3(double[][] m1)
    {
        double[][] b = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            b[i] = new double[3];
        }

        b[0][0] = m1[1][1] * m1[2][2] - m1[1][2] * m1[2][1];
        b[1][0] = -1.0 * (m1[1][0] * m1[2][2] - m1[1][2] * m1[2][0]);
        b[2][0] = m1[1][0] * m1[2][1] - m1[1][1] * m1[2][0];
        b[0][1] = -1.0 * (m1[0][1] * m1[2][2] - m1[0][2] * m1[2][1]);
        b[1][1] = m1[0][0] * m1[2][2] - m1[0][2] * m1[2][0];
        b[2][1] = -1.0 * (m1[0][0] * m1[2][1] - m1[0][1] * m1[2][0]);
        b[0][2] = m1[0][1] * m1[1][2] - m1[0][2] * m1[1][1];
        b[1][2] = -1.0 * (m1[0][0] * m1[1][2] - m1[0][2] * m1[1][0]);
        b[2][2] = m1[0][0] * m1[1][1] - m1[0][1] * m1[1][0];
        // The determinant is expanded along row 0 of m1, reusing the cofactors already stored in
        // column 0 of b.
        double det = m1[0][0] * b[0][0] + m1[0][1] * b[1][0] + m1[0][2] * b[2][0];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                b[i][j] = b[i][j] / det;
            }
        }
        return b;
    }

    // Compute the matrix-vector product [m] * [v]. Throws if the dimensions don't match.
    private static double[] MatrixVectorProduct(double[][] m, double[] v)
    {
        // Only the length of the first row is compared with v. The loops then read rows 0 to
        // v.Length-1, so m must have at least that many rows.
        if (m[0].Length != v.Length)
        {
            throw new ArgumentException("v length must match number of columns in m!");
        }

        double[] retVal = new double[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            retVal[i] = 0.0;
            for (int j = 0; j < v.Length; j++)
            {
                retVal[i] += m[i][j] * v[j];
            }
        }
        return retVal;
    }

    // Lookup tool to find position in 3D lut array
    private static int I3DTo1D(int x, int y, int z, int xm, int ym, int zm)
    {
        // With the equal sizes the callers pass, z varies fastest; at 33 per axis, (1, 2, 3) maps
        // to 3 + 2*33 + 1*33*33 = 1158.
        return z + (y * ym) + (x * ym * zm);
    }

    // Same but for 4D
    private static int I4DTo1D(int c, int m, int y, int k, int cm, int mm, int ym, int km)
    {
        // K varies fastest and C slowest; with 9 per axis, (1, 2, 3, 4) maps to 4 + 3*9 + 2*81 +
        // 1*729 = 922.
        return k + (y * cm) + (m * cm * ym) + (c * cm * mm * ym);
    }

    // Apex functions

    public static double[] XyzToLab(double[] xyz, double[] xyzRef)
    {
        // Bad input returns an empty array rather than throwing, so callers that index the result
        // must check its Length.
        if (xyz == null || xyzRef == null || xyz.Length != 3 || xyzRef.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Each component is divided by the matching white component and passed through the
        // lightness function: cube root above EPS, linear segment otherwise. L* uses only f(Y), a*
        // compares f(X) with f(Y), and b* compares f(Y) with f(Z). For example, xyz equal to
        // xyzRef gives f = 1 for all three, so L* = 100 and a* = b* = 0.
        double[] xyzRefNorm = new double[3];
        double[] retVal = new double[3];
        for (int i = 0; i < 3; i++)
        {
            xyzRefNorm[i] = xyz[i] / xyzRef[i];
            if (xyzRefNorm[i] > EPS)
            {
                retVal[i] = Math.Pow(xyzRefNorm[i], 1 / 3.0);
            }
            else
            {
                retVal[i] = (KAPPA * xyzRefNorm[i] + 16.0) / 116.0;
            }
        }
        return new double[3]
        {
            116.0 * retVal[1] - 16.0,
            500.0 * (retVal[0] - retVal[1]),
            200.0 * (retVal[1] - retVal[2])
        };
    }

    /// <summary>
    /// Converts against the tristimulus vector returned by the reference white.
    /// </summary>
    public static double[] XyzToLab(double[] xyz, ReferenceWhite reference)
    {
        return XyzToLab(xyz, reference.GetXYZ());
    }

    public static double[] XyzToLab(double[] xyz, Illuminant illuminant, Observer observer)
    {
        // The illuminant and observer pair selects a ReferenceWhite, and the conversion then
        // proceeds as for an explicit reference.
        ReferenceWhite reference = illuminant.Select(observer);
        return XyzToLab(xyz, reference);
    }

    public static double[] ClipXyz(double[] xyz, double[] xyzRef)
    {
        if (xyz == null || xyzRef == null || xyz.Length != 3 || xyzRef.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Clamps each component into [0, xyzRef[i]] in place, so the caller's array is modified
        // and is also the returned object.
        for (int i = 0; i < 3; i++)
        {
            xyz[i] = (xyz[i] < 0.0) ? 0.0 : ((xyz[i] > xyzRef[i]) ? xyzRef[i] : xyz[i]);
        }
        return xyz;
    }

    public static double[] LabToXyz(double[] lab, double[] xyzRef)
    {
        if (lab == null || xyzRef == null || lab.Length != 3 || xyzRef.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Reverses XyzToLab: fy comes from L*, and fx and fz add or subtract the scaled a* and b*
        // around it. {100, 0, 0} gives fx = fy = fz = 1, which returns xyzRef unchanged.
        double fy = (lab[0] + 16.0) / 116.0;
        double fx = lab[1] / 500.0 + fy;
        double fz = fy - lab[2] / 200.0;
        double xr = Math.Pow(fx, 3.0);
        // X and Z choose their branch by testing the cubed value against EPS, while Y tests L*
        // against 8, where the two branches of L* meet.
        if (xr <= EPS)
        {
            xr = (116.0 * fx - 16.0) / KAPPA;
        }
        double yr;
        if (lab[0] > 8.0)
        {
            yr = Math.Pow(fy, 3.0);
        }
        else
        {
            yr = lab[0] / KAPPA;
        }
        double zr = Math.Pow(fz, 3.0);
        if (zr <= EPS)
        {
            zr = (116.0 * fz - 16.0) / KAPPA;
        }
        return new double[3]
        {
            xr * xyzRef[0],
            yr * xyzRef[1],
            zr * xyzRef[2]
        };
    }

    public static double[] LabToXyz(double[] lab, ReferenceWhite reference)
    {
        return LabToXyz(lab, reference.GetXYZ());
    }

    public static double[] LabToXyz(double[] lab, Illuminant illuminant, Observer observer)
    {
        ReferenceWhite reference = illuminant.Select(observer);
        return LabToXyz(lab, reference);
    }

    public static double DeltaE76(double[] lab1, double[] lab2)
    {
        if (lab1 == null || lab2 == null || lab1.Length != 3 || lab2.Length != 3)
        {
            return double.NaN;
        }
        // Plain Euclidean distance in L*a*b*; for example, {50, 0, 0} against {53, 4, 0} gives
        // sqrt(9 + 16) = 5.
        double total = 0.0;
        for (int i = 0; i < 3; i++)
        {
            total += Math.Pow(lab2[i] - lab1[i], 2);
        }
        return Math.Sqrt(total);
    }

    // Generic function to calculate ∆E94 distance for any graphical application
    public static double DeltaE94(double[] lab1, double[] lab2, double kL, double k1, double k2)
    {
        if (lab1 == null || lab2 == null || lab1.Length != 3 || lab2.Length != 3)
        {
            return double.NaN;
        }
        // Only kL, k1 and k2 vary between callers; the chroma and hue divisors kC and kH stay at
        // 1.
        double kC = DELTA_E_KC_DEFAULT;
        double kH = DELTA_E_KH_DEFAULT;
        double deltaL = lab1[0] - lab2[0];
        double deltaA = lab1[1] - lab2[1];
        double deltaB = lab1[2] - lab2[2];
        // SC and SH are weighted by the first color's chroma c1 alone, so swapping the two
        // arguments can change the result.
        double c1 = Math.Sqrt(Math.Pow(lab1[1], 2) + Math.Pow(lab1[2], 2));
        double c2 = Math.Sqrt(Math.Pow(lab2[1], 2) + Math.Pow(lab2[2], 2));
        double deltaC = c1 - c2;
        double deltaH = Math.Pow(deltaA, 2) + Math.Pow(deltaB, 2) - Math.Pow(deltaC, 2);
        int SL = 1;
        double SC = 1.0 + k1 * c1;
        double SH = 1.0 + k2 * c1;
        // Example: lab1 = {50, 0, 0} and lab2 = {50, 3, 4} give c1 = 0 and deltaC = -5. deltaH = 9
        // + 16 - 25 = 0, and SC = SH = 1, so the result is 5.
        return Math.Sqrt(Math.Pow(deltaL / (kL * SL), 2) + Math.Pow(deltaC / (kC * SC), 2) + deltaH / Math.Pow(kH * SH, 2));
    }

    // Shorthand ∆E94 function for graphic arts.
    public static double DeltaE94G(double[] lab1, double[] lab2)
    {
        // Graphic-arts preset: k1 = 0.045, k2 = 0.015, kL = 1.
        return DeltaE94(lab1, lab2, DELTA_E94_KL_GRAPHICS, DELTA_E94_K1_GRAPHICS, DELTA_E94_K2_GRAPHICS);
    }

    // Shorthand ∆E94 function for textiles.
    public static double DeltaE94T(double[] lab1, double[] lab2)
    {
        return DeltaE94(lab1, lab2, DELTA_E94_KL_TEXTILES, DELTA_E94_K1_TEXTILES, DELTA_E94_K2_TEXTILES);
    }

    // Closed form
    public static double DeltaE00(double[] lab1, double[] lab2, double kL = DELTA_E_KL_DEFAULT, double kC = DELTA_E_KC_DEFAULT, double kH = DELTA_E_KH_DEFAULT)
    {
        if (lab1 == null || lab2 == null || lab1.Length != 3 || lab2.Length != 3)
        {
            return double.NaN;
        }
        // The method to compute delta-E is really complicated, so I'll use the variable names
        // from various papers.
        double C_1_ab = Math.Sqrt(Math.Pow(lab1[1], 2) + Math.Pow(lab1[2], 2));
        double C_2_ab = Math.Sqrt(Math.Pow(lab2[1], 2) + Math.Pow(lab2[2], 2));
        double C_ab_average = (C_1_ab + C_2_ab) / 2;

        // g raises a* for pairs with low average chroma. At an average chroma of 0, g is 0.5 and
        // a' = 1.5·a*; at 25, g is about 0.146; as chroma grows, g falls toward 0.
        double g = 0.5 * (1 - Math.Sqrt(Math.Pow(C_ab_average, 7) / (Math.Pow(C_ab_average, 7) + Math.Pow(25, 7))));
        double a_p_1 = (1 + g) * lab1[1];
        double a_p_2 = (1 + g) * lab2[1];
        double C_p_1 = Math.Sqrt(Math.Pow(a_p_1, 2) + Math.Pow(lab1[2], 2));
        double C_p_2 = Math.Sqrt(Math.Pow(a_p_2, 2) + Math.Pow(lab2[2], 2));
        double C_p_1_p_2 = C_p_1 * C_p_2;
        // A zero product means at least one color has zero chroma. In that case the hue difference
        // is forced to 0 below, and the mean hue becomes the plain sum of the two hues.
        bool C_p_is_zero = C_p_1_p_2 == 0;
        // Hue angles are kept in radians within [0, 2π), and a color whose a' and b* are both zero
        // gets hue 0 instead of whatever Atan2 returns.
        double h_p_1 = Math.Atan2(lab1[2], a_p_1);
        if (h_p_1 < 0)
            h_p_1 = h_p_1 + 2 * Math.PI;
        if (Math.Abs(a_p_1) + Math.Abs(lab1[2]) == 0)
            h_p_1 = 0;

        double h_p_2 = Math.Atan2(lab2[2], a_p_2);
        if (h_p_2 < 0)
            h_p_2 = h_p_2 + 2 * Math.PI;
        if (Math.Abs(a_p_2) + Math.Abs(lab2[2]) == 0)
            h_p_2 = 0;

        double delta_L = lab2[0] - lab1[0];
        double delta_C = C_p_2 - C_p_1;

        // The hue difference is wrapped into [-π, π]; for example, hues of 350° and 10° give 10 -
        // 350 = -340°, which becomes +20°.
        double delta_h = h_p_2 - h_p_1;
        if (delta_h > Math.PI)
        {
            delta_h -= 2 * Math.PI;
        }
        else if (delta_h < -Math.PI)
        {
            delta_h += 2 * Math.PI;
        }
        if (C_p_is_zero)
            delta_h = 0;
        // The angular difference is turned into a chroma-weighted distance using the geometric
        // mean of the two chromas.
        double delta_H = 2 * Math.Sqrt(C_p_1_p_2) * Math.Sin(delta_h / 2);

        double L_p_bar = (lab2[0] + lab1[0]) / 2;
        double C_p_bar = (C_p_1 + C_p_2) / 2;
        // When the hues are more than π apart, the plain average points the wrong way, so π is
        // subtracted and the result is wrapped back into [0, 2π). For example, 350° and 10°
        // average to 180°, and subtracting 180° gives 0°.
        double h_p_bar = (h_p_1 + h_p_2) / 2;
        if (Math.Abs(h_p_1 - h_p_2) > Math.PI)
            h_p_bar -= Math.PI;
        if (h_p_bar < 0)
            h_p_bar += 2 * Math.PI;

        if (C_p_is_zero)
            h_p_bar = h_p_2 + h_p_1;

        double L_p_bar_minus_50_squared = Math.Pow(L_p_bar - 50, 2);
        // The weighting functions reuse the graphics ∆E94 constants: 0.015 for lightness and hue,
        // and 0.045 for chroma. S_L equals 1 when the mean L' is 50 and grows on either side.
        double S_L = 1 + DELTA_E94_K2_GRAPHICS * L_p_bar_minus_50_squared / Math.Sqrt(20 + L_p_bar_minus_50_squared);
        double S_C = 1 + DELTA_E94_K1_GRAPHICS * C_p_bar;
        // T is a hue-dependent correction built from four cosine terms, with every angle expressed
        // in radians (π/6 is 30°, π/30 is 6°).
        double T = 1
            - 0.17 * Math.Cos(h_p_bar - Math.PI / 6)
            + 0.24 * Math.Cos(2 * h_p_bar)
            + 0.32 * Math.Cos(3 * h_p_bar + Math.PI / 30)
            - 0.2 * Math.Cos(4 * h_p_bar - 63.0 / 180 * Math.PI);
        double S_H = 1 + DELTA_E94_K2_GRAPHICS * C_p_bar * T;
        // delta_theta peaks at π/6 when the mean hue is 275° and falls off with a 25° width. The
        // mean hue is converted to degrees only for this term.
        double delta_theta = Math.PI / 6 * Math.Exp(-1 * Math.Pow((180 / Math.PI * h_p_bar - 275) / 25, 2));
        // R_c approaches 2 as mean chroma grows; R_t couples the chroma and hue terms and is only
        // significant near that 275° hue.
        double R_c = 2 * Math.Sqrt(Math.Pow(C_p_bar, 7) / (Math.Pow(C_p_bar, 7) + Math.Pow(25, 7)));
        double R_t = -1 * Math.Sin(2 * delta_theta) * R_c;

        // The parametric factors scale the weighting functions, so raising kL, kC or kH shrinks
        // the contribution of that term.
        double k_L = kL * S_L;
        double k_C = kC * S_C;
        double k_H = kH * S_H;

        return Math.Sqrt(Math.Pow(delta_L / k_L, 2) +
            Math.Pow(delta_C / k_C, 2) +
            Math.Pow(delta_H / k_H, 2) +
             R_t * (delta_C / k_C) * (delta_H / k_H)
            );
    }

    // Calculate ∆ECmc distance. Specify lightness and chroma ratios.
    public static double DeltaECmc(double[] lab1, double[] lab2, double l, double c)
    {
        if (lab1 == null || lab2 == null || lab1.Length != 3 || lab2.Length != 3)
        {
            return double.NaN;
        }
        double deltaL = lab1[0] - lab2[0];
        double deltaA = lab1[1] - lab2[1];
        double deltaB = lab1[2] - lab2[2];
        double c1 = Math.Sqrt(lab1[1] * lab1[1] + lab1[2] * lab1[2]);
        double c2 = Math.Sqrt(lab2[1] * lab2[1] + lab2[2] * lab2[2]);
        double deltaC = c1 - c2;
        // As in DeltaE94, deltaH is already the squared hue difference, so the sum below divides
        // it by sH squared without squaring it again.
        double deltaH = deltaA * deltaA + deltaB * deltaB - deltaC * deltaC;
        // Every weight depends only on the first color: its hue h1, kept in [0, 2π), picks the T
        // branch, and its L* and chroma set sL and sC.
        double h1 = Math.Atan2(lab1[2], lab1[1]);
        h1 = (h1 >= 0) ? h1 : h1 + 2 * Math.PI;
        // f rises from 0 for a neutral color toward 1 for saturated ones, so sH blends between sC
        // (f = 0) and sC·t (f = 1).
        double f = Math.Sqrt(Math.Pow(c1, 4) / (Math.Pow(c1, 4) + 1900));
        // Hues from 164° to 345° inclusive use the 0.56 / 0.2 / 168° form, and every other hue
        // uses the 0.36 / 0.4 / 35° form.
        double t = ((h1 >= DegToRad(164) && h1 <= DegToRad(345)) ?
            0.56 + Math.Abs(0.2 * Math.Cos(h1 + DegToRad(168))) :
            0.36 + Math.Abs(0.4 * Math.Cos(h1 + DegToRad(35))));
        // Below L* 16, sL is the constant 0.511; otherwise the rational form applies, e.g. L* = 50
        // gives 2.04875 / 1.8825 ≈ 1.088.
        double sL = (lab1[0] < 16) ? 0.511 : 0.040975 * lab1[0] / (1 + 0.01765 * lab1[0]);
        double sC = 0.0638 * c1 / (1 + 0.0131 * c1) + 0.638;
        double sH = sC * (f * t + 1 - f);
        return Math.Sqrt(
                Math.Pow(deltaL / (l * sL), 2) +
                Math.Pow(deltaC / (c * sC), 2) +
                deltaH / Math.Pow(sH, 2)
            );
    }

    public static double RadToDeg(double rads)
    {
        return rads / Math.PI * 180.0;
    }

    public static double DegToRad(double deg)
    {
        return deg * Math.PI / 180.0;
    }

    /// <summary>
    /// Builds the Bradford adaptation matrix inverse(M)·diag(lmsOut / lmsIn)·M, where M maps XYZ
    /// into the Bradford cone-response space. Multiplying XYZ by the result carries the refIn white
    /// exactly onto the refOut white.
    /// </summary>
    private static double[][] BradfordTransform(double[] refIn, double[] refOut)
    {
        double[][] linear_bfd = new double[3][]
        {
                new double[] { 0.8951, 0.2664, -0.1614 },
                new double[] { -0.7502, 1.7135, 0.0367 },
                new double[] { 0.0389, -0.0685, 1.0296 },
        };
        // Both whites are projected into the response space, and their per-channel ratio becomes
        // the diagonal scale; off-diagonal cells stay 0 from allocation.
        double[] lmsIn = MatrixVectorProduct(linear_bfd, refIn);
        double[] lmsOut = MatrixVectorProduct(linear_bfd, refOut);
        double[][] lmsScale = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            lmsScale[i] = new double[3];
            lmsScale[i][i] = lmsOut[i] / lmsIn[i];
        }
        // When refIn equals refOut, the diagonal is all ones and the whole product is the
        // identity, up to rounding.
        double[][] invertLinearBfd = MatrixInvert3x3(linear_bfd); // inverse lin bfd
        double[][] product1 = MatrixMultiply3x3(invertLinearBfd, lmsScale);
        double[][] xyzAdapt = MatrixMultiply3x3(product1, linear_bfd);
        return xyzAdapt;
    }

    // Used for RgbToXyz and XyzToRgb
    public static double[] AdaptXyz(double[] xyzIn, double[] refIn, double[] refOut)
    {
        if (xyzIn == null || refIn == null || refOut == null || xyzIn.Length != 3 || refIn.Length != 3 || refOut.Length != 3)
        {
            return Array.Empty<double>();
        }
        // The matrix is rebuilt on every call, including the inversion, rather than being cached.
        double[][] xyzAdapt = BradfordTransform(refIn, refOut);
        return MatrixVectorProduct(xyzAdapt, xyzIn);
    }

    public static double[] XyzChromaticity(double[] xyz)
    {
        if (xyz == null || xyz.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Returns only x and y; for example, {1, 1, 1} gives {1/3, 1/3}, while an all-zero XYZ
        // divides 0 by 0 and yields NaN.
        return new[] { xyz[0] / (xyz[0] + xyz[1] + xyz[2]), xyz[1] / (xyz[0] + xyz[1] + xyz[2]) };
    }

    /// <summary>
    /// Derives the linear-RGB-to-XYZ matrix from the (x, y) chromaticities of the three primaries
    /// and the white. Each primary becomes a column with Y = 1, X = x/y and Z = (1 - x - y)/y, and
    /// the white is expanded the same way. Solving for per-primary scales s makes RGB (1, 1, 1) map
    /// to the white with Y = 1.
    /// </summary>
    private static double[][] RgbMatrix(double[] r, double[] g, double[] b, double[] w)
    {
        double[][] m = new double[3][];
        double[][] r_g_b_s = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            m[i] = new double[3];
            r_g_b_s[i] = new double[3];
        }
        r_g_b_s[0][0] = r[0] / r[1];
        r_g_b_s[1][0] = 1.0;
        r_g_b_s[2][0] = (1.0 - r[0] - r[1]) / r[1];
        r_g_b_s[0][1] = g[0] / g[1];
        r_g_b_s[1][1] = 1.0;
        r_g_b_s[2][1] = (1.0 - g[0] - g[1]) / g[1];
        r_g_b_s[0][2] = b[0] / b[1];
        r_g_b_s[1][2] = 1.0;
        r_g_b_s[2][2] = (1.0 - b[0] - b[1]) / b[1];
        double[] w_s = new double[3];
        w_s[0] = w[0] / w[1];
        w_s[1] = 1.0;
        w_s[2] = (1.0 - w[0] - w[1]) / w[1];
        // s solves r_g_b_s · s = w_s, and the loop then multiplies each column k by s[k].
        double[] s = MatrixVectorProduct(MatrixInvert3x3(r_g_b_s), w_s);
        for (int j = 0; j < 3; j++)
        {
            for (int k = 0; k < 3; k++)
            {
                m[j][k] = s[k] * r_g_b_s[j][k];
            }
        }
        return m;
    }

    public static double[] XyzToRgb(double[] xyzIn, double[] refIn, double[] rC, double[] gC, double[] bC, double[] wC)
    {
        if (xyzIn == null || refIn == null || rC == null || gC == null || bC == null || wC == null)
        {
            return Array.Empty<double>();
        }
        if (xyzIn.Length != 3 || refIn.Length != 3 || rC.Length != 2 || gC.Length != 2 || bC.Length != 2 || wC.Length != 2)
        {
            return Array.Empty<double>();
        }
        // The white's chromaticity is expanded to XYZ with Y = 1, the normalization RgbMatrix
        // uses. The input is therefore adapted from refIn to that white before the inverted RGB
        // matrix is applied.
        double[] whiteXyz = new double[3];
        whiteXyz[0] = wC[0] / wC[1];
        whiteXyz[1] = 1.0;
        whiteXyz[2] = (1.0 - wC[0] - wC[1]) / wC[1];
        double[] xyzAdapted = AdaptXyz(xyzIn, refIn, whiteXyz);
        // The result is linear and unclipped, so colors outside the triangle of the given
        // primaries produce components below 0 or above 1.
        return MatrixVectorProduct(MatrixInvert3x3(RgbMatrix(rC, gC, bC, wC)), xyzAdapted);
    }

    public static double[] RgbToXyz(double[] rgbIn, double[] rC, double[] gC, double[] bC, double[] wC, double[] refOut)
    {
        if (rgbIn == null || refOut == null || rC == null || gC == null || bC == null || wC == null)
        {
            return Array.Empty<double>();
        }
        if (rgbIn.Length != 3 || refOut.Length != 3 || rC.Length != 2 || gC.Length != 2 || bC.Length != 2 || wC.Length != 2)
        {
            return Array.Empty<double>();
        }
        // Mirrors XyzToRgb in reverse order: RGB goes to XYZ relative to the device white, and is
        // then adapted from that white to refOut.
        double[] whiteXyz = new double[3];
        whiteXyz[0] = wC[0] / wC[1];
        whiteXyz[1] = 1.0;
        whiteXyz[2] = (1.0 - wC[0] - wC[1]) / wC[1];
        return AdaptXyz(MatrixVectorProduct(RgbMatrix(rC, gC, bC, wC), rgbIn), whiteXyz, refOut);
    }

    public static byte[] XyzToSRgb(double[] xyzIn, double[] refIn)
    {
        if (xyzIn == null || refIn == null || xyzIn.Length != 3 || refIn.Length != 3)
        {
            return Array.Empty<byte>();
        }
        // sRGB primaries as (x, y) pairs; the white's chromaticity is derived from the XYZ of
        // ReferenceWhite.D65_2.
        double[] r = new double[] { 0.64, 0.33 };
        double[] g = new double[] { 0.30, 0.6 };
        double[] b = new double[] { 0.15, 0.06 };
        double[] d65 = XyzChromaticity(ReferenceWhite.D65_2.GetXYZ());
        double[] sRgbTransformed = XyzToRgb(xyzIn, refIn, r, g, b, d65);
        byte[] sRgb = new byte[3];
        for (int i = 0; i < 3; i++)
        {
            // Applies the sRGB encoding curve: slope 12.92 at or below 0.0031308, otherwise
            // 1.055·v^(1/2.4) - 0.055. Negative linear values take the linear branch and are then
            // clamped to 0. For example, linear 0.5 encodes to about 0.7354, and 255 times that
            // rounds to byte 188.
            if (sRgbTransformed[i] > 0.0031308)
            {
                sRgbTransformed[i] = 1.055 * Math.Pow(sRgbTransformed[i], 1 / 2.4) - 0.055;
            }
            else
            {
                sRgbTransformed[i] = 12.92 * sRgbTransformed[i];
            }
            sRgbTransformed[i] = (sRgbTransformed[i] < 0) ? 0
                : (sRgbTransformed[i] > 1) ? 1
                : sRgbTransformed[i];
            sRgb[i] = (byte)Math.Round(255 * sRgbTransformed[i]);
        }
        return sRgb;
    }

    public static string RgbTripletToHexString(byte[] rgb)
    {
        // Unlike the conversions, which return empty arrays, this method throws ArgumentException
        // for null input or input that is not exactly three bytes.
        if (rgb == null || rgb.Length != 3)
        {
            throw new ArgumentException("RGB array must have three entries");
        }
        return "#" + DataUtils.AsHexString(rgb, "");
    }

    public static double[] SRgbToXyz(byte[] sRgb, double[] refOut)
    {
        if (sRgb == null || refOut == null || sRgb.Length != 3 || refOut.Length != 3)
        {
            return Array.Empty<double>();
        }
        double[] r = new double[] { 0.64, 0.33 };
        double[] g = new double[] { 0.30, 0.6 };
        double[] b = new double[] { 0.15, 0.06 };
        double[] d65 = XyzChromaticity(ReferenceWhite.D65_2.GetXYZ());
        double[] rgbTransformed = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // Decodes each byte: divide by 255, then invert the sRGB curve, which is linear at or
            // below 0.04045 and a power of 2.4 above. For example, byte 188 → 0.7373 → about 0.503
            // linear.
            rgbTransformed[i] = sRgb[i] / 255.0;
            if (rgbTransformed[i] > 0.04045)
            {
                rgbTransformed[i] = Math.Pow((rgbTransformed[i] + 0.055) / 1.055, 2.4);
            }
            else
            {
                rgbTransformed[i] = rgbTransformed[i] / 12.92;
            }
        }
        // The linear values go through the sRGB matrix relative to the D65 white and are then
        // Bradford-adapted to refOut.
        return RgbToXyz(rgbTransformed, r, g, b, d65, refOut);
    }

    public static double[] XyzToLuv(double[] xyzIn, double[] xyzRef)
    {
        if (xyzIn == null || xyzRef == null || xyzIn.Length != 3 || xyzRef.Length != 3)
        {
            return Array.Empty<double>();
        }
        // uD/vD and uN/vN are the u', v' chromaticities of the sample and the white, computed as
        // 4X or 9Y over X + 15Y + 3Z. L* uses the same EPS and KAPPA split as L*a*b*.
        double yr = xyzIn[1] / xyzRef[1];
        double uD = 4.0 * xyzIn[0] / (xyzIn[0] + 15.0 * xyzIn[1] + 3.0 * xyzIn[2]);
        double uN = 4.0 * xyzRef[0] / (xyzRef[0] + 15.0 * xyzRef[1] + 3.0 * xyzRef[2]);
        double vD = 9.0 * xyzIn[1] / (xyzIn[0] + 15.0 * xyzIn[1] + 3.0 * xyzIn[2]);
        double vN = 9.0 * xyzRef[1] / (xyzRef[0] + 15.0 * xyzRef[1] + 3.0 * xyzRef[2]);
        double[] L_u_v = new double[3];
        if (yr > EPS)
        {
            L_u_v[0] = 116.0 * Math.Pow(yr, 1.0 / 3.0) - 16.0;
        }
        else
        {
            L_u_v[0] = KAPPA * yr;
        }
        // u* and v* scale the chromaticity offset from the white by 13·L*. Input equal to the
        // white gives L* = 100 and u* = v* = 0, while an all-zero XYZ divides 0 by 0 and gives NaN
        // here.
        L_u_v[1] = 13.0 * L_u_v[0] * (uD - uN);
        L_u_v[2] = 13.0 * L_u_v[0] * (vD - vN);
        return L_u_v;
    }

    public static double[] LuvToXyz(double[] luvIn, double[] xyzRef)
    {
        if (luvIn == null || xyzRef == null || luvIn.Length != 3 || xyzRef.Length != 3)
        {
            return Array.Empty<double>();
        }
        double[] xyz = new double[3];
        double uN = 4.0 * xyzRef[0] / (xyzRef[0] + 15.0 * xyzRef[1] + 3.0 * xyzRef[2]);
        double vN = 9.0 * xyzRef[1] / (xyzRef[0] + 15.0 * xyzRef[1] + 3.0 * xyzRef[2]);
        // Relative Y comes from L* with the same L* > 8 split that LabToXyz uses.
        if (luvIn[0] > 8)
        {
            xyz[1] = Math.Pow((luvIn[0] + 16.0) / 116.0, 3.0);
        }
        else
        {
            xyz[1] = luvIn[0] / KAPPA;
        }

        // X and Z satisfy both Z = aX + b and Z = cX + d, where the first relation comes from u*
        // and the second from v*. Equating the two gives X, and substituting X back gives Z.
        double a = (52.0 * luvIn[0] / (luvIn[1] + 13.0 * luvIn[0] * uN) - 1.0) / 3.0;
        double b = -5.0 * xyz[1];
        double c = -1.0 / 3.0;
        double d = xyz[1] * (39.0 * luvIn[0] / (luvIn[2] + 13.0 * luvIn[0] * vN) - 5.0);
        xyz[0] = (d - b) / (a - c);
        xyz[2] = xyz[0] * a + b;
        return xyz;
    }

    public static double[] LabToLch(double[] labIn)
    {
        if (labIn == null || labIn.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Chroma is the length of the (a*, b*) vector, and hue is its Atan2 angle moved from (-π,
        // π] into [0, 2π) and returned in degrees. For example, {50, 0, -10} gives C = 10 and H =
        // 270.
        double L = labIn[0];
        double C = Math.Sqrt(Math.Pow(labIn[1], 2) + Math.Pow(labIn[2], 2));
        double H = Math.Atan2(labIn[2], labIn[1]);
        H = (H < 0) ? H + 2 * Math.PI :
            (H >= 2 * Math.PI) ? H - 2 * Math.PI :
            H;
        H = RadToDeg(H);
        return new double[] { L, C, H };
    }

    /// <summary>
    /// u* and v* play the roles of a* and b*, because the polar conversion is identical.
    /// </summary>
    public static double[] LuvToLch(double[] LuvIn)
    {
        return LabToLch(LuvIn);
    }

    public static double[] LchToLab(double[] lchIn)
    {
        if (lchIn == null || lchIn.Length != 3)
        {
            return Array.Empty<double>();
        }
        // Reverses LabToLch: the hue is converted from degrees to radians, then the second and
        // third components are C·cos h and C·sin h.
        double rad = DegToRad(lchIn[2]);
        double l = lchIn[0];
        double a = lchIn[1] * Math.Cos(rad);
        double b = lchIn[1] * Math.Sin(rad);
        return new double[] { l, a, b };
    }

    /// <summary>
    /// As with LuvToLch, the same polar conversion serves L*u*v*.
    /// </summary>
    public static double[] LchToLuv(double[] lchIn)
    {
        return LchToLab(lchIn);
    }

    // CMYK functions.

    private static readonly int[][] A2B1_CLUT = ParseIntegerLut(Resources.a2b1_clut);
    /// <summary>
    /// These fields are parsed from resource text during static initialization of the class. The
    /// A2B1 tables feed CmykToXyz, and the B2A1 tables feed XyzToCmyk.
    /// </summary>
    private static readonly int[][] A2B1_InputCurves = ParseIntegerLut(Resources.a2b1_input_curves);
    private static readonly int[][] B2A1_CLUT = ParseIntegerLut(Resources.b2a1_clut);
    private static readonly int[][] B2A1_InputCurves = ParseIntegerLut(Resources.b2a1_input_curves);
    private static readonly int[][] B2A1_OutputCurves = ParseIntegerLut(Resources.b2a1_output_curves);

    /// <summary>
    /// Each line becomes one table row: its first token is skipped as an index, and the remaining
    /// tokens are parsed as integers. Any token that fails to parse makes the whole result an empty
    /// table, and a null or empty resource yields a single zero-length row.
    /// </summary>
    private static int[][] ParseIntegerLut(string inputText)
    {
        inputText = inputText?.Trim() ?? string.Empty;
        string[] lines = inputText.Trim().Split('\n');
        int n = lines.Length;
        if (n == 0)
        {
            return Array.Empty<int[]>();
        }
        int[][] lut = new int[n][];
        for (int i = 0; i < n; i++)
        {
            // Lines are trimmed, so a trailing carriage return is dropped. Tokens must be
            // separated by exactly one space, because two spaces produce an empty token that fails
            // to parse.
            string[] tokens = lines[i].Trim().Split(' ');
            if (tokens.Length == 0)
            {
                return Array.Empty<int[]>();
            }
            // Indices are stored at the front
            int m = tokens.Length - 1;
            lut[i] = new int[m];
            for (int j = 0; j < m; j++)
            {
                if (!int.TryParse(tokens[j + 1], out lut[i][j]))
                {
                    return Array.Empty<int[]>();
                }
            }
        }
        return lut;
    }

    // No-op function to load the resource file and pre-parse the LUTs that hang around.
    // This is so that later when ColorUtils::XyzToCmyk and ColorUtils::CmykToXyz executes,
    // it instantly runs the calculation rather than waiting for the LUTs to be preloaded.
    internal static void LoadLutResources()
    {
        _ = A2B1_CLUT;
        _ = A2B1_InputCurves;
        _ = B2A1_CLUT;
        _ = B2A1_InputCurves;
        _ = B2A1_OutputCurves;
    }

    public static double[] XyzToCmyk(double[] xyzIn, double[] xyzRef, bool bpc, double[][] m, int[][] inputCurves, int[][] clut, int[][] outputCurves)
    {
        // LUT functions assume D50 reference, so we adapt the XYZ function
        double[] kMin = new double[] { 16.0, 0, 0 }; // in CIELAB
        double[] illuminant = new double[] { 0.9642, 1.0, 0.82491 }; // D50 XYZ
        // Input is Bradford-adapted from xyzRef to D50. This overload checks no arguments, and an
        // empty result from AdaptXyz makes the indexing further down throw.
        double[] xyz = AdaptXyz(xyzIn, xyzRef, illuminant);

        // Black point compensation if we need it.
        if (bpc)
        {
            // kVector stays all zeros, so scale = 1 - Y(L* 16) ≈ 0.979 and offset ≈ 0.021. Black
            // XYZ {0, 0, 0} therefore becomes 0.021·D50, which is exactly the L* 16 point.
            double[] kVector = new double[3]; // km @ D50
            double[] kMinXyz = LabToXyz(kMin, illuminant); // kmin @ D50
            double scale = (1 - kMinXyz[1]) / (1 - kVector[1]); // scaling factor
            double offset = 1.0 - scale; // offset factor
            for (int i = 0; i < xyz.Length; i++)
            {
                xyz[i] = xyz[i] * scale + offset * illuminant[i];
            }
        }

        // Now move to L*a*b*
        double[] lab = XyzToLab(xyz, illuminant);
        // to rescale it to 0-255 later, the L* range is 0-100, a* and b* in [-128, 128]
        lab = MatrixVectorProduct(m, lab);
        // Limits
        lab[0] = (lab[0] < 0.0) ? 0.0 : (lab[0] > 100.0) ? 100.0 : lab[0];
        // L* is clamped to [0, 100] and scaled to 0..255. a* and b* are clamped to [-128, 128] and
        // mapped by 255·(v + 128)/256, so 0 becomes 127.5 and 128 becomes 255.
        lab[0] = 255 * lab[0] / 100.0;
        lab[1] = (lab[1] < -128) ? -128 : (lab[1] > 128) ? 128 : lab[1];
        lab[1] = 255 * (lab[1] + 128.0) / 256.0;
        lab[2] = (lab[2] < -128) ? -128 : (lab[2] > 128) ? 128 : lab[2];
        lab[2] = 255 * (lab[2] + 128.0) / 256.0;
        // Use indices from input curve.

        for (int i = 0; i < lab.Length; i++)
        {
            // Each channel is linearly interpolated between the two neighbouring input-curve rows,
            // reading column i for channel i. For example, 127.5 blends rows 127 and 128 half and
            // half, and an exact integer reads one row with a remainder of 0.
            int indexFirst = (int)Math.Floor(lab[i]);
            int indexSecond = (int)Math.Ceiling(lab[i]);
            double indexRemainder = lab[i] - indexFirst;
            lab[i] = inputCurves[indexFirst][i] * (1.0 - indexRemainder) + inputCurves[indexSecond][i] * indexRemainder;
            // The curve value is rescaled so that 255 lands on grid index 32, the last of the 33
            // points per axis.
            lab[i] = 32 * lab[i] / 255.0; // spacing
        }

        // Lookup values in 33x33x33 LUT cube.
        // We need to use the 8 coordinates that are nearby the L*, a*, and b* indices we
        // needed from the input curves above. That'll be 8 lattice points total:

        // X0Y0Z0 X1Y0Z0
        // X0Y1Z0 X1Y1Z0
        // X0Y0Z1 X1Y0Z1
        // X0Y1Z1 X1Y1Z1

        // Lower ones:
        int Xi0 = (int)Math.Floor(lab[0]);
        int Yi0 = (int)Math.Floor(lab[1]);
        int Zi0 = (int)Math.Floor(lab[2]);
        // Higher ones:
        int Xi1 = (int)Math.Ceiling(lab[0]);
        int Yi1 = (int)Math.Ceiling(lab[1]);
        int Zi1 = (int)Math.Ceiling(lab[2]);
        // Offsets
        double remX = lab[0] - Xi0;
        double remY = lab[1] - Yi0;
        double remZ = lab[2] - Zi0;
        // Index locations for each value.
        int X0Y0Z0 = I3DTo1D(Xi0, Yi0, Zi0, 33, 33, 33);
        int X1Y0Z0 = I3DTo1D(Xi1, Yi0, Zi0, 33, 33, 33);
        int X0Y1Z0 = I3DTo1D(Xi0, Yi1, Zi0, 33, 33, 33);
        int X1Y1Z0 = I3DTo1D(Xi1, Yi1, Zi0, 33, 33, 33);
        int X0Y0Z1 = I3DTo1D(Xi0, Yi0, Zi1, 33, 33, 33);
        int X1Y0Z1 = I3DTo1D(Xi1, Yi0, Zi1, 33, 33, 33);
        int X0Y1Z1 = I3DTo1D(Xi0, Yi1, Zi1, 33, 33, 33);
        int X1Y1Z1 = I3DTo1D(Xi1, Yi1, Zi1, 33, 33, 33);

        // Trilinear interpolation for each of the four output channels: four blends along X, then
        // two along Y, then one along Z, reading the eight cube corners found above.
        double[] outputCmyk = new double[4];
        for (int i = 0; i < outputCmyk.Length; i++)
        {
            double valueY0Z0 = clut[X0Y0Z0][i] * (1.0 - remX) + clut[X1Y0Z0][i] * remX;
            double valueY1Z0 = clut[X0Y1Z0][i] * (1.0 - remX) + clut[X1Y1Z0][i] * remX;
            double valueY0Z1 = clut[X0Y0Z1][i] * (1.0 - remX) + clut[X1Y0Z1][i] * remX;
            double valueY1Z1 = clut[X0Y1Z1][i] * (1.0 - remX) + clut[X1Y1Z1][i] * remX;

            double valueZ0 = valueY0Z0 * (1.0 - remY) + valueY1Z0 * remY;
            double valueZ1 = valueY0Z1 * (1.0 - remY) + valueY1Z1 * remY;

            outputCmyk[i] = valueZ0 * (1.0 - remZ) + valueZ1 * remZ;
        }

        // Use output curves to return to actual values.
        for (int i = 0; i < outputCmyk.Length; i++)
        {
            // The interpolated table value is looked up in the output curves the same way, then
            // divided by 255, so a curve value of 255 becomes 1.0.
            int indexFirst = (int)Math.Floor(outputCmyk[i]);
            int indexSecond = (int)Math.Ceiling(outputCmyk[i]);
            double indexRemainder = outputCmyk[i] - indexFirst;
            outputCmyk[i] = outputCurves[indexFirst][i] * (1.0 - indexRemainder)
                + outputCurves[indexSecond][i] * indexRemainder;
            outputCmyk[i] = outputCmyk[i] / 255.0;
        }

        return outputCmyk;
    }

    public static double[] XyzToCmyk(double[] xyzIn, double[] xyzRef, bool bpc)
    {
        // With the identity matrix, L*a*b* reaches quantization unchanged; this overload uses the
        // B2A1 curves and table.
        double[][] identityMatrix = new double[][]
        {
                new double[] { 1.0, 0.0, 0.0 },
                new double[] { 0.0, 1.0, 0.0 },
                new double[] { 0.0, 0.0, 1.0 },
        };
        return XyzToCmyk(xyzIn, xyzRef, bpc, identityMatrix, B2A1_InputCurves, B2A1_CLUT, B2A1_OutputCurves);
    }

    public static double[] CmykToXyz(double[] cmykIn, double[] refOut, bool bpc, double[][] m, int[][] input, int[][] clut, int[][] output)
    {
        // LUT functions assume D50 reference, so we adapt the XYZ function
        double[] kMin = new double[] { 16.0, 0, 0 }; // in CIELAB
        double[] illuminant = new double[] { 0.9642, 1.0, 0.82491 }; // D50 XYZ
        double[] cmyk = new double[4];
        for (int i = 0; i < cmyk.Length; i++)
        {
            // CMYK values in [0, 1] are scaled to the 8-bit input curve range.
            cmyk[i] = 255 * cmykIn[i];
            int indexFirst = (int)Math.Floor(cmyk[i]);
            int indexSecond = (int)Math.Ceiling(cmyk[i]);
            double indexRemainder = cmyk[i] - indexFirst;
            cmyk[i] = input[indexFirst][i] * (1.0 - indexRemainder) + input[indexSecond][i] * indexRemainder;
            // Curve output is treated as 16-bit and mapped onto 0..8, the grid coordinate for the
            // 9 points per axis; for example, 32767.5 maps to 4.0.
            cmyk[i] = 8.0 * cmyk[i] / 65535.0;
        }

        // The LUT has 9 ^ 4 grid points, so it needs a 4D indexing function.
        // Lower ones:
        int Ci0 = (int)Math.Floor(cmyk[0]);
        int Mi0 = (int)Math.Floor(cmyk[1]);
        int Yi0 = (int)Math.Floor(cmyk[2]);
        int Ki0 = (int)Math.Floor(cmyk[3]);
        // Higher ones:
        int Ci1 = (int)Math.Ceiling(cmyk[0]);
        int Mi1 = (int)Math.Ceiling(cmyk[1]);
        int Yi1 = (int)Math.Ceiling(cmyk[2]);
        int Ki1 = (int)Math.Ceiling(cmyk[3]);
        // Offsets
        double remC = cmyk[0] - Ci0;
        double remM = cmyk[1] - Mi0;
        double remY = cmyk[2] - Yi0;
        double remK = cmyk[3] - Ki0;
        // Index locations for each value.
        int C0M0Y0K0 = I4DTo1D(Ci0, Mi0, Yi0, Ki0, 9, 9, 9, 9);
        int C1M0Y0K0 = I4DTo1D(Ci1, Mi0, Yi0, Ki0, 9, 9, 9, 9);
        int C0M1Y0K0 = I4DTo1D(Ci0, Mi1, Yi0, Ki0, 9, 9, 9, 9);
        int C1M1Y0K0 = I4DTo1D(Ci1, Mi1, Yi0, Ki0, 9, 9, 9, 9);
        int C0M0Y1K0 = I4DTo1D(Ci0, Mi0, Yi1, Ki0, 9, 9, 9, 9);
        int C1M0Y1K0 = I4DTo1D(Ci1, Mi0, Yi1, Ki0, 9, 9, 9, 9);
        int C0M1Y1K0 = I4DTo1D(Ci0, Mi1, Yi1, Ki0, 9, 9, 9, 9);
        int C1M1Y1K0 = I4DTo1D(Ci1, Mi1, Yi1, Ki0, 9, 9, 9, 9);
        int C0M0Y0K1 = I4DTo1D(Ci0, Mi0, Yi0, Ki1, 9, 9, 9, 9);
        int C1M0Y0K1 = I4DTo1D(Ci1, Mi0, Yi0, Ki1, 9, 9, 9, 9);
        int C0M1Y0K1 = I4DTo1D(Ci0, Mi1, Yi0, Ki1, 9, 9, 9, 9);
        int C1M1Y0K1 = I4DTo1D(Ci1, Mi1, Yi0, Ki1, 9, 9, 9, 9);
        int C0M0Y1K1 = I4DTo1D(Ci0, Mi0, Yi1, Ki1, 9, 9, 9, 9);
        int C1M0Y1K1 = I4DTo1D(Ci1, Mi0, Yi1, Ki1, 9, 9, 9, 9);
        int C0M1Y1K1 = I4DTo1D(Ci0, Mi1, Yi1, Ki1, 9, 9, 9, 9);
        int C1M1Y1K1 = I4DTo1D(Ci1, Mi1, Yi1, Ki1, 9, 9, 9, 9);

        // Four-dimensional interpolation for each of the three output components: eight blends
        // along C, four along M, two along Y and one along K.
        double[] lab = new double[3];
        for (int i = 0; i < lab.Length; i++)
        {
            double zeroY0K0Value = clut[C0M0Y0K0][i] * (1.0 - remC) + clut[C1M0Y0K0][i] * remC;
            double oneY0K0Value = clut[C0M1Y0K0][i] * (1.0 - remC) + clut[C1M1Y0K0][i] * remC;
            double zeroY1K0Value = clut[C0M0Y1K0][i] * (1.0 - remC) + clut[C1M0Y1K0][i] * remC;
            double oneY1K0Value = clut[C0M1Y1K0][i] * (1.0 - remC) + clut[C1M1Y1K0][i] * remC;
            double zeroY0K1Value = clut[C0M0Y0K1][i] * (1.0 - remC) + clut[C1M0Y0K1][i] * remC;
            double oneY0K1Value = clut[C0M1Y0K1][i] * (1.0 - remC) + clut[C1M1Y0K1][i] * remC;
            double zeroY1K1Value = clut[C0M0Y1K1][i] * (1.0 - remC) + clut[C1M0Y1K1][i] * remC;
            double oneY1K1Value = clut[C0M1Y1K1][i] * (1.0 - remC) + clut[C1M1Y1K1][i] * remC;
            double zeroYValue = zeroY0K0Value * (1.0 - remM) + oneY0K0Value * remM;
            double oneYValue = zeroY1K0Value * (1.0 - remM) + oneY1K0Value * remM;
            double zeroYValue1K = zeroY0K1Value * (1.0 - remM) + oneY0K1Value * remM;
            double oneYValue1K = zeroY1K1Value * (1.0 - remM) + oneY1K1Value * remM;
            double zeroKValue = zeroYValue * (1.0 - remY) + oneYValue * remY;
            double oneKValue = zeroYValue1K * (1.0 - remY) + oneYValue1K * remY;
            lab[i] = zeroKValue * (1.0 - remK) + oneKValue * remK;
        }

        // Table values are 16-bit encodings: L* = 100·v/65535, and a* or b* = 256·v/65535 - 128,
        // so v = 65535 gives L* 100 and a* 128.
        lab[0] = 100.0 * lab[0] / 65535.0;
        lab[1] = 256.0 * lab[1] / 65535.0 - 128.0;
        lab[2] = 256.0 * lab[2] / 65535.0 - 128.0;

        double[] xyzConverted = LabToXyz(lab, illuminant);

        // Black point compensation if we need it.
        if (bpc)
        {
            double[] kVector = new double[3]; // km @ D50
            double[] kMinXyz = LabToXyz(kMin, illuminant); // kmin @ D50
            // The scale and offset are the inverse of those in XyzToCmyk, so the L* 16 point
            // returns to black: 0.021·white·(1/0.979) + (1 - 1/0.979)·white = 0.
            double scale = (1 - kVector[1]) / (1 - kMinXyz[1]); // scaling factor
            double offset = 1.0 - scale; // offset factor
            for (int i = 0; i < xyzConverted.Length; i++)
            {
                xyzConverted[i] = xyzConverted[i] * scale + offset * illuminant[i];
            }
        }

        // Adaptation from the D50 connection space to refOut is the last step.
        return AdaptXyz(xyzConverted, illuminant, refOut);
    }

    public static double[] CmykToXyz(double[] cmykIn, double[] refOut, bool bpc)
    {
        // The default path uses the A2B1 input curves and table.
        return CmykToXyz(cmykIn, refOut, bpc, Array.Empty<double[]>(), A2B1_InputCurves, A2B1_CLUT, Array.Empty<int[]>());
    }

    // Tristimulus values are computed by multiplying the reflectance at each 10 nm
    // increment with the matching entry of the weighting table and summing up.
    public static double[] Spectral10ToXyz(int[] lambda, float[] reflectance, ReferenceWhite reference)
    {
        SpectralWeightTableXyz weightTableXyz = reference.GetSpectralWeightTable10();
        // offset aligns the measurement list with the weight table. If lambda[0] lies two
        // intervals above MIN_LAMBDA, offset is -2 and table entries 0 and 1 both clamp to
        // reflectance[0]. Only lambda[0] and lambda.Length are read, and reflectance is indexed at
        // the same positions.
        int offset = (SpectralWeightTableXyz.MIN_LAMBDA - lambda[0]) / SpectralWeightTableXyz.LAMBDA_INTERVAL;
        double[] xyzOut = new double[3];
        // The weighting table has 43 entries starting at 360 nm
        for (int i = 0; i < SpectralWeightTableXyz.COUNT; i++)
        {
            // Clamp to the available measurement range
            int index = i + offset < 0 ? 0
                : i + offset > lambda.Length - 1 ? lambda.Length - 1
                : i + offset;
            // Entries beyond the last measurement reuse reflectance[lambda.Length - 1], so a short
            // list extends its end values across the table.
            xyzOut[0] += weightTableXyz.WX[i] * reflectance[index];
            xyzOut[1] += weightTableXyz.WY[i] * reflectance[index];
            xyzOut[2] += weightTableXyz.WZ[i] * reflectance[index];
        }
        // Normalize out to a reflectance range of [0.0, 1.0]
        for (int i = 0; i < xyzOut.Length; i++)
        {
            xyzOut[i] = xyzOut[i] / 100.0;
        }
        return xyzOut;
    }

    public static double[] Spectral10ToXyz(int[] lambda, float[] reflectance, Illuminant illuminant, Observer observer)
    {
        ReferenceWhite reference = illuminant.Select(observer);
        return Spectral10ToXyz(lambda, reflectance, reference);
    }

    // The weight table used for density computation contains the weights in a 3 x 44 dimension
    // table for each color channel as well as the visual response, hence WV. Check SpectralWeightTableDensity.
    public static double[] Spectral10ToDensity(int[] lambda, float[] reflectance, DensityStatus status)
    {
        SpectralWeightTableDensity weightTableDensity = status.GetSpectralWeightTable10();
        // Aligns the same way as Spectral10ToXyz, but with a fixed 340 nm start, a 10 nm step and
        // 44 weights.
        int offset = (340 - lambda[0]) / 10;
        double[] densitiesOut = new double[4];
        for (int i = 0; i < 44; i++)
        {
            int index = i + offset < 0 ? 0
                : i + offset > lambda.Length - 1 ? lambda.Length - 1
                : i + offset;
            densitiesOut[0] += weightTableDensity.WR[i] * reflectance[index];
            densitiesOut[1] += weightTableDensity.WG[i] * reflectance[index];
            densitiesOut[2] += weightTableDensity.WB[i] * reflectance[index];
            // The red, green and blue weights come from the status's table, while the visual
            // weights WV are a static table shared by every status.
            densitiesOut[3] += SpectralWeightTableDensity.WV[i] * reflectance[index];
        }
        for (int i = 0; i < densitiesOut.Length; i++)
        {
            // After dividing by 100, a weighted reflectance of 0.1 gives density 1.0, 0.01 gives
            // 2.0, and 0 gives positive infinity.
            densitiesOut[i] = densitiesOut[i] / 100.0;
            // Density is the negative logarithm of the weighted reflectance.
            densitiesOut[i] = -1.0 * Math.Log10(densitiesOut[i]);
        }
        return densitiesOut;
    }
}
