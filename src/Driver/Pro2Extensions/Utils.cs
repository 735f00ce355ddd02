/*
 * Battery and calibration helpers. Battery samples from a buffer are unscaled, averaged and mapped
 * onto 10% steps. Temperature compensation and coefficient calibration are applied to a pair of
 * arrays: spectrum first, calibration second.
 */
using System;

namespace NordeLix.Driver.Pro2Extensions {
    internal static class Utils {
        #region Battery
        // over 95%
        private const int ADC_CHARGE_95 = 1863;
        // over 85%
        private const int ADC_CHARGE_85 = 1813;
        // over 75%
        private const int ADC_CHARGE_75 = 1775;
        // over 65%
        private const int ADC_CHARGE_65 = 1750;
        // over 55%
        private const int ADC_CHARGE_55 = 1725;
        // over 45%
        private const int ADC_CHARGE_45 = 1713;
        // over 35%
        private const int ADC_CHARGE_35 = 1700;
        // over 25%
        private const int ADC_CHARGE_25 = 1688;
        // over 15%
        private const int ADC_CHARGE_15 = 1663;
        // over 5%
        private const int ADC_CHARGE_5 = 1588;
        // 0%
        private const int ADC_CHARGE_0 = 1500;

        /// <summary>
        /// Undoes a linear scaling: for example, a scaled 90 gives 5*90+1410 = 1860 ADC counts.
        /// </summary>
        private static int ReverseBatteryScaling(this int scaled) {
            return (5 * scaled) + 1410;
        }

        /// <summary>
        /// Checks thresholds from high to low with strict greater-than, so a value equal to a
        /// threshold falls into the band below. For example, 1860 is above 1813 and returns 90,
        /// while exactly 1863 also returns 90, not 100.
        /// </summary>
        private static int BatteryStateLookup(int rawValue) {
            if (rawValue > ADC_CHARGE_95) {
                return 100;
            }
            if (rawValue > ADC_CHARGE_85) {
                return 90;
            }
            if (rawValue > ADC_CHARGE_75) {
                return 80;
            }
            if (rawValue > ADC_CHARGE_65) {
                return 70;
            }
            if (rawValue > ADC_CHARGE_55) {
                return 60;
            }
            if (rawValue > ADC_CHARGE_45) {
                return 50;
            }
            if (rawValue > ADC_CHARGE_35) {
                return 40;
            }
            if (rawValue > ADC_CHARGE_25) {
                return 30;
            }
            if (rawValue > ADC_CHARGE_15) {
                return 20;
            }
            if (rawValue > ADC_CHARGE_5) {
                return 10;
            }
            return 0;
        }

        /// <summary>
        /// An empty buffer reports 0%. Otherwise each sample is unscaled and the sum is divided by
        /// the count with integer division. For example, samples 90 and 91 unscale to 1860 and
        /// 1865, average to 1862 and map to 90.
        /// </summary>
        internal static int GetBatteryState(this ConcurrentCircularBuffer<int> queue) {
            if (queue.Count == 0) {
                return 0;
            }
            int sum = 0;
            int count = queue.Count;
            foreach (int value in queue.Items) {
                sum += ReverseBatteryScaling(value);
            }
            sum /= count;
            return BatteryStateLookup(sum);
        }
        #endregion Battery

        #region Calibration
        /// <summary>
        /// Item1 is paired with the first coefficient set and Item2 with the second. When a
        /// temperature marker is present, the result is a new tuple that holds the same input
        /// arrays, not copies of them.
        /// </summary>
        internal static Tuple<int[], int[]> ApplyTemperatureCompensation(
            this Tuple<int[], int[]> raw,
            int tScan,
            int tRef,
            Tuple<TemperatureCoefficients, TemperatureCoefficients> tCoeff) {
            // No calibration data available yet
            if (tScan == short.MinValue || tRef == short.MinValue) {
                return new Tuple<int[], int[]>(raw.Item1, raw.Item2);
            }
            var spectrum = tCoeff.Item1.ApplyToRaw(raw.Item1, tScan, tRef);
            var calibration = tCoeff.Item2.ApplyToRaw(raw.Item2, tScan, tRef);
            return new Tuple<int[], int[]>(spectrum, calibration);
        }

        /// <summary>
        /// Each half of the tuple is paired with its own coefficient set. An empty result is replaced
        /// by the error array, so the measurement always carries values.
        /// </summary>
        internal static Tuple<double[], double[]> ApplyCalibration(
            this Tuple<int[], int[]> raw,
            Tuple<CalibrationCoefficients, CalibrationCoefficients> cCoeff) {
            double[] OrError(double[] cal) => cal.Length == 0 ? CalibrationCoefficients.ERROR_ARRAY : cal;
            return new Tuple<double[], double[]>(OrError(cCoeff.Item1.ApplyToRaw(raw.Item1)), OrError(cCoeff.Item2.ApplyToRaw(raw.Item2)));
        }
        #endregion Calibration
    }
}
