using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    // Water wall: many staggered short strips sliding vertically inside one panel-width column, so
    // the completed wall is CONTIGUOUS from any angle.
    public sealed class WallStreaks : MonoBehaviour
    {
        public float width = 3.6f, height = 2.8f, speed = 1.6f;
        readonly List<Transform> strips = new List<Transform>();
        readonly List<float> offs = new List<float>(), lens = new List<float>();

        public void Build()
        {
            // At least six strips, otherwise about three per unit of width. A width of 3.6 gives
            // 11.
            int count = Mathf.Max(6, Mathf.RoundToInt(width * 3f));
            for (int i = 0; i < count; i++)
            {
                // Strips are spread evenly across 90% of the width with a small jitter. count is
                // at least 6, so count - 1 is never zero.
                float x = (i - (count - 1) * 0.5f) / (count - 1) * width * 0.9f + Random.Range(-0.08f, 0.08f);
                float len = height * Random.Range(0.25f, 0.6f);
                var s = Art.Box("wall_streak", transform, new Vector3(x, 0f, 0f),
                                new Vector3(Random.Range(0.04f, 0.09f), len, 0.02f),
                                i % 3 == 0 ? Vfx.Foam : Vfx.WaterLight, false);
                s.GetComponent<MeshRenderer>().sharedMaterial = Vfx.Flat(i % 3 == 0 ? Vfx.Foam : Vfx.WaterLight);
                strips.Add(s.transform);
                offs.Add(Random.value * height);
                lens.Add(len);
            }
        }

        void Update()
        {
            for (int i = 0; i < strips.Count; i++)
            {
                var t = strips[i];
                if (!t) continue;
                float len = lens[i];
                // Each position wraps over height + len so a strip fully exits before it
                // re-enters. Every third index runs up to 40% faster to break up lock-step.
                float y = Mathf.Repeat(offs[i] - Time.time * speed * (1f + i % 3 * 0.2f), height + len) - len * 0.5f;
                t.localPosition = new Vector3(t.localPosition.x, y, 0f);

                // Fade at wall ends by shrinking the strip's visible extent beyond the wall, so a
                // strip handoff cannot double-peak (strips fade and leave before their neighbours'
                // widest part arrives).
                float wallBot = 0f, wallTop = height;
                float half = len * 0.5f;
                // The strip is clipped to the span from 0 to height, and its scale and centre are
                // recomputed from the visible part.
                float vtop = Mathf.Min(y + half, wallTop), vbot = Mathf.Max(y - half, wallBot);
                float vlen = Mathf.Max(0f, vtop - vbot);
                // A tiny floor keeps the scale nonzero when the strip is entirely outside the
                // wall.
                t.localScale = new Vector3(t.localScale.x, Mathf.Max(0.001f, vlen), t.localScale.z);
                t.localPosition = new Vector3(t.localPosition.x, (vtop + vbot) * 0.5f, 0f);
            }
        }
    }
}
