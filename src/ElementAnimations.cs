using System.Collections.Generic;
using System.Linq;

namespace ElementsCombat
{
    /// <summary>Which Humanoid clips each element uses (null = none/default): idle, locomotion,
    /// roll, block, attacks per slot, and the directional death pools.
    /// deathsFront/Right/Left are each element's random pool for that side of hit; the back
    /// death is a single clip shared by every element.</summary>
    public sealed class AnimationSet
    {
        public string idle = "AlertIdle", run = "correr", sprint = "esprintar", roll = "rollidoV4";
        public string block = "Blockeo1", deathBack = "KillDown";
        /// <summary>
        /// Captured when blocking begins, so later changes to the root duration do not affect this
        /// block.
        /// </summary>
        public float blockRootSeconds;                           // the block's root duration at the moment blocking started (0 when not rooted)
        public float blockSeconds;                               // how long THIS block actually lasted before recovery began
        public float blockSpeed = 1f, rollSpeed = 1f;            // animation playback rate for block/roll
        /// <summary>
        /// Index order is Q, E, Click, aux, matching the slot numbers used by AttackAnimations.
        /// </summary>
        public string[] attacks = { null, null, "PunDer", null }; // per slot Q/E/Click/aux (null = none/default)
        public string[] deathsFront = { "DeadFront_1", "DeadFront_2", "DeadFront_3", "DeadFront_4", "DeadFront_5" }; // element pools per direction
        public string[] deathsRight = { "DeadDer_1" };
        public string[] deathsLeft = { "DeadIzq_1", "DeadIzq_2" };
        /// <summary>
        /// Back death is not included; it is listed separately through deathBack in AllClips.
        /// </summary>
        public IEnumerable<string> Deaths => deathsFront.Concat(deathsRight).Concat(deathsLeft);
        /// <summary>Every distinct clip this element can ever play (for preloading).</summary>
        public IEnumerable<string> AllClips =>
            new[] { idle, run, sprint, roll, block, deathBack }
            .Concat(attacks).Concat(Deaths)
            .Where(n => !string.IsNullOrEmpty(n)).Distinct();
        /// <summary>Clips that must loop (locomotion + idle).</summary>
        public bool IsLoop(string clip) => clip == idle || clip == run || clip == sprint;
        /// <summary>Whether the clip is a locomotion clip (run or sprint).</summary>
        public bool IsLocomotion(string clip) => clip == run || clip == sprint;
    }

    public static class ElementAnimations
    {
        /// <summary>
        /// Each entry overrides only block and attacks; idle, locomotion, roll and death pools keep
        /// the AnimationSet defaults.
        /// </summary>
        static readonly Dictionary<Element, AnimationSet> Sets = new Dictionary<Element, AnimationSet>
        {
            { Element.Agua, new AnimationSet { block = "ProteccionAgua", attacks = new[] { "Atk_Q_Agua", null, "Click_1_Agua", "Click_1_Agua2" } } }, // no grounded E
            { Element.Tierra, new AnimationSet { block = "MuroTierra", attacks = new[] { "SaltoGolpBajo", "Atk_E_Tierra", "Click_1_Tierra", "Click_1_Tierra" } } },
            { Element.Fuego, new AnimationSet { block = "Blockeo1", attacks = new[] { "Roca2Manos", "BoltFuego", "PunDer", "Click_2_Fuego" } } }, // PunDer is the shared Click fallback
            // No grounded Q or E clip.
            { Element.Aire,  new AnimationSet { block = "BlockeoAire2", attacks = new[] { null,          null,       "PunDer", "Click_2_Aire"  } } },
        };

        /// <summary>
        /// Throws KeyNotFoundException for any element without an entry here, so adding an Element
        /// value requires adding a set.
        /// </summary>
        public static AnimationSet Get(Element e) => Sets[e];
    }
}
