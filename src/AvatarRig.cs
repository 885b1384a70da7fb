/*
 * Drives a character's visible body from gameplay values that other code writes into its public
 * fields. Build either instantiates a skinned model with its animator controller from Resources,
 * or assembles a primitive body from posed joints when no skin exists. Each LateUpdate turns move,
 * sprint, defense, dodge, cast, dead and any pending attack into one animator state; without an
 * animator, it turns them into procedural limb swings. PlayAttack and BeginDeath set state that
 * the next LateUpdate consumes, and ResetPose clears everything so the avatar can be reused.
 */
using UnityEngine;
using static ElementsCombat.Art;

namespace ElementsCombat
{
    // Avatar built from a loaded skin when available, otherwise from posed primitive parts.
    public sealed class AvatarRig : MonoBehaviour
    {
        /// <summary>
        /// Set only when a skin loads. Its presence selects the animator branch of LateUpdate,
        /// which never touches the limb fields.
        /// </summary>
        public Animator animator;
        /// <summary>
        /// Joints of the primitive body; they stay null when a skin is used.
        /// </summary>
        Transform leftArm, rightArm, leftLeg, rightLeg, body, head;
        public Element element;
        Color cloth, skin, armor;
        float time;
        /// <summary>
        /// Inputs written from outside: move above .05 counts as moving, a positive defense or
        /// dodge overrides other states, and cast counts down in LateUpdate. motionYaw is the local
        /// yaw applied while moving or rolling.
        /// </summary>
        public float move, cast, dodge; public bool dead, sprint, rearDeath; public float defense, motionYaw;
        public bool UsesSkin => animator;
        /// <summary>
        /// state is the last state sent to the animator. attackPending is a one-frame flag from
        /// PlayAttack that forces a restart even when the state name is unchanged.
        /// </summary>
        bool wasDead; string state = ""; string attackState; float attackTime; bool attackPending;
        /// <summary>
        /// torsoWeight eases the upper-body layer in and out for attacks played while moving.
        /// </summary>
        bool torsoAttack; float torsoWeight;
        public string DeathState { get; private set; }
        // Applies a death state chosen elsewhere; an unknown state keeps the locally picked one.
        public void ApplyNetworkDeath(string selected)
        {
            // An avatar that is already dead ignores later death messages. BeginDeath runs first
            // so the usual death side effects apply, and then the received name may replace the
            // local pick.
            if (dead) return;
            BeginDeath(DeathSide.None);
            // The set's back death is accepted for every element; other names must appear among
            // that element's variants.
            string back = ElementAnimations.Get(element).deathBack;
            if (selected == back || System.Array.IndexOf(DeathAnimations.Variants(element), selected) >= 0)
            {
                DeathState = selected;
                rearDeath = selected == back;
            }
        }
        public void BeginDeath(DeathSide side)
        {
            // Only the first call per life does anything; ResetPose clears dead to allow the next
            // one.
            if (dead) return;
            // The death state is chosen once here per element and facing.
            DeathState = DeathAnimations.PickState(element, side);
            rearDeath = side == DeathSide.Back;
            dead = true;
            // Clearing the attack and movement inputs makes the next LateUpdate pick the death
            // state instead of finishing a swing.
            attackState = null; attackTime = 0f; attackPending = false;
            defense = dodge = move = cast = 0f;
            sprint = false;
        }
        public bool TorsoAttack => torsoAttack && attackTime > 0f;
        public float AttackRemaining => attackTime;

        public void PlayAttack(int slot)
        {
            // Clears any earlier attack first. cast .35 is the fallback hold, which raises the
            // arms on the primitive body. Without a clip, a controller or a matching base-layer
            // state, the method stops here.
            attackState = null; attackTime = 0f; attackPending = false; cast = .35f;
            string clip = AttackAnimations.Clip(element, slot);
            if (clip == null || !animator || !animator.runtimeAnimatorController) return;
            // This local state shadows the field of the same name and holds the slot's state name.
            string state = AttackAnimations.State(slot);
            if (!animator.HasState(0, Animator.StringToHash(state))) return;
            // Finds the clip by name among the controller's clips. Its length feeds
            // AttackAnimations.Duration, and cast is stretched to the same time.
            foreach (var c in animator.runtimeAnimatorController.animationClips)
                if (c.name == clip)
                {
                    attackState = state;
                    attackTime = AttackAnimations.Duration(element, slot, c.length);
                    cast = attackTime;
                    attackPending = true;
                    break;
                }
            // When moving and layer 1 has the same state, the attack plays on that layer at once
            // while the base layer keeps running. attackPending is cleared so LateUpdate does not
            // also restart the base layer.
            torsoAttack = attackPending && move > .05f && animator.layerCount > 1 &&
                          animator.HasState(1, Animator.StringToHash(state));
            if (torsoAttack)
            {
                animator.Play(state, 1, 0);
                attackPending = false;
            }
        }

        public static AvatarRig Create(Transform root, Element e)
        {
            var g = new GameObject("Avatar"); g.transform.SetParent(root, false);
            var r = g.AddComponent<AvatarRig>(); r.Build(e); return r;
        }

        Transform Joint(string n, Transform p, Vector3 pos)
        {
            var g = new GameObject(n).transform; g.SetParent(p, false); g.localPosition = pos; return g;
        }

        void Build(Element e)
        {
            element = e;
            // The resource path is the element's enum name, so an element uses the skinned path
            // only when Skins/ and Animations/ hold assets under that name.
            var packed = Resources.Load<GameObject>("Skins/" + e);
            if (packed)
            {
                var go = Instantiate(packed, transform);
                go.name = "Player" + e;
                var dummyAnimator = go.GetComponentInChildren<Animator>();
                // An Animator already in the model is reused; otherwise one is added on the
                // instance root.
                if (dummyAnimator) animator = dummyAnimator;
                else
                {
                    animator = go.AddComponent<Animator>();
                }
                animator.runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("Animations/" + e);
                // Root motion is off, so the character is moved only by other code. AlwaysAnimate
                // keeps clips running while the avatar is off screen.
                animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                if (!animator.GetComponent<FootIK>()) animator.gameObject.AddComponent<FootIK>();
                // Colliders in the model are disabled so the skin takes no part in physics.
                foreach (var component in go.GetComponentsInChildren<Collider>()) component.enabled = false;
                // Every renderer gets the element's material when one is available.
                var mat = Resources.Load<Material>("Skins/Materials/" + e);
                foreach (var rend in go.GetComponentsInChildren<Renderer>())
                {
                    if (mat)
                    {
                        var mats = rend.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                        rend.sharedMaterials = mats;
                    }
                    var sk = rend as SkinnedMeshRenderer;
                    if (sk != null)
                    {
                        // Fixes the skinned mesh bounds to a 6-unit cube centred 1 unit above its
                        // root, updated even off screen.
                        sk.updateWhenOffscreen = true;
                        sk.localBounds = new Bounds(Vector3.up, new Vector3(6, 6, 6));
                    }
                }
                // Returning here leaves the primitive body and its limb fields unbuilt.
                return;
            }

            element = e;
            // Cloth is the element tint darkened to 80%, with alpha forced back to 1.
            cloth = Catalog.Tint(e) * .8f; cloth.a = 1;
            armor = new Color(.84f, .81f, .67f);
            skin = e == Element.Tierra ? new Color(.43f, .26f, .15f) : new Color(.72f, .48f, .30f);
            Color eye = new Color(.13f, .16f, .16f);
            // build widens the torso, shoulders and hips: .85 for Aire, 1.23 for Tierra and 1
            // otherwise. For example, Tierra shoulders sit at ±.41 × 1.23 ≈ ±.50.
            float build = e == Element.Aire ? .85f : e == Element.Tierra ? 1.23f : 1;

            // Parts hang from pivot joints, so rotating a joint swings the whole limb or tilts the
            // torso with everything attached to it.
            body = Joint("Torso pivot", transform, new Vector3(0, 1.08f, 0));
            Poly("EC_tunic", body, new Vector3(0, .2f, 0), new Vector3(.68f * build, .73f, .40f), cloth, 6, .9f);
            Poly("EC_chest", body, new Vector3(0, .33f, .09f), new Vector3(.55f * build, .32f, .36f), armor, 5, .8f);
            Box("Belt", body, new Vector3(0, -.12f, 0), new Vector3(.62f * build, .12f, .43f), new Color(.29f, .2f, .14f));
            Poly("EC_coat", body, new Vector3(0, -.33f, -.08f), new Vector3(.77f * build, .35f, .45f), cloth, 6, .7f);
            head = Joint("Head", body, new Vector3(0, .76f, 0));
            Poly("EC_face", head, Vector3.zero, new Vector3(.36f, .44f, .33f), skin, 6, .86f);
            // Keep hairstyle recognisable from a small third-person silhouette.
            Color hair = e == Element.Aire ? new Color(.89f, .86f, .69f) : e == Element.Fuego ? new Color(.39f, .13f, .055f) : new Color(.10f, .09f, .085f);
            Poly("EC_hair", head, new Vector3(0, .17f, -.035f), new Vector3(.42f, .23f, .40f), hair, 7, .4f);
            if (e == Element.Agua) Box("Bob hair", head, new Vector3(-.17f, .02f, -.1f), new Vector3(.12f, .33f, .25f), hair);
            if (e == Element.Aire) Poly("EC_ponytail", head, new Vector3(0, .10f, -.29f), new Vector3(.19f, .43f, .24f), hair, 5, .7f).transform.localRotation = Quaternion.Euler(35, 0, 0);
            // The eyes sit on the front of the face.
            for (int side = -1; side <= 1; side += 2)
                Box("Eye", head, new Vector3(side * .085f, .025f, .166f), new Vector3(.045f, .03f, .018f), eye);
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1 : 1;
                var arm = Joint(s < 0 ? "Left arm" : "Right arm", body, new Vector3(s * .41f * build, .43f, 0));
                Poly("EC_upperarm", arm, new Vector3(0, -.18f, 0), new Vector3(.21f, .38f, .23f), skin, 5, .85f);
                Poly("EC_bracer", arm, new Vector3(0, -.48f, 0), new Vector3(.23f, .29f, .23f), armor, 5, .75f);
                Box("Hand", arm, new Vector3(0, -.68f, 0), new Vector3(.14f, .17f, .16f), eye);
                // Legs are parented to the root, not the torso, so the torso bob and dodge lean
                // leave them in place.
                var leg = Joint(s < 0 ? "Left leg" : "Right leg", transform, new Vector3(s * .19f * build, .88f, 0));
                Poly("EC_trousers", leg, new Vector3(0, -.19f, 0), new Vector3(.28f, .46f, .31f), eye, 6, .82f);
                Poly("EC_greave", leg, new Vector3(0, -.55f, 0), new Vector3(.23f, .34f, .25f), armor, 5, .8f);
                Box("Boot", leg, new Vector3(0, -.78f, .07f), new Vector3(.24f, .17f, .39f), eye);
                if (s < 0) { leftArm = arm; leftLeg = leg; } else { rightArm = arm; rightLeg = leg; }
            }
        }

        /// <summary>
        /// Returns the avatar to a living idle. Rebind resets the animator to its default pose, and
        /// Update(0) applies Idle in the same frame.
        /// </summary>
        public void ResetPose()
        {
            dead = rearDeath = wasDead = sprint = false;
            DeathState = null;
            move = defense = dodge = cast = motionYaw = time = 0;
            attackState = null; attackTime = 0; attackPending = false; torsoAttack = false; torsoWeight = 0;
            state = "";
            transform.localRotation = Quaternion.identity;
            if (animator)
            {
                animator.speed = 1;
                animator.Rebind();
                // Zeroes the upper-body layer weight so no torso attack lingers.
                if (animator.layerCount > 1) animator.SetLayerWeight(1, 0);
                animator.Play("Idle", 0, 0);
                animator.Update(0);
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (animator)
            {
                // Rolling and defence own the full locomotion frame. Any in-flight attack is ended so
                // returning to Idle/Run cannot play a stale last frame.
                if (dead || defense > 0 || dodge > 0) { attackState = null; attackTime = 0; attackPending = false; torsoAttack = false; cast = 0; }
                // torsoWeight moves at 12 per second, so the upper layer fades fully in or out in
                // about .08 s.
                if (animator.layerCount > 1)
                {
                    torsoWeight = Mathf.MoveTowards(torsoWeight, torsoAttack && attackTime > 0 ? 1 : 0, dt * 12f);
                    animator.SetLayerWeight(1, torsoWeight);
                }
                // A death state missing from the controller falls back to Idle, which is then
                // frozen while the avatar tips over further down.
                bool typedDeath = dead && DeathState != null && animator.HasState(0, Animator.StringToHash(DeathState));
                // Priority runs from death to block, roll, a base-layer attack, and then sprint,
                // run or idle.
                string next = dead ? (typedDeath ? DeathState : "Idle") :
                    defense > 0 ? "Block" : dodge > 0 ? "Roll" :
                    (attackTime > 0 && !torsoAttack ? attackState :
                        (move > .05f ? (sprint ? "Sprint" : "Run") : "Idle"));
                // The animator is only told to change on a new state, a change in death, or a
                // fresh attack, so the same clip is not restarted every frame.
                if (next != state || dead != wasDead || attackPending)
                {
                    animator.speed = 1;
                    if (attackPending && next == state)
                    {
                        // The unit can begin an attack while it is already in the base attack state (previous slot cooldown tail).
                        // Restart the clip explicitly and evaluate it in the same frame; otherwise the weapon prop keeps its fully
                        // attached previous-swing pose until the next locomotion transition.
                        animator.Play(next, 0, 0);
                        animator.Update(0);
                    }
                    else animator.CrossFadeInFixedTime(next, next == "Roll" || attackPending ? .04f : .1f, 0, 0);
                    // A roll snaps the body to the movement yaw instead of easing toward it.
                    if (next == "Roll") transform.localRotation = Quaternion.Euler(0, motionYaw, 0);
                    state = next; wasDead = dead;
                }
                // The restart flag lasts only one frame, and attackTime then counts down by frame
                // time.
                attackPending = false;
                attackTime = Mathf.Max(0, attackTime - dt);
                // Without a matching death clip, the animator is frozen and the body eases to an
                // 80 degree pitch.
                if (dead && !typedDeath) { animator.speed = 0; transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.Euler(80, 0, 0), dt * 7); }
                else if (!dead)
                    transform.localRotation = Quaternion.Slerp(transform.localRotation,
                        Quaternion.Euler(0, defense <= 0 && (cast <= 0 || torsoAttack) && (dodge > 0 || move > .05f) ? motionYaw : 0, 0), dt * 18);
                cast = Mathf.Max(0, cast - dt);
                return;
            }
            // On the primitive body, the swing phase advances 10 per second while moving and 2 at
            // rest.
            time += dt * (move > 0 ? 10 : 2);
            // Legs swing ±32 degrees times move. At move 1 and phase π/2 the left leg is at 32 and
            // the right at -32, and the arms counter-swing at 70%.
            float swing = Mathf.Sin(time) * move * 32;
            leftLeg.localRotation = Quaternion.Euler(swing, 0, 0);
            rightLeg.localRotation = Quaternion.Euler(-swing, 0, 0);
            // A positive cast replaces the swing with raised arms, and dodge leans the torso 25
            // degrees.
            leftArm.localRotation = Quaternion.Euler(cast > 0 ? -75 : -swing * .7f, 0, -9);
            rightArm.localRotation = Quaternion.Euler(cast > 0 ? -100 : swing * .7f, 0, 9);
            body.localRotation = Quaternion.Euler(dodge > 0 ? 25 : 0, cast > 0 ? -12 : 0, 0);
            // The torso bobs up to .035 times move, twice per swing cycle.
            body.localPosition = new Vector3(0, 1.08f + Mathf.Abs(Mathf.Sin(time)) * move * .035f, 0);
            cast = Mathf.Max(0, cast - dt);
            // Death tips the whole body 80 degrees at once, and motionYaw is not used on this
            // path.
            transform.localRotation = Quaternion.Euler(dead ? 80 : 0, 0, 0);
        }
    }
}
