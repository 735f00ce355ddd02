/*
 * Holds X, Y and Z weighting arrays for wavelengths 360 to 780 in steps of 10, which gives (780 −
 * 360) / 10 + 1 = 43 entries.
 */
namespace NordeLix
{
    internal class SpectralWeightTableXyz
    {
        public const int MIN_LAMBDA = 360;
        public const int MAX_LAMBDA = 780;

        public const int LAMBDA_INTERVAL = 10;

        public const int COUNT = 43;

        internal SpectralWeightTableXyz(double[] wx, double[] wy, double[] wz)
        {
            WX = wx;
            WY = wy;
            WZ = wz;
        }

        public double[] WX;

        public double[] WY;

        public double[] WZ;
    }
}
