/*
 * Keeps a fixed-capacity pair of arrays sorted ascending by key, inserting each light by shifting
 * farther entries one place right.
 */
namespace IxviBex.Features.DynamicShadows.Lights;

/// <summary>
/// Single home for the bounded nearest-first insert both collectors run: a shift insert into the
/// first <c>count</c> entries of paired buffers, key as the only comparison. Ties keep
/// offer order, and a light whose key equals the current farthest is dropped once the buffer is
/// full -- the strict <c>keys[size-1] &gt; key</c> guard is deliberate, so re-deriving this as
/// "while l&lt;size &amp;&amp; keys[l]&lt;=key" would also move equal-distance candidates and
/// change which of two coincident lights survives the cap.
/// </summary>
internal static class NearestFirst
{
    internal static void Insert(ShadowLight[] lights, double[] keys, ref int count, int cap, in ShadowLight light, double key)
    {
        // A full buffer rejects any key not strictly nearer than the farthest kept; with cap 3 and
        // keys [1, 4, 9], key 9 is dropped and key 5 is kept.
        if (count == cap && key >= keys[cap - 1])
        {
            return;
        }

        // When full, the shift starts at the last slot, so the farthest entry falls off: keys [1,
        // 4, 9] with key 2 become [1, 2, 4].
        int l = count < cap ? count : cap - 1;
        for (; l > 0 && keys[l - 1] > key; l--)
        {
            lights[l] = lights[l - 1];
            keys[l] = keys[l - 1];
        }

        lights[l] = light;
        keys[l] = key;

        if (count < cap)
        {
            count++;
        }
    }
}
