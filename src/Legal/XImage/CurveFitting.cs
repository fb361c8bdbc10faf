using PelbeRo;

namespace Legal.XImage
{
    /// <summary>
    /// Polynomial surface fit used by DreamPhotography; the fit itself lives in ImageCleaner.
    /// </summary>
    public static class CurveFitting
    {
        public static void hpir2(double[] x, double[] y, double[,] z, int n, int m, out double[,] a, ref int p, ref int q, out double[] dt)
        {
            ImageCleaner.fit1(x, y, z, n, m, out a, ref p, ref q, out dt);
        }

        public static double nbply(double[,] alpha, int m, int n, double x, double y)
        {
            return ImageCleaner.Polynomial(alpha, m, n, x, y);
        }
    }
}
