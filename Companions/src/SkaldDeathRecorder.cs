using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Companions
{
    /// <summary>Whether a character is a companion, and who called: the short call chain logged with gear changes.</summary>
    internal static class SkaldDeathRecorder
    {
        internal static bool IsCompanion(Component c) { return c != null && c.GetComponent<CompanionSetup>() != null; }

        /// <summary>The callers above this one: skip frames, then up to depth names, "A.B < C.D".</summary>
        internal static string Chain(int skip, int depth)
        {
            var sb = new StringBuilder();
            StackFrame[] frames = new StackTrace(skip).GetFrames() ?? new StackFrame[0];
            for (int i = 0; i < frames.Length && i < depth; i++)
            {
                var m = frames[i].GetMethod();
                if (m == null) continue;
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(m.DeclaringType != null ? m.DeclaringType.Name + "." : "").Append(m.Name);
            }
            return sb.ToString();
        }
    }
}
