using System;

namespace Beltelor.Core.Calibration
{
    /// <summary>Least-squares line y = Slope·x + Intercept with its residuals.</summary>
    public class AffineFit
    {
        public double Slope;
        public double Intercept;
        public double ResidualRms;
        public double ResidualMax;
        public int SampleCount;

        /// <summary>
        /// Fits y against x. When x has no spread the slope cannot be measured: it is reported
        /// as 0 (a flat line through the mean), so a gain check fails instead of passing on NaN.
        /// </summary>
        public static AffineFit Fit(double[] x, double[] y)
        {
            if (x.Length != y.Length)
                throw new ArgumentException("x and y must have the same length.");
            int n = x.Length;
            var fit = new AffineFit { SampleCount = n };
            // An empty input returns zero slope, intercept and residuals with SampleCount 0, so
            // the residual loop never divides by n = 0.
            if (n == 0) return fit;

            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
            mx /= n; my /= n;

            double sxx = 0, sxy = 0;
            for (int i = 0; i < n; i++)
            {
                sxx += (x[i] - mx) * (x[i] - mx);
                sxy += (x[i] - mx) * (y[i] - my);
            }
            // The 1e-12 floor treats x with no spread as flat. For example, x = {2, 2, 2} with y =
            // {1, 3, 5} gives slope 0 and intercept 3, the mean of y.
            fit.Slope = sxx > 1e-12 ? sxy / sxx : 0.0;
            fit.Intercept = my - fit.Slope * mx;

            double sum2 = 0;
            for (int i = 0; i < n; i++)
            {
                double r = Math.Abs(y[i] - (fit.Slope * x[i] + fit.Intercept));
                sum2 += r * r;
                if (r > fit.ResidualMax) fit.ResidualMax = r;
            }
            fit.ResidualRms = Math.Sqrt(sum2 / n);
            return fit;
        }
    }
}
