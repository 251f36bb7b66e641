/*
 * Loads PNG images embedded as manifest resources in the mod assembly into Texture2D objects,
 * calling ImageConversion.LoadImage through reflection. Both public loaders build a resource path
 * from the given name under a different folder, check one shared static cache first, and store a
 * texture there only when decoding succeeds. The reflected method is resolved once at static
 * initialization; if it is missing, every load logs a warning and returns null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace Companions
{
    /// <summary>
    /// Loads embedded PNG resources into Unity Texture2Ds at runtime via LoadImage
    /// (resolved via reflection so we don't need a hard assembly reference).
    /// </summary>
    public static class TextureLoader
    {
        /// <summary>
        /// Shared by both loaders; keys carry a "UI_" or "Radial_" prefix, so the same name loaded
        /// from both folders gets two separate entries. Nothing is ever evicted.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly Assembly ModAssembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Null when the type or overload is not found; each loader checks this before touching any
        /// resource.
        /// </summary>
        private static readonly MethodInfo LoadImageMethod = ResolveLoadImage();

        private static MethodInfo ResolveLoadImage()
        {
            // Type.GetType with an assembly-qualified name returns null instead of throwing when
            // the module is absent, which the null-conditional below relies on.
            Type imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            return imageConversion?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        }

        public static Texture2D LoadUITexture(string name)
        {
            // A null or empty name returns null without logging anything.
            if (string.IsNullOrEmpty(name)) return null;
            string key = "UI_" + name;
            if (Cache.TryGetValue(key, out Texture2D cached)) return cached;
            if (LoadImageMethod == null)
            {
                CompanionsPlugin.Log.LogWarning("TextureLoader: ImageConversion.LoadImage not found via reflection.");
                return null;
            }

            // Example: name "Icon" gives "Companions.Resources.Textures.UI.Icon.png".
            string path = "Companions.Resources.Textures.UI." + name + ".png";
            using (Stream stream = ModAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    CompanionsPlugin.Log.LogWarning($"TextureLoader: UI resource '{path}' not found.");
                    return null;
                }
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                // A 2x2 RGBA32 placeholder without mipmaps; on success LoadImage resizes it to the
                // PNG's own dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The method is static, so Invoke gets a null target; its boxed return value is
                // unboxed to bool.
                bool ok = (bool)LoadImageMethod.Invoke(null, new object[] { tex, data });
                if (ok)
                {
                    tex.name = name;
                    Cache[key] = tex;
                    return tex;
                }
                // On a failed decode the texture is destroyed and nothing is cached, so a later
                // call with the same name tries again.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
        }

        public static Texture2D LoadRadialTexture(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = "Radial_" + name;
            if (Cache.TryGetValue(key, out Texture2D cached)) return cached;
            if (LoadImageMethod == null)
            {
                CompanionsPlugin.Log.LogWarning("TextureLoader: ImageConversion.LoadImage not found via reflection.");
                return null;
            }

            string path = "Companions.Resources.Textures.UI.RadialMenu." + name + ".png";
            using (Stream stream = ModAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    // A missing radial image is only logged at debug level, while a missing UI
                    // image is a warning.
                    CompanionsPlugin.Log.LogDebug($"TextureLoader: Radial resource '{path}' not found.");
                    return null;
                }
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                bool ok = (bool)LoadImageMethod.Invoke(null, new object[] { tex, data });
                if (ok)
                {
                    tex.name = name;
                    Cache[key] = tex;
                    return tex;
                }
                UnityEngine.Object.Destroy(tex);
                return null;
            }
        }
    }
}
