/*
 * Drift moves its object by a velocity that eases toward zero each frame; FadeScale swells then
 * shrinks its object over a set time before destroying it.
 */
using UnityEngine;

namespace ElementsCombat
{
    public sealed class Drift : MonoBehaviour
    {
        public Vector3 velocity;
        public float damping = 2.5f;

        void Update()
        {
            transform.position += velocity * Time.deltaTime;
            velocity = Vector3.Lerp(velocity, Vector3.zero, damping * Time.deltaTime);
        }
    }

    public sealed class FadeScale : MonoBehaviour
    {
        public float seconds = 0.3f;
        float age; Vector3 start;

        void Start() { start = transform.localScale; }
        void Update()
        {
            age += Time.deltaTime;
            float t = age / seconds;
            if (t >= 1f) { Destroy(gameObject); return; }
            // At t = 0.5 the scale is start × 1.4 × 0.5 = 0.7 of the original, and it reaches zero
            // at t = 1.
            transform.localScale = start * (1f + t * 0.8f) * (1f - t);
        }
    }
}
