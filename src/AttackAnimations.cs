using UnityEngine;

namespace ElementsCombat
{
    /// <summary>Q/E/Click attack clip per element. The same slot can differ between elements
    /// (or be null for a move with no authored animation, e.g. a grounded E).</summary>
    public static class AttackAnimations
    {
        public static string Clip(Element element, int slot)
        {
            string[] a = ElementAnimations.Get(element).attacks;
            // Out-of-range slots, including negative ones, give null just like an unauthored move.
            return slot >= 0 && slot < a.Length ? a[slot] : null;
        }
        /// <summary>
        /// Slot 2 is the Click attack; any slot other than 0, 1 or 2 maps to AttackRight.
        /// </summary>
        public static string State(int slot) => slot == 2 ? "AttackLeft" : (slot == 1 ? "AttackE" : (slot == 0 ? "AttackQ" : "AttackRight"));
        // Clamp the clip's play time to the move's cooldown (the in-move window).
        public static float Duration(Element element, int slot, float clipLength) => Mathf.Max(0.05f, Mathf.Min(clipLength, Catalog.Get(element, slot).cooldown));
    }
}
