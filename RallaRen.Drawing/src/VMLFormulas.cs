/*
 * Static evaluators for VML formula operations, each taking a value v and two parameters P1 and P2
 * and returning a truncated Int64; several ignore one or both parameters. Angles are handled in
 * units of 65536 per degree: atan2 produces that unit, and sin, cos and tan convert P1 through
 * DrawingUtil.FdToDegrees and DegreesToRadian before applying the function to the magnitude v.
 */
using System;
using System.Linq;

namespace RallaRen
{
    internal class VMLFormulas
    {
        //val <formula>
        public static Int64 vmlval(Int64 v, Int64 P1, Int64 P2)
        {
            return v;
        }
            
        //sum <formula>
        public static Int64 vmlsum(Int64 v, Int64 P1, Int64 P2)
        {
            return v + P1 - P2;
        }
        //product <formula> 
        public static Int64 vmlproduct(Int64 v, Int64 P1, Int64 P2)
        {
            // A zero divisor yields 0 instead of raising a DivideByZeroException.
            if (P2 == 0)
            {
                return 0;
            }

            // Multiplying before dividing keeps precision, and integer division truncates toward
            // zero: v=10, P1=3, P2=4 gives 30/4 = 7, whereas 10*(3/4) would give 0.
            return (v * P1) / P2;
        }
        //mid <formula>
        public static Int64 vmlmid(Int64 v, Int64 P1, Int64 P2)
        {
            // Integer division truncates toward zero, so mid(3,4) is 3 and mid(-3,-4) is -3.
            return (v + P1) / 2;
        }
        //abs <formula>
        public static Int64 vmlabs(Int64 v, Int64 P1, Int64 P2)
        {
            return Math.Abs(v);
        }
        //min <formula>
        public static Int64 vmlmin(Int64 v, Int64 P1, Int64 P2)
        {
            return Math.Min(v, P1);
        }

        //max <formula>
        public static Int64 vmlmax(Int64 v, Int64 P1, Int64 P2)
        {
            return Math.Max(v, P1);
        }
        //if <formula>
        public static Int64 vmlif(Int64 v, Int64 P1, Int64 P2)
        {
            // Only a strictly positive v selects P1; zero and negative values select P2.
            if (v > 0)
            {
                return P1;
            }
            else
            {
                return P2;
            }
        }
        //mod <formula>
        public static Int64 vmlmod(Int64 v, Int64 P1, Int64 P2)
        {
            // The result is the Euclidean length of (v, P1, P2), truncated; for example, 3, 4, 0
            // gives 5.
            return (Int64)Math.Sqrt(v * v + P1 * P1 + P2 * P2);
        }
        //atan2 <formula>
        public static Int64 vmlatan2(Int64 v, Int64 P1, Int64 P2)
        {
            // v is the x component and P1 the y component. For v=1, P1=1 the angle is 45 degrees,
            // returned as 45*65536 = 2949120.
            return (Int64)(DrawingUtil.RadianToDegree(Math.Atan2(P1, v)) * 65536);
        }
        //sin <formula>
        public static Int64 vmlsin(Int64 v, Int64 P1, Int64 P2)
        {
            // P1 is the angle and v the magnitude that the sine scales.
            double radian = DrawingUtil.DegreesToRadian(DrawingUtil.FdToDegrees(P1));
            return (Int64)((double)v * Math.Sin(radian));
        }
        //cos <formula>
        public static Int64 vmlcos(Int64 v, Int64 P1, Int64 P2)
        {
            double radian = DrawingUtil.DegreesToRadian(DrawingUtil.FdToDegrees(P1));
            return (Int64)((double)v * Math.Cos(radian));
        }
        //cosatan2 <formula>
        public static Int64 vmlcosatan2(Int64 v, Int64 P1, Int64 P2)
        {
            // P1 and P2 give the direction as x and y, and v is the length projected onto x: v=10,
            // P1=3, P2=4 gives 10*0.6 = 6.
            return (Int64)((double)v * Math.Cos(Math.Atan2(P2, P1)));
        }
        //sinatan2 <formula>
        public static Int64 vmlsinatan2(Int64 v, Int64 P1, Int64 P2)
        {
            // This uses the same direction as cosatan2 but projects onto y: v=10, P1=3, P2=4 gives
            // 10*0.8 = 8.
            return (Int64)((double)v * Math.Sin(Math.Atan2(P2, P1)));
        }
        //sqrt <formula>
        public static Int64 vmlsqrt(Int64 v, Int64 P1, Int64 P2)
        {
            return (Int64)Math.Sqrt((double)v);
        }
        //sumangle <formula>
        public static Int64 vmlsumangle(Int64 v, Int64 P1, Int64 P2)
        {
            // The parameters are whole degrees, scaled to the 65536-per-degree unit before P1 is
            // added to v and P2 subtracted from it.
            return v + P1*65536 - P2*65536;
        }
        
        //ellipse <formula>
        public static Int64 vmlellipse(Int64 v, Int64 P1, Int64 P2)
        {
            // When the semi-axis P1 is zero, the result is 0 so that the ratio below never divides
            // by zero.
            if (P1 == 0)
            {
                return 0;
            }

            // v/P1 is the position along one semi-axis, and P2 is scaled by the matching ellipse
            // coordinate: v=3, P1=5, P2=10 gives 10*sqrt(1-0.36) = 8.
            double ratio = (double)v / P1;
            return (Int64)(P2 * Math.Sqrt(1.0 - (ratio * ratio)));
        }

        //tan <formula>
        public static Int64 vmtan(Int64 v, Int64 P1, Int64 P2)
        {
            double radian = DrawingUtil.DegreesToRadian(DrawingUtil.FdToDegrees(P1));
            return (Int64)((double)v * Math.Tan(radian));
        }


        //addDiv <formula>
        public static Int64 addDiv(Int64 v, Int64 P1, Int64 P2)
        {
            // The quotient is formed in double and then truncated, so (5+2)/2 = 3.5 becomes 3.
            return (Int64)((double)(v + P1) / (double)P2);
        }

        //pin <formula>
        public static Int64 pin(Int64 v, Int64 P1, Int64 P2)
        {
            // P1 is clamped into the range [v, P2]: with v=0 and P2=10, a P1 of -3 returns 0, 12
            // returns 10, and 7 returns 7.
            if (P1 < v)
            {
                return v;
            }
            if (P1 > P2)
            {
                return P2;
            }
            return P1;
        }
    }
}
