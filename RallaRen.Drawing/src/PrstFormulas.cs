/*
 * Static formula functions, each taking a value v and two parameters P1 and P2 and returning a
 * double. Every function keeps the same three-argument shape and ignores the arguments it does not
 * need. Angle inputs and outputs are in 60000ths of a degree, converted through DrawingUtil.
 */
using System;


namespace RallaRen
{
    class PrstFormulas
    {
        public static double vmlval(double v, double P1, double P2) => v;
        public static double vmlsum(double v, double P1, double P2) => v + P1 - P2;
        public static double vmlproduct(double v, double P1, double P2)
        {
            // A zero divisor returns 0 instead of dividing.
            if(P2 == 0)
                return 0;

            return v * P1 / P2;
        }

        public static double vmlmid(double v, double P1, double P2) => (v + P1) / 2.0;
        public static double vmlabs(double v, double P1, double P2) => System.Math.Abs(v);
        public static double vmlmin(double v, double P1, double P2) => System.Math.Min(v, P1);
        public static double vmlmax(double v, double P1, double P2) => System.Math.Max(v, P1);
        public static double vmlif(double v, double P1, double P2)
        {
            // Only a strictly positive v selects P1; zero and negative values select P2.
            if(v > 0)
            {
                return P1;
            }

            return P2;
        }

        public static double vmlmod(double v, double P1, double P2) => System.Math.Sqrt(v * v + P1 * P1 + P2 * P2);
        /// <summary>
        /// The result is in 60000ths of a degree: atan2(1, 0) is 90 degrees, which gives 5400000.
        /// </summary>
        public static double vmlatan2(double v, double P1, double P2) => DrawingUtil.OOST_DegreesToAngle(DrawingUtil.RadianToDegree(System.Math.Atan2(P1, v)));
        public static double vmlsin(double v, double P1, double P2)
        {
            // P1 is in 60000ths of a degree and is cut to a whole number first; P1 = 5400000 is 90
            // degrees, so the result is v.
            double P1Radian = DrawingUtil.DegreesToRadian(DrawingUtil.OOST_AngleToDegrees((long) P1));

            return v * System.Math.Sin(P1Radian);
        }

        public static double vmlcos(double v, double P1, double P2)
        {
            double P1Radian = DrawingUtil.DegreesToRadian(DrawingUtil.OOST_AngleToDegrees((long) P1));
            
            return v * System.Math.Cos(P1Radian);
        }

        /// <summary>
        /// The angle from atan2 stays in radians here and is used directly, with no unit
        /// conversion.
        /// </summary>
        public static double vmlcosatan2(double v, double P1, double P2) => v * System.Math.Cos(System.Math.Atan2(P2, P1));
        public static double vmlsinatan2(double v, double P1, double P2) => v * System.Math.Sin(System.Math.Atan2(P2, P1));
        public static double vmlsqrt(double v, double P1, double P2) => System.Math.Sqrt(v);
        public static double vmlellipse(double v, double P1, double P2)
        {
            // Example: v = 3, P1 = 5, P2 = 10 gives 10 * sqrt(1 - 0.36) = 8.
            if (P1 == 0)
                return 0;

            return P2 * System.Math.Sqrt(1 - (v / P1) * (v / P1));
        }
    
        public static double vmtan(double v, double P1, double P2)
        {

            double P1Radian = DrawingUtil.DegreesToRadian(DrawingUtil.OOST_AngleToDegrees((long)P1));

            return v * System.Math.Tan(P1Radian);
        }

        public static double addDiv(double v, double P1, double P2)
        {
            return (v + P1) / P2;
        }

        public static double pin(double v, double P1, double P2)
        {

            // Example: v = 0, P1 = 5, P2 = 10 returns 5; P1 = 12 returns 10; P1 = -3 returns 0.
            if(P1 < v)
                return v;

            if( P1 > P2)
                return P2;

            return P1;
        }

    }
}
