/*
 * Builds a grayscale copy of item 2313's icon once, caches it, and installs it as the icon of the
 * factory item and its model. Clear destroys the cached sprite and texture, so the next Apply
 * rebuilds them.
 */
using HarmonyLib;
using UnityEngine;

namespace SprayFactory
{
    internal static class FactoryIcon
    {
        private static Sprite sprite;
        private static Texture2D texture;

        internal static void Apply()
        {
            if (sprite == null)
            {
                var coater = LDB.items.Select(2313).iconSprite;
                Rect rect = coater.textureRect;
                // Build a CPU-readable grayscale copy of the coater icon.
                RenderTexture temp = RenderTexture.GetTemporary(80, 80, 0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                try
                {
                    // The blit scale and offset select only the sprite's rect within its texture
                    // and stretch it into the 80×80 target.
                    Graphics.Blit(coater.texture, temp,
                        new Vector2(rect.width / coater.texture.width, rect.height / coater.texture.height),
                        new Vector2(rect.x / coater.texture.width, rect.y / coater.texture.height));
                    // ReadPixels copies from the active render texture, so temp must be active
                    // here; the finally block restores the previous one.
                    RenderTexture.active = temp;
                    texture = new Texture2D(80, 80, TextureFormat.ARGB32, false) { name = "spray-factory-icon" };
                    texture.ReadPixels(new Rect(0, 0, 80, 80), 0, 0);
                    Color[] pixels = texture.GetPixels();
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // Fully transparent pixels get black color so their RGB carries no stray
                        // values; alpha is kept as it was.
                        float luminance = pixels[i].a > 0f ? pixels[i].grayscale : 0f;
                        pixels[i] = new Color(luminance, luminance, luminance, pixels[i].a);
                    }
                    texture.SetPixels(pixels); texture.Apply();
                    // The pivot is converted from pixels into the normalized 0–1 form that
                    // Sprite.Create expects.
                    sprite = Sprite.Create(texture, new Rect(0, 0, 80, 80),
                        coater.pivot / coater.rect.size, coater.pixelsPerUnit);
                    sprite.name = "spray-factory-icon";
                }
                finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temp); }
            }
            // The icon is written to the private backing field by reflection.
            AccessTools.Field(typeof(ItemProto), "_iconSprite").SetValue(
                LDB.items.Select(Prototypes.ItemId), sprite);
            LDB.models.Select(Prototypes.ModelId).OverrideIconSprite(sprite);
        }

        internal static void Clear()
        {
            if (sprite != null) UnityEngine.Object.Destroy(sprite);
            if (texture != null) UnityEngine.Object.Destroy(texture);
            sprite = null;
            texture = null;
        }
    }
}
