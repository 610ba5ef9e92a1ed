using System;
using System.Security.Cryptography;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Office365
{
    /// <summary>
    /// Generates random strings.
    /// </summary>
	internal static class RandomGenerator
	{
        // build a pool of chars to use - upper + lower + numeric
        private static StringBuilder charPool;

        /// <summary>
        /// Pool of 66 characters: 52 letters with lower and upper case interleaved, 10 digits and
        /// "_-.~". All of them can appear in a URL without escaping.
        /// </summary>
        static RandomGenerator()
        {
            charPool = new StringBuilder();

            for (char c = 'a'; c <= 'z'; c++)
            {
                charPool.Append(c);
                charPool.Append(char.ToUpper(c));
            }
            for (char c = '0'; c <= '9'; c++)
            {
                charPool.Append(c);
            }
            // add chars valid for url encoding, don't worry about duplicates - no impact
            charPool.Append("_-.~");
        }

        public static string GenerateRandomString(int stringLength)
        {
            var rng = RandomNumberGenerator.Create();
            var randomBuf = new byte[stringLength];
            rng.GetBytes(randomBuf);

            var sb = new StringBuilder();

            // one char from the pool per random byte
            for (int i = 0; i < randomBuf.Length; i++)
            {
                // Each random byte picks one pool character, so the output length equals
                // stringLength. Zero gives an empty string.
                sb.Append(charPool[randomBuf[i] % charPool.Length]);
            }

            return sb.ToString();
        }
    }
}
