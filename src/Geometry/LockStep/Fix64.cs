using System;

namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 确定性定点数: a 64-bit raw value with 32 fraction bits. No arithmetic here uses float or
    /// double; the double conversions only bring values in and out.
    /// </summary>
    public struct Fix64 : IEquatable<Fix64>
    {
        private const int FRACTIONAL_BITS = 32;
        private const long ONE = 1L << FRACTIONAL_BITS;
        /// <summary>
        /// π with 32 fraction bits.
        /// </summary>
        private static readonly Fix64 PI = new Fix64(13493037705L);
        private static readonly Fix64 DEGREE_90 = 90;
        private static readonly Fix64 DEGREE_180 = 180;
        private static readonly Fix64 DEGREE_360 = 360;

        private readonly long raw;

        private Fix64(long raw)
        {
            this.raw = raw;
        }

        public static implicit operator Fix64(int value)
        {
            return new Fix64((long)value << FRACTIONAL_BITS);
        }

        public static explicit operator Fix64(double value)
        {
            return new Fix64((long)Math.Round(value * ONE));
        }

        public static explicit operator double(Fix64 value)
        {
            return (double)value.raw / ONE;
        }

        public static Fix64 operator +(Fix64 a, Fix64 b) { return new Fix64(a.raw + b.raw); }
        public static Fix64 operator -(Fix64 a, Fix64 b) { return new Fix64(a.raw - b.raw); }
        public static Fix64 operator -(Fix64 a) { return new Fix64(-a.raw); }

        /// <summary>
        /// The 128-bit product keeps every bit before the fraction is shifted away.
        /// </summary>
        public static Fix64 operator *(Fix64 a, Fix64 b)
        {
            return new Fix64((long)(((Int128)a.raw * b.raw) >> FRACTIONAL_BITS));
        }

        public static Fix64 operator /(Fix64 a, Fix64 b)
        {
            if (b.raw == 0)
            {
                throw new DivideByZeroException();
            }
            return new Fix64((long)(((Int128)a.raw << FRACTIONAL_BITS) / b.raw));
        }

        public static bool operator ==(Fix64 a, Fix64 b) { return a.raw == b.raw; }
        public static bool operator !=(Fix64 a, Fix64 b) { return a.raw != b.raw; }
        public static bool operator <(Fix64 a, Fix64 b) { return a.raw < b.raw; }
        public static bool operator <=(Fix64 a, Fix64 b) { return a.raw <= b.raw; }
        public static bool operator >(Fix64 a, Fix64 b) { return a.raw > b.raw; }
        public static bool operator >=(Fix64 a, Fix64 b) { return a.raw >= b.raw; }

        public bool Equals(Fix64 other) { return raw == other.raw; }
        public override bool Equals(object obj) { return obj is Fix64 && Equals((Fix64)obj); }
        public override int GetHashCode() { return raw.GetHashCode(); }
        public override string ToString() { return ((double)this).ToString(); }

        /// <summary>
        /// Sine of an angle in degrees. The angle is folded into [0, 90] by exact steps, so
        /// multiples of 90 give exactly 0, 1 or -1; other angles use a Taylor series.
        /// </summary>
        public static Fix64 Sin(Fix64 degrees)
        {
            Fix64 a = new Fix64(degrees.raw % DEGREE_360.raw);
            if (a.raw < 0) a += DEGREE_360;
            if (a <= DEGREE_90) return SinQuarter(a);
            if (a <= DEGREE_180) return SinQuarter(DEGREE_180 - a);
            if (a <= DEGREE_180 + DEGREE_90) return -SinQuarter(a - DEGREE_180);
            return -SinQuarter(DEGREE_360 - a);
        }

        /// <summary>
        /// Cosine of an angle in degrees, as the sine 90 degrees further on.
        /// </summary>
        public static Fix64 Cos(Fix64 degrees)
        {
            return Sin(degrees + DEGREE_90);
        }

        /// <summary>
        /// Sine for 0 to 90 degrees: x - x^3/3! + x^5/5! ... up to x^15, well below 1e-6 at π/2.
        /// </summary>
        private static Fix64 SinQuarter(Fix64 degrees)
        {
            if (degrees == DEGREE_90) return 1;
            Fix64 x = degrees * PI / DEGREE_180;
            Fix64 x2 = x * x;
            Fix64 term = x;
            Fix64 sum = x;
            for (int n = 1; n <= 7; n++)
            {
                term = -term * x2 / (2 * n * (2 * n + 1));
                sum += term;
            }
            return sum;
        }

        /// <summary>
        /// Square root by the bit-by-bit integer method on the raw value shifted up by the fraction
        /// bits. A negative value throws ArgumentOutOfRangeException.
        /// </summary>
        public static Fix64 Sqrt(Fix64 value)
        {
            if (value.raw < 0)
            {
                throw new ArgumentOutOfRangeException("value", "Sqrt of a negative value");
            }
            UInt128 n = (UInt128)(ulong)value.raw << FRACTIONAL_BITS;
            UInt128 root = 0;
            UInt128 bit = (UInt128)1 << 126;
            while (bit > n) bit >>= 2;
            while (bit != 0)
            {
                if (n >= root + bit)
                {
                    n -= root + bit;
                    root = (root >> 1) + bit;
                }
                else
                {
                    root >>= 1;
                }
                bit >>= 2;
            }
            return new Fix64((long)root);
        }
    }
}
