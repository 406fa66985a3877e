/*
 * Holds an unsigned rational, or a degrees/minutes/seconds triple of them, with its decimal value
 * worked out once at construction. That decimal, m_fraction, is what the double conversion,
 * comparisons, arithmetic and hashing all use, so instances with equal decimals count as equal
 * whatever their parts.
 */
using System;

namespace MediaMetadata
{
    public class Rational
    {
        private uint m_numerator;
        private uint m_denominator;
        private double m_fraction;
        private double m_degree;
        private double m_minute;
        private double m_second;

        // Read and interpret a byte array for the rational number format
        public Rational(byte[] rational)
        {
            // Null gives 0/1 with value 0, so a missing tag still yields a usable zero.
            if (rational == null)
            {
                m_numerator = 0;
                m_denominator = 1;
                m_fraction = 0.0;
                return;
            }

            // Eight bytes are one numerator and denominator, read as two UInt32; a zero
            // denominator gives an infinite or NaN fraction under double division.
            if (rational.Length == 8)
            {
                m_numerator = BitConverter.ToUInt32(rational, 0);
                m_denominator = BitConverter.ToUInt32(rational, 4);
                m_fraction = (double)m_numerator / (double)m_denominator;
            }
            else
            {
                // Other lengths are read as degrees, minutes and seconds, six values in 24 bytes:
                // 60/1, 15/1, 3600/100 gives 60 + 15/60 + 36/3600 = 60.26. Numerator and
                // denominator stay 0 here.
                uint length = (uint)rational.Length / 4;
                uint[] data = new uint[length];
                for (int i = 0; i < length; i++)
                {
                    data[i] = BitConverter.ToUInt32(rational, i * 4);
                }

                m_degree = (double)data[0] / (double)data[1];
                m_minute = (double)data[2] / (double)data[3];
                m_second = (double)data[4] / (double)data[5];
                m_fraction = m_degree + m_minute / 60.0 + m_second / 3600.0;
            }
        }

        // Directly interpret a rational number, ex- 120/1
        public Rational(uint numerator, uint denominator)
        {
            m_numerator = numerator;
            m_denominator = denominator;
            m_fraction = (double)m_numerator / (double)m_denominator;
        }

        public static implicit operator double(Rational rational)
        {
            return (rational.m_fraction);
        }

        public static bool operator ==(Rational x, Rational y)
        {
            if (x.m_fraction != y.m_fraction)
            {
                return false;
            }
            return true;
        }

        public static bool operator !=(Rational x, Rational y)
        {
            if (x.m_fraction == y.m_fraction)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The result is a plain double, not a Rational.
        /// </summary>
        public static double operator +(Rational x, Rational y)
        {
            return x.m_fraction + y.m_fraction;
        }

        public static double operator -(Rational x, Rational y)
        {
            return x.m_fraction - y.m_fraction;
        }

        /// <summary>
        /// A null or non-Rational argument throws inside the try and yields false.
        /// </summary>
        public override bool Equals(object o)
        {
            try
            {
                return (this == (Rational)o);
            }
            catch
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // From the decimal value that Equals compares, so 1/2 and 2/4 hash alike.
            return m_fraction.GetHashCode();
        }

        /// <summary>
        /// Only the degrees form sets these parts, e.g. 60°15'36.000"; other instances print
        /// 0°0'0.000".
        /// </summary>
        public string ToDegree()
        {
            return m_degree + "°" + m_minute + "'" + string.Format("{0:F3}", m_second) + "\"";
        }

        public override string ToString()
        {
            // Use this if we need more percesion, only if the whole numbers were 0
            string result;
            // So 120/1 prints "120/1", while a degrees value, whose numerator stays 0, prints its
            // decimal.
            if (m_denominator >= 1000000 || m_numerator == 0)
            {
                result = string.Format("{0}", m_fraction);
            }
            else
            {
                result = m_numerator + "/" + m_denominator;
            }
            return result;
        }
    }

}
