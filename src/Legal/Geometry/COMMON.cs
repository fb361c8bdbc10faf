/*
 * Holds public static, non-readonly numeric values: a large ceiling and two small tolerances.
 */
namespace Legal.Geometry
{
    public static class COMMON
    {
        //值的最大化
        public static double MAXIUM = 1.0e16;

        #region 测试比较内部的度量精密
        public static double EPSILON = 1.0e-16;
        #endregion
        public static double EPSILON_XYZ = 1.0e-5;
    }
}
