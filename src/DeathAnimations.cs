using System.Linq;
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>Picks which death takes a fighter down from where the killing blow came
    /// from — relative to the victim's facing — out of the element's directional clips.</summary>
    public static class DeathAnimations
    {
        /// <summary>Every death clip a combatant can die to (all directions) — for preloading.</summary>
        public static string[] Variants(Element e) => ElementAnimations.Get(e).Deaths.ToArray();

        /// <summary>Which of the four directions the hit came from, relative to the victim's
        /// facing. Degenerate input gives None.</summary>
        public static DeathSide Classify(Vector3 forward, Vector3 incoming)
        {
            // Heights are dropped so only the horizontal direction decides the side.
            forward.y = incoming.y = 0;
            // Near-zero vectors cannot be normalised meaningfully, so they classify as None.
            if (forward.sqrMagnitude < 0.001f || incoming.sqrMagnitude < 0.001f) return DeathSide.None;
            forward.Normalize(); incoming.Normalize();
            float dot = Vector3.Dot(forward, incoming);                    // +1 = from behind, -1 = from the front
            float cross = Vector3.Dot(Vector3.Cross(Vector3.up, forward), incoming);  // >0 = from the left
            // The larger of the two components wins; on an exact tie at 45 degrees, front/back is
            // chosen.
            if (Mathf.Abs(dot) >= Mathf.Abs(cross)) return dot > 0 ? DeathSide.Back : DeathSide.Front;
            return cross < 0 ? DeathSide.Right : DeathSide.Left;
        }

        /// <summary>The clip to play for a fall from that side, random among that direction's
        /// available variants — front/left/right are per-element sets; back is a single shared state.
        /// Null ⇒ use the global fallback.</summary>
        public static string PickState(Element e, DeathSide side)
        {
            AnimationSet s = ElementAnimations.Get(e);
            switch (side)
            {
                case DeathSide.Front: return Pick(s.deathsFront);
                // Back never draws from a per-element pool: it is the set's single deathBack clip,
                // the one preloaded.
                case DeathSide.Back: return s.deathBack;
                case DeathSide.Right: return Pick(s.deathsRight);
                case DeathSide.Left: return Pick(s.deathsLeft);
                default: return null;   // DeathSide.None → use the global fallback
            }
        }

        /// <summary>
        /// Null or empty pools return null so the caller falls back to the global death;
        /// Random.Range with ints excludes the upper bound, so the index stays valid.
        /// </summary>
        static string Pick(string[] options) => options == null || options.Length == 0 ? null : options[Random.Range(0, options.Length)];
    }
}
