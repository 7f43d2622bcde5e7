namespace HDStation2.Models
{
    /// <summary>
    /// A frame rate, as numerator / denominator frames a second.
    /// </summary>
    public struct Rational
    {
        /// <summary>
        /// Numerator must not be zero, because Timecode.TotalMilliseconds divides by it.
        /// </summary>
        public Rational(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public int Numerator { get; }
        public int Denominator { get; }
    }
}
