/*
 * Keeps two separate pieces of shared static state: a per-type cache of FindObjectsOfType results
 * that callers reuse for a few seconds, and a tally of the time spent between Begin and End. One
 * stopwatch serves every call, so Begin and End must come in pairs and cannot be nested. End adds
 * each sample. Once the game clock reaches the next report time, End logs the average and the
 * worst sample, then zeroes the tally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Companions
{
    /// <summary>Short-lived cache of scene object searches, and a per-minute cost report of Skald's frame work.</summary>
    internal static class SkaldCache
    {
        /// <summary>
        /// _sum, _max and _frames hold only the samples taken since the last report, and they are
        /// zeroed together after each report.
        /// </summary>
        private static double _sum;
        private static double _max;
        private static int _frames;
        /// <summary>
        /// Maps each requested type to the Time.time of its search and to the results stored as
        /// base objects, so one dictionary can hold arrays of any type.
        /// </summary>
        private static readonly Dictionary<Type, KeyValuePair<float, UnityEngine.Object[]>> _cache = new Dictionary<Type, KeyValuePair<float, UnityEngine.Object[]>>();
        private static readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// Game time of the next report: the first comes once Time.time reaches 60 seconds, and
        /// each later one comes 60 seconds after the previous.
        /// </summary>
        private static float _nextReport = 60f;

        internal static T[] All<T>(float maxAge = 5f) where T : UnityEngine.Object
        {
            KeyValuePair<float, UnityEngine.Object[]> cached;
            // Age counts from when the search ran, not from the last read, so hits never extend an
            // entry. With maxAge 5, a search at time 10 is reused at 14.9 and redone at 15.
            if (_cache.TryGetValue(typeof(T), out cached) && Time.time - cached.Key < maxAge)
            {
                // A new typed array is built on every hit, because the cache stores base objects.
                // Objects found earlier stay in the result until the entry ages out.
                return Array.ConvertAll(cached.Value, o => o as T);
            }
            T[] found = UnityEngine.Object.FindObjectsOfType<T>();
            _cache[typeof(T)] = new KeyValuePair<float, UnityEngine.Object[]>(Time.time, Array.ConvertAll(found, o => (UnityEngine.Object)o));
            return found;
        }

        internal static void Begin()
        {
            _sw.Restart();
        }

        internal static void End()
        {
            _sw.Stop();
            double ms = _sw.Elapsed.TotalMilliseconds;
            _sum += ms;
            _frames++;
            if (ms > _max) _max = ms;
            if (Time.time >= _nextReport)
            {
                _nextReport = Time.time + 60f;
                CompanionsPlugin.Log.LogInfo(string.Format("[Perf] Skald background work last minute: avg {0:F3} ms/frame, worst {1:F2} ms ({2} frames)", _sum / Math.Max(1, _frames), _max, _frames));
                if (_max > 50d)
                {
                    CompanionsPlugin.Log.LogWarning(string.Format("[Perf] a single frame of Skald work took {0:F0} ms - that is a visible hitch", _max));
                }
                _sum = 0d;
                _max = 0d;
                _frames = 0;
            }
        }
    }
}
