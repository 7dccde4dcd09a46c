using System;
using Debug = UnityEngine.Debug;

namespace Selrilia.VR
{
    /// <summary>
    /// Dev-time allocation probe: brackets a managed callback with a GC-total sample
    /// and adds the delta to its bucket, and accumulates per-slot timing in ms.
    /// </summary>
    static class SelriliaAllocProbe
    {
        public const int RxUpdate = 0, RxLate = 1, RxCamera = 2, ClientUpdate = 3;
        public static readonly string[] Names = { "rxupd", "rxlate", "rxcam", "cliupd" };
        /// <summary>
        /// Bytes, FrameMs and startTicks are indexed by the slot constants and sized to match
        /// Names. Nothing here resets the totals.
        /// </summary>
        public static readonly long[] Bytes = new long[4];
        public static readonly float[] FrameMs = new float[4];
        /// <summary>
        /// There is one start per slot, so a second TimeBegin on the same slot before TimeEnd
        /// overwrites the first.
        /// </summary>
        static readonly long[] startTicks = new long[4];

        public static long Begin()
        {
            return GC.GetTotalMemory(false);
        }

        public static void End(int slot, long start)
        {
            long delta = GC.GetTotalMemory(false) - start;
            // A collection inside the bracket can make the delta negative. It is dropped, so
            // totals can undercount but never decrease.
            if (delta > 0)
                Bytes[slot] += delta;
        }

        public static void TimeBegin(int slot)
        {
            startTicks[slot] = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public static void TimeEnd(int slot)
        {
            // Ticks become milliseconds here. For example, 25,000 ticks at a Frequency of
            // 10,000,000 gives 2.5 ms.
            FrameMs[slot] +=
                (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks[slot])
                * 1000f
                / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
