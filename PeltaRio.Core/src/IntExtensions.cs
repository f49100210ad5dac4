/*
 * Reads integers as flags: zero is false, and any other value, negatives included, is true.
 */
namespace PeltaRio.Core
{
    public static class IntExtensions
    {
        
        public static bool IsTrue(this int value)
        {
            return (value != 0);
        }

        public static bool IsFalse(this int value)
        {
            return (value == 0);
        }
    }

    
}
