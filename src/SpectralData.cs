using System;

namespace NordeLix
{
  /// <summary>
  /// Spectral readings with their wavelengths; interpolates between them with a natural cubic
  /// spline whose coefficients are built on first use.
  /// </summary>
  public class SpectralData : ISpectralData
  {
    private readonly int[] _Lambda;
    private readonly float[] _Value;
    private readonly ScanMode _Mode;     
    private float[] Gamma;
    private float[] KappaT;
    private float[] M;

    public SpectralData(int[] lambda, float[] value, ScanMode mode = ScanMode.M2)
    {
      _Lambda = lambda;
      _Value = value;
      _Mode = mode;      
    }

    /// <summary>
    /// Wavelength values
    /// </summary>
    public int[] Lambda { get => _Lambda ?? Array.Empty<int>(); }
    /// <summary>
    /// Interval of wavelengths
    /// </summary>
    public int Interval { get => Lambda.Length >= 2 ? Lambda[1] - Lambda[0] : -1; }
    /// <summary>
    /// Values of data
    /// </summary>
    public float[] Value { get => _Value ?? Array.Empty<float>(); }
    /// <summary>
    /// Scan mode used when measuring data
    /// </summary>
    public ScanMode Mode { get => _Mode; }    

    /// <summary>
    /// Interpolates for given lambda value, the spectral data
    /// </summary>
    /// <param name="lT">Lambda to lookup value for</param>
    /// <returns>Interpolated value</returns>
    public float Interpolate(float lT)
    {
      // Fewer than two points or mismatched lengths give NaN rather than an exception.
      if (Value.Length < 2)
        return float.NaN;
      if (Value.Length != Lambda.Length)
        return float.NaN;
      // Coefficients are computed once and reused on later calls.
      if (M == null || KappaT == null || Gamma == null)
        EvaluateSplines();
      int i = 0;
      // Picks the last knot not above lT among all but the final knot, so wavelengths below the
      // range use the first segment and those above use the last one, extrapolating the cubic.
      for (int ii = 0; ii < Lambda.Length - 1; ii++)
      {
        if (Lambda[ii] <= lT)
          i = ii;
      }
      float Hi = lT - Lambda[i];
      // Cubic on the chosen segment: value + M*h + KappaT/2*h^2 + Gamma*h^3/6, where KappaT is the
      // second derivative at the left knot and Gamma the segment's constant third derivative.
      return Value[i] + (M[i] * Hi) + ((KappaT[i] / 2f) * (float)Math.Pow(Hi, 2))
        + (Gamma[i] * (float)Math.Pow(Hi, 3)) / 6;
    }

    /// <summary>
    /// Convert object to ColorData, using given reference type and color type
    /// </summary>
    /// <param name="reference">Reference type</param>
    /// <param name="type">Color type</param>
    /// <returns>Color data object with current data, reference and color type</returns>
    public IColorData ToColorData(ReferenceWhite reference = ReferenceWhite.D50_2, ColorType type = ColorType.CIEXYZ) 
      => new ColorData(ColorUtils.Spectral10ToXyz(Lambda, Value, reference), reference, Mode).ConvertTo(type);

    private void EvaluateSplines()
    {
      if (Value.Length < 2)
        return;
      if (Value.Length != Lambda.Length)
        return;
      int n = Value.Length - 1;
      float[] H = new float[n];
      float[] A = new float[n - 1];
      float[] B = new float[n - 1];
      float[] U = new float[n - 1];
      float[] V = new float[n - 1];
      float[] Q = new float[n - 1];
      float[] KappaT = new float[n + 1];
      float[] Gamma = new float[n];
      float[] M = new float[n];

      Array.Clear(H, 0, H.Length);
      Array.Clear(A, 0, A.Length);
      Array.Clear(B, 0, B.Length);
      Array.Clear(U, 0, U.Length);
      Array.Clear(V, 0, V.Length);
      Array.Clear(Q, 0, Q.Length);
      Array.Clear(KappaT, 0, KappaT.Length);
      Array.Clear(Gamma, 0, Gamma.Length);
      Array.Clear(M, 0, M.Length);

      // Setup Equation Matrix
      for (int i = 0; i < n; i++)
        H[i] = Lambda[i + 1] - Lambda[i];
      for (int i = 0; i < n - 1; i++)
      {
        B[i] = 2 * H[i] + 2 * H[i + 1];
        U[i] = i < n - 1 ? H[i + 1] : 0;
        A[i] = i > 0 ? H[i] : 0;
        // With values 0, 1, 0 at spacing 10: V = 6*((0-1)/10 - (1-0)/10) = -1.2, B = 40, so
        // KappaT[1] = -0.03.
        V[i] = 6 * ((Value[i + 2] - Value[i + 1]) / H[i + 1] - (Value[i + 1] - Value[i]) / H[i]);
      }
      // Forward elimination of the tridiagonal system; back substitution follows.
      for (int i = 1; i < n - 1; i++)
      {
        Q[i] = A[i] / B[i - 1];
        B[i] -= Q[i] * U[i - 1];
        V[i] -= Q[i] * V[i - 1];
      }
      // Solve Tridiagonal System
      KappaT[0] = 0;
      // Natural spline: second derivative is zero at both end knots.
      KappaT[n] = 0;
      if (n >= 2)
        KappaT[n - 1] = V[n - 2] / B[n - 2];
      for (int i = n - 2; i > 0; i--)
        KappaT[i] = (V[i - 1] - U[i - 1] * KappaT[i + 1]) / B[i - 1];

      // Calculate Spline Coefficients
      for (int i = 0; i < n; i++)
      {
        M[i] = ((Value[i + 1] - Value[i]) / H[i]) - (H[i] * (KappaT[i + 1] + 2 * KappaT[i])) / 6;
        Gamma[i] = (KappaT[i + 1] - KappaT[i]) / H[i];
      }
      // Fields are set only after every array is filled, so the null check in Interpolate sees a
      // complete set.
      this.KappaT = KappaT;
      this.Gamma = Gamma;
      this.M = M;
    }    
  }
}
