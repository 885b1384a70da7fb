/*
 * Spawn builds an object at a point with seven sparks in a ring; each frame, Update grows it from
 * 0.2 toward the radius and spins it, then hands it to Art.Clean once its lifetime runs out.
 */
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>Expanding flash + spark burst at a point (impact/punish feedback).</summary>
    public class VisualBurst : MonoBehaviour
    {
        float life, total; Vector3 start, end; bool expand;

        public static void Spawn(Vector3 at, Color c, float radius = 0.6f, float seconds = 0.35f)
        {
            var go = new GameObject("Impact"); go.transform.position = at;
            var bst = go.AddComponent<VisualBurst>(); bst.life = bst.total = seconds; bst.expand = true;
            bst.start = Vector3.one * 0.2f; bst.end = Vector3.one * radius;
            for (int i = 0; i < 7; i++)
            {
                // Spacing of 2π/7 puts the seven sparks evenly around a ring, tilted by the 0.6
                // height factor.
                float ang = i * Mathf.PI * 2 / 7;
                Vector3 d = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang) * 0.6f, Mathf.Sin(ang));
                Art.Poly("EC_spark", go.transform, d, new Vector3(0.17f, 0.38f, 0.17f), c, 4, 0.1f, false);
            }
        }
        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0) { Art.Clean(transform); return; }
            // Progress runs 0→1, e.g. 0.175s into 0.35s gives half the radius.
            if (expand) transform.localScale = Vector3.Lerp(start, end, 1 - life / total);
            transform.Rotate(0, 90 * Time.deltaTime, 0);
        }
    }
}
