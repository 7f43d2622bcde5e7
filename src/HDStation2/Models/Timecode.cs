/*
 * Parsing always counts at 25 frames a second, the default rate. The operators work on frame
 * counts alone, and sums and differences keep the left operand's rate.
 */
using System.Text.RegularExpressions;

namespace HDStation2.Models
{
    /// <summary>
    /// A timecode (hh:mm:ss:ff, or with '.' or ';' before the frames) as a count of frames at a frame rate.
    /// </summary>
    public struct Timecode
    {
        private static readonly Rational DefaultRate = new Rational(25, 1);

        public Timecode(long frames, Rational rate)
        {
            Frames = frames;
            Rate = rate;
        }

        public long Frames { get; }
        public Rational Rate { get; }

        /// <summary>
        /// Frames over frames per second, in ms: 50 frames at 25/1 give 50 * 1000 * 1 / 25 = 2000.
        /// </summary>
        public double TotalMilliseconds => Frames * 1000.0 * Rate.Denominator / Rate.Numerator;

        public static bool TryParse(string text, out Timecode timecode)
        {
            timecode = default;
            // Null is matched as empty text and fails; hours take any number of digits.
            var match = Regex.Match(text ?? "", @"^\s*(\d+):(\d{1,2}):(\d{1,2})[:;.](\d{1,3})\s*$");
            if (!match.Success)
            {
                return false;
            }
            var fps = DefaultRate.Numerator / DefaultRate.Denominator;
            // For 01:00:02:10 the seconds are (1*60+0)*60+2 = 3602, and the frames are 3602*25+10
            // = 90060.
            var seconds = (long.Parse(match.Groups[1].Value) * 60 + long.Parse(match.Groups[2].Value)) * 60 + long.Parse(match.Groups[3].Value);
            timecode = new Timecode(seconds * fps + long.Parse(match.Groups[4].Value), DefaultRate);
            return true;
        }

        public static Timecode operator +(Timecode a, Timecode b) => new Timecode(a.Frames + b.Frames, a.Rate);
        public static Timecode operator -(Timecode a, Timecode b) => new Timecode(a.Frames - b.Frames, a.Rate);
        /// <summary>
        /// Comparisons look only at frames, not at the rates.
        /// </summary>
        public static bool operator >(Timecode a, Timecode b) => a.Frames > b.Frames;
        public static bool operator <(Timecode a, Timecode b) => a.Frames < b.Frames;
    }
}
