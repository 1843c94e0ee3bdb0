using System;
using System.Diagnostics;
namespace Calsaria {
	/// <summary>
	/// Every time value here is in DateTime ticks of 100 ns; helpers that return spans use that
	/// same unit, so they can be added to DateTimeNow() directly.
	/// </summary>
	public static class WelroNiaTimer {
		//
		// Format of XXX.Ticks, XXX.TotalMilliseconds, ...
		//
		//	Number of 100-nanosecond intervals that have elapsed since 12:00:00 midnight, January 1, 0001.
		//
		// 1 day = 24 hours * (60 mins/hour * 60 secs/min * 1000 msecs/sec * 1000/usecs/msecs * 10 (0.1 usecs)/usec)
		// 1 day = 864 000 000 000
		//

		// Returns 1 microsecond
		public static long GetTimestamp_1us() {
			// Converts to double first so that large timestamp counts do not overflow when
			// multiplied by one million.
			return (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000000);
		}

		public static long DateTime_Infinity = 3153284640000000000L;
		public static long DateTime_Beginning = 0;
		/// <summary>
		/// 100000 ticks of 100 ns each make 10 ms.
		/// </summary>
		public static long DateTime_Valid = 100000; // 10 ms
		public static long SamplingTimeSpan_Minimum = 100000; // 10 ms

		// Returns number of 100-nanosecond intervals that have elapsed since 12:00:00 midnight, January 1, 0001.
		public static long DateTimeNow() {
			// All intervals the "Calsaria.exe" client SW is using are defined in UTC time.
			//
			// DateTime.MinValue corresponds to 1/1/0001 12:00:00 midnight
			DateTime currentTime = System.DateTime.UtcNow;
			// On this platform the time is cut to whole seconds and the milliseconds come from
			// TickCount modulo 1000, so values can go backwards within a second.
			if (Environment.OSVersion.Platform == PlatformID.WinCE) {
				// Calculate a 1 second granularity of "DateTime".
				// Add the 1/10 sec ... 1/1000 sec determined from "Environment.TickCount" !
				return (currentTime.Ticks / 10000000 * 10000000) +
								((long)(Environment.TickCount & int.MaxValue) % 1000) * 10000;
			} else {
				return currentTime.Ticks;
			}
		}
		public static long SecondsToTimeSpan(long nSeconds) {
			// Format of WelroNiaTimer intervals structure !
			//
			// WelroNiaTimer is based on Microsoft DateTime !
			//
			//	Number of 100-nanosecond intervals that have elapsed since 12:00:00 midnight, January 1, 0001.
			//
			// 1 day = 24 hours * (60 mins/hour * 60 secs/min * 1000 msecs/sec * 1000/usecs/msecs * 10 (0.1 usecs)/usec)
			//
			// 1 day = 864 000 000 000
			//
			return nSeconds * 10000000;
		}
		/// <summary>
		/// The parameter holds milliseconds despite its name; 1 ms = 10000 ticks.
		/// </summary>
		public static long MillisecondsToTimeSpan(long nSeconds) {
			// Format of WelroNiaTimer intervals structure !
			//
			// WelroNiaTimer is based on Microsoft DateTime !
			//
			//	Number of 100-nanosecond intervals that have elapsed since 12:00:00 midnight, January 1, 0001.
			//
			// 1 day = 24 hours * (60 mins/hour * 60 secs/min * 1000 msecs/sec * 1000/usecs/msecs * 10 (0.1 usecs)/usec)
			//
			// 1 day = 864 000 000 000
			//
			return nSeconds * 10000;
		}

		// Timer Manipulation

		public static bool DelayExpiredSince(long nDelayTimeSpan, long nSinceDateTime) {
			// Strictly later: at exactly since + delay the delay has not yet expired.
			if (WelroNiaTimer.DateTimeNow() > (nSinceDateTime + nDelayTimeSpan))
				return true;
			else
				return false;
		}
	}
}
