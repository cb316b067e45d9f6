/*
 * Provides three fixed pauses built on Task.Delay. Each call starts its own timer, and callers
 * share no state.
 */
using System;
using System.Threading.Tasks;

namespace Ralmelix.AppLogic
{
    internal static class Delay
    {
        static readonly TimeSpan longDelay = TimeSpan.FromMilliseconds(1000.0);
        static readonly TimeSpan shortDelay = TimeSpan.FromMilliseconds(123.0);
        /// <summary>
        /// This is the midpoint of the other two pauses: (1000 + 123) / 2 = 561.5 ms.
        /// </summary>
        static readonly TimeSpan medDelay = TimeSpan.FromMilliseconds((longDelay.TotalMilliseconds + shortDelay.TotalMilliseconds) / 2);
        public static Task Long()
        {
            return Task.Delay(longDelay);
        }
        public static Task Medium()
        {
            return Task.Delay(medDelay);
        }
        public static Task Short()
        {
            return Task.Delay(shortDelay);
        }
    }
}
