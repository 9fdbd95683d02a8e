/*
 * Fixed set of cache lifetimes; the private constructor allows only these three.
 */
using System;

namespace Briretro.BLL.Objects
{
    public class CacheDuration
    {
        /// <summary>
        /// The lifetimes are Medium at 10 minutes, Long at 1 hour and Persist at 365 days.
        /// </summary>
        public static readonly CacheDuration Medium = new CacheDuration(TimeSpan.FromMinutes(10));
        public static readonly CacheDuration Long = new CacheDuration(TimeSpan.FromHours(1));
        public static readonly CacheDuration Persist = new CacheDuration(TimeSpan.FromDays(365));

        private CacheDuration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; }
    }
}
