/*
 * Loads skill icons from PNG files embedded in the assembly and caches the sprites by name. Any
 * failure falls back to the sprite the caller passes in. The failure is cached too, so each name
 * is tried and warned about at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BlastoiseSurvivor
{
    internal static class BlastoiseSkillIcons
    {
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        internal static Sprite Get(string name, Sprite fallback)
        {
            // A cached null marks an earlier failure; Unity's object test also sends a destroyed
            // sprite to the fallback.
            if (cache.TryGetValue(name, out Sprite sprite))
                return sprite ? sprite : fallback;

            Texture2D texture = null;
            try
            {
                // For example, the name "Surf" resolves to the resource
                // BlastoiseSurvivor.SkillIcons.Surf.png.
                string resource = "BlastoiseSurvivor.SkillIcons." + name + ".png";
                using (Stream input = typeof(BlastoiseSkillIcons).Assembly.GetManifestResourceStream(resource))
                {
                    if (input == null)
                        throw new FileNotFoundException(name);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        input.CopyTo(stream);
                        // The 2x2 size is only a starting point: LoadImage resizes the texture to
                        // the decoded image, and with markNonReadable true it drops the CPU copy.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
                        {
                            name = "BlastoiseIcon" + name,
                            filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp
                        };
                        if (!ImageConversion.LoadImage(texture, stream.ToArray(), true))
                            throw new InvalidDataException(name);
                    }
                }
                Sprite result = Sprite.Create(texture,
                                              new Rect(0f, 0f, texture.width, texture.height),
                                              new Vector2(.5f, .5f));
                result.name = "BlastoiseIcon" + name;
                cache[name] = result;
                return result;
            }
            catch (Exception error)
            {
                // A texture made before decoding or sprite creation failed is destroyed here, so
                // it is not left behind.
                if (texture)
                    UnityEngine.Object.Destroy(texture);
                cache[name] = null;
                Plugin.Log.LogWarning("BLASTOISE_SKILL_ICON_MISSING " + name + ": using previous icon. " + error.Message);
                return fallback;
            }
        }
    }
}
