/*
 * Builds and caches one 64x64 white sprite per marker kind by measuring each pixel's distance to a
 * few line segments and circles, so only the alpha carries the shape and the UI can tint it. Get
 * fills the cache lazily, and Release destroys each cached texture and sprite and empties the
 * slots so a later Get rebuilds them.
 */
using System;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal static class MarkerSprites
    {
        /// <summary>
        /// Four slots, indexed by kind value; kinds of 3 or above share the last slot.
        /// </summary>
        private static readonly Sprite[] sprites = new Sprite[4];

        internal static Sprite Get(MarkerKind kind)
        {
            int index = Math.Min((int)kind, 3);
            // Unity's bool test is false for a destroyed sprite, so a destroyed entry is rebuilt
            // here.
            if (sprites[index]) return sprites[index];
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The start value is large enough that a pixel near no shape stays fully
                // transparent.
                float distance = 100f;
                if (index == 0)
                {
                    distance = Math.Abs(new Vector2(x - 32f, y - 52f).magnitude - 6f);
                    distance = Math.Min(distance, Line(x, y, 32, 46, 32, 12));
                    distance = Math.Min(distance, Line(x, y, 23, 37, 41, 37));
                    distance = Math.Min(distance, Line(x, y, 12, 29, 18, 18));
                    distance = Math.Min(distance, Line(x, y, 18, 18, 32, 12));
                    distance = Math.Min(distance, Line(x, y, 32, 12, 46, 18));
                    distance = Math.Min(distance, Line(x, y, 46, 18, 52, 29));
                    distance = Math.Min(distance, Line(x, y, 12, 29, 12, 20));
                    distance = Math.Min(distance, Line(x, y, 52, 29, 52, 20));
                }
                else if (index == 1)
                {
                    distance = Math.Min(Line(x, y, 11, 44, 50, 44), Line(x, y, 11, 44, 16, 25));
                    distance = Math.Min(distance, Line(x, y, 16, 25, 45, 25));
                    distance = Math.Min(distance, Line(x, y, 45, 25, 50, 44));
                    distance = Math.Min(distance, Line(x, y, 50, 44, 59, 49));
                    distance = Math.Min(distance, Math.Abs(new Vector2(x - 20, y - 15).magnitude - 5f));
                    distance = Math.Min(distance, Math.Abs(new Vector2(x - 42, y - 15).magnitude - 5f));
                }
                else if (index == 2)
                {
                    distance = Math.Min(Line(x, y, 14, 10, 14, 36), Line(x, y, 50, 10, 50, 36));
                    // Limited to rows 36 and up, the circle of radius 18 centred at x 32 draws
                    // only the half that joins the ends of the uprights at x 14 and 50.
                    if (y >= 36) distance = Math.Min(distance, Math.Abs(new Vector2(x - 32, y - 36).magnitude - 18f));
                    distance = Math.Min(distance, Line(x, y, 10, 10, 54, 10));
                    // Scaling the x offset by 1.6 squeezes the ring into an ellipse narrower than
                    // it is tall.
                    if (y >= 21 && y <= 39) distance = Math.Min(distance, Math.Abs(new Vector2((x - 32) * 1.6f, y - 30).magnitude - 10f));
                }
                else
                {
                    distance = Math.Min(Math.Min(Line(x, y, 32, 55, 52, 32), Line(x, y, 52, 32, 32, 9)), Math.Min(Line(x, y, 32, 9, 12, 32), Line(x, y, 12, 32, 32, 55)));
                }
                // Alpha is full up to 2 pixels from a shape and fades to zero at 3; a pixel 2.5
                // away gets 255 * 0.5, which truncates to 127.
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(3f - distance)));
            }
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "CWC " + kind };
            texture.SetPixels32(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;
            // 64 pixels per unit makes the sprite one unit across, with a centred pivot.
            sprites[index] = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            return sprites[index];
        }

        /// <summary>
        /// Gives the distance from (x, y) to segment a-b; the projection onto the segment is
        /// clamped to 0..1, so points beyond an end measure to that endpoint.
        /// </summary>
        private static float Line(float x, float y, float ax, float ay, float bx, float by)
        {
            var p = new Vector2(x - ax, y - ay);
            var d = new Vector2(bx - ax, by - ay);
            return (p - d * Mathf.Clamp01(Vector2.Dot(p, d) / d.sqrMagnitude)).magnitude;
        }

        internal static void Release()
        {
            for (int i = 0; i < sprites.Length; i++)
            {
                if (sprites[i])
                {
                    UnityEngine.Object.Destroy(sprites[i].texture);
                    UnityEngine.Object.Destroy(sprites[i]);
                    sprites[i] = null;
                }
            }
        }
    }
}
