/*
 * Stable name hash, with null or empty giving 0.
 */
namespace Companions {
internal static class SkaldHash {
  internal static int Of(string name) { return string.IsNullOrEmpty(name) ? 0 : StringExtensionMethods.GetStableHashCode(name); }
}
}
