/*
 * Returns the smaller of two positive ints, the only positive one, or 0 when neither is positive:
 * (5, 3) gives 3, (0, 7) gives 7, (-1, 0) gives 0.
 */
using System;

namespace ElneNia.Utils.Static
{
    public class SmallNumberUtil
    {
        public static int GetSmallestNonZeroNumber(int numberA, int numberB)
        {
            if (numberA > 0 && numberB > 0)
            {
                return Math.Min(numberA, numberB);
            }
            else
            {
                if (numberA > 0)
                {
                    return numberA;
                }
                else
                {
                    if (numberB > 0)
                    {
                        return numberB;
                    }
                }
            }

            return 0;
        }
    }
}
