// Stand-in for Unity's UnityEngine.Random: only the members TaldaLia's scripts use. Xorshift128
// generator with a fixed seed (deterministic runs); it does not reproduce Unity's exact sequence.
namespace UnityEngine
{
    public static class Random
    {
        static uint s0, s1, s2, s3;

        static Random()
        {
            // Spread the seed 0 over the four state words with a linear-congruential recurrence.
            s0 = 0u;
            s1 = 1812433253u * (s0 ^ (s0 >> 30)) + 1u;
            s2 = 1812433253u * (s1 ^ (s1 >> 30)) + 2u;
            s3 = 1812433253u * (s2 ^ (s2 >> 30)) + 3u;
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Uniform in [0, 1], both ends inclusive.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        // Float overload: both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * value;
    }
}
