/*
 * Runs one combatant: its spawn and reset, shielding, rolling, jumping, skill casting, taking
 * damage and dying, and its movement each frame. On the authoritative side, Update counts timers
 * down, takes input from the bot routine, a remote input snapshot or the keyboard and mouse, and
 * then moves the CharacterController. Cast and ReleaseRadial deal damage by calling Hit on other
 * entries of app.fighters. On a network client, Cast and Hit return at once and Update only
 * smooths toward the pose last received by ApplyNetworkState, which consumes the snapshot that
 * CaptureNetworkState builds. Timers such as shieldTime, dodgeTime, castLock and rootTime act as
 * shared gates: an action sets one, and the others are blocked or slowed until Update brings it
 * back to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>
    /// Unity adds the required CharacterController whenever this component is added, so the
    /// GetComponent call in Create always finds one.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class Fighter : MonoBehaviour
    {
        /// <summary>
        /// index selects the respawn point and the remote input slot, and its parity fixes which
        /// way a bot strafes.
        /// </summary>
        public GameApp app; public Element element; public string displayName; public int index; public int score, roundScore, roundWins; public bool bot;
        public bool Sprinting { get; private set; }
        /// <summary>
        /// Hit clamps Health at 0, so Alive turns false exactly when a fatal blow lands; MaxHealth
        /// is looked up per element on every read.
        /// </summary>
        public float Health { get; private set; } public float Energy { get; private set; } public float MaxHealth { get { return Catalog.MaxHealth(element); } } public bool Alive { get { return Health > 0; } }
        /// <summary>
        /// Holds one cooldown per skill slot 0–3. Update counts each down to 0, and the array is
        /// cloned into every network snapshot.
        /// </summary>
        public readonly float[] cooldown = new float[4];
        public float shieldCooldown, dodgeCooldown, shieldTime, dodgeTime, slowTime, burnTime, respawnTime;
        /// <summary>
        /// velocity carries jumps and gravity, knockback carries hit pushes that fade over time,
        /// and both are added to the input speed in Update.
        /// </summary>
        public AvatarRig rig; public CharacterController motor; Vector3 velocity, knockback, dodgeDirection; public Vector3 facing = Vector3.forward; float castLock, rootTime, heavyTime, think, attackThink; Fighter target, lastAttacker; GameObject shieldVisual; float burnTick;
        /// <summary>
        /// wallRise is the 0–1 vertical scale of the earth or water shield wall while it rises.
        /// </summary>
        float wallRise;
        float wallBaseY;
        float dustCooldown;
        float stepDust;
        /// <summary>
        /// These hold the previous frame's states, so dust fires only on the frame when walking or
        /// sprinting starts.
        /// </summary>
        bool wasLocomoting, wasSprinting;
        int strafe;
        public bool remoteControlled;
        /// <summary>
        /// networkAttackSerial goes up once per successful cast. The receiver compares it with
        /// lastRemoteAttack so that each attack animation plays only once.
        /// </summary>
        int networkAttackSerial;
        int networkAttackSlot = -1;
        int lastRemoteAttack = -1;
        public const float ShieldDuration = 1.2f;
        public const float ShieldRecovery = 5.0f;
        /// <summary>
        /// Beyond the roll length, 0.65 is also the speed multiplier that Update applies while a
        /// fighter is slowed or under heavyTime.
        /// </summary>
        public const float RollDuration = 0.65f;
        public const float SprintMultiplier = 1.6f;
        public const float RollSpeedMultiplier = 1.15f;
        Vector3 networkPosition;
        Quaternion networkRotation;
        bool hasNetworkPosition;
        /// <summary>
        /// ResetFighter runs last because it needs motor, rig and app.arena in place. strafe is +1
        /// for even indices and -1 for odd ones.
        /// </summary>
        public static Fighter Create(GameApp app, int idx, Profile p, bool ai)
        {
            var go = new GameObject(p.name); go.layer = 9; var f = go.AddComponent<Fighter>(); f.app = app; f.index = idx; f.element = p.element; f.displayName = p.name; f.bot = ai;
            f.motor = go.GetComponent<CharacterController>(); f.motor.height = 1.9f; f.motor.center = Vector3.up * 0.95f; f.motor.radius = 0.35f; f.motor.stepOffset = 0.35f; f.motor.slopeLimit = 48;
            f.rig = AvatarRig.Create(go.transform, p.element); f.strafe = idx % 2 == 0 ? 1 : -1; f.ResetFighter(); return f;
        }
        public void ResetFighter()
        {
            // While enabled, a CharacterController overrides direct position writes, so it is
            // switched off around the teleport.
            motor.enabled = false; transform.position = app.arena.Respawn(index); motor.enabled = true;
            Health = MaxHealth; Energy = 100; velocity = knockback = dodgeDirection = Vector3.zero; shieldTime = dodgeTime = slowTime = burnTime = burnTick = respawnTime = castLock = rootTime = heavyTime = think = attackThink = 0; shieldCooldown = dodgeCooldown = 0;
            for (int i = 0; i < 4; i++) cooldown[i] = 0;
            if (shieldVisual) { Art.Clean(shieldVisual.transform); shieldVisual = null; }
            rig.gameObject.SetActive(true); rig.ResetPose(); Sprinting = false; target = lastAttacker = null; facing = transform.forward;
        }
        float BlockLength()
        {
            var set = ElementAnimations.Get(element);
            // The imported Animator controller's block clip sets the shield duration,
            // scaled by the configured block speed.
            if (rig && rig.animator && rig.animator.runtimeAnimatorController)
                foreach (var clip in rig.animator.runtimeAnimatorController.animationClips)
                    if (clip.name == set.block)
                        return Mathf.Max(0.2f, clip.length / Mathf.Max(0.01f, set.blockSpeed));
            return ShieldDuration;
        }
        /// <summary>
        /// Requires Energy of at least 20, no cooldown and no active roll. The 5 s recovery starts
        /// together with the block, and the fighter stays rooted for the whole block.
        /// </summary>
        public bool Shield() { if (!Alive || shieldCooldown > 0 || Energy < 20 || dodgeTime > 0) return false; Energy -= 20; shieldTime = BlockLength(); shieldCooldown = ShieldRecovery; rig.defense = shieldTime; rootTime=Mathf.Max(rootTime,shieldTime); app.Sound(330, 0.09f); return true; }
        /// <summary>
        /// A flattened direction shorter than 0.1 is refused, as is any roll during a shield. While
        /// dodgeTime runs, Update moves along dodgeDirection and ignores input.
        /// </summary>
        public bool Dodge(Vector3 dir) { dir.y = 0; if (!Alive || dodgeCooldown > 0 || Energy < 15 || shieldTime > 0 || dir.sqrMagnitude < 0.01f) return false; Energy -= 15; dodgeTime = RollDuration; dodgeCooldown = 1.5f; dodgeDirection = dir.normalized; rig.dodge = RollDuration; rig.motionYaw = Vector3.SignedAngle(transform.forward, dodgeDirection, Vector3.up); return true; }
        /// <summary>
        /// With gravity at 22 units/s², a launch speed of 7.5 peaks at about 7.5²/44 ≈ 1.28 units,
        /// after about 0.34 s.
        /// </summary>
        public bool Jump() { if (!Alive || !motor.isGrounded) return false; velocity.y = 7.5f; return true; }
        public bool Cast(int slot, Vector3 direction)
        {
            // Clients never run casts locally; they only see attacks replayed through
            // ApplyNetworkState.
            if (app.NetworkClient) return false;
            if (!Alive || slot < 0 || slot > 3 || castLock > 0 || dodgeTime > 0 || shieldTime > 0 || cooldown[slot] > 0) return false;
            // The energy check comes after every other gate, so a refused cast spends nothing and
            // starts no cooldown.
            var s = Catalog.Get(element, slot); if (Energy < s.cost) return false;
            // Slot 2 locks for only 0.16 s and does not root the fighter, which lets a held button
            // fire it repeatedly while moving; the other slots lock for 0.32 s and root until the
            // attack animation ends.
            Energy -= s.cost; cooldown[slot] = s.cooldown; castLock = slot == 2 ? 0.16f : 0.32f;
            if (slot != 2) rig.move = 0;
            rig.PlayAttack(slot);
            if (slot != 2) rootTime = Mathf.Max(rootTime, rig.AttackRemaining);
            // Unity's Normalize leaves a near-zero vector at zero, and that zero falls back to
            // transform.forward.
            direction.Normalize(); if (direction.sqrMagnitude < 0.1f) direction = transform.forward;
            // Pitch example: an element value of 1 with slot 2 gives 180 + 90 + 90 = 360.
            networkAttackSlot = slot; networkAttackSerial++; facing = new Vector3(direction.x,0,direction.z).normalized; app.Sound(180 + (int)element * 90 + slot * 45, 0.065f);
            Vfx.PlayAuthored(rig, element, slot);
            if (s.kind == 2)
            {
                if (element == Element.Agua)
                {
                    // Both hand beams share one hit set, so one cast damages each target at most
                    // once.
                    var hit = new HashSet<Fighter>(); var sk = s;
                    System.Action<Vector3, Vector3, float> sweep = (o, dir, len) =>
                    {
                        foreach (var e in app.fighters)
                        {
                            if (e == this || !e.Alive || hit.Contains(e)) continue;
                            // With dir taken as the beam axis, ap is the target's chest distance
                            // along the beam. The target is hit only if ap lies in [0, len], it
                            // sits within 1.1 of the line, and no layer-8 collider (mask 256)
                            // blocks the view; for example, 3 along and 0.5 sideways is a hit when
                            // len ≥ 3.
                            Vector3 rel = e.transform.position + Vector3.up - o; float ap = Vector3.Dot(rel, dir);
                            if (ap < 0 || ap > len || (rel - dir * ap).magnitude > 1.1f || Physics.Linecast(o, e.transform.position + Vector3.up, 256)) continue;
                            hit.Add(e); e.Hit(sk.damage, this, dir, 8);
                        }
                    };
                    // Damage lands only when each beam effect calls its onSweep callback.
                    Vfx.Beam(rig, s.radius * 2.8f, 0.45f, 0.6f, HumanBodyBones.RightHand).onSweep = sweep;
                    Vfx.Beam(rig, s.radius * 2.8f, 0.45f, 0.6f, HumanBodyBones.LeftHand).onSweep = sweep;
                }
                else ReleaseRadial(s);
            }
            else
            {
                // Kind 1 fires a fan of three shots at -11°, 0° and +11° of yaw; every other kind
                // fires a single shot straight along direction.
                int count = s.kind == 1 ? 3 : 1;
                for (int k = 0; k < count; k++)
                {
                    Vector3 d = Quaternion.Euler(0, count == 3 ? (k - 1) * 11f : 0, 0) * direction;
                    Projectile.Fire(this, d, s);
                }
            }
            return true;
        }
        /// <summary>
        /// Reach is tested on squared distance at foot level (radius 4 means sqrMagnitude &lt; 16),
        /// and sight is a chest-to-chest linecast against layer 8. Aire pushes with 10 and the
        /// others with 6.
        /// </summary>
        void ReleaseRadial(Skill s)
        {
            Vfx.Radial(element, transform.position + Vector3.up * 0.8f, s.radius, 0.45f);
            foreach (var f in app.fighters)
            {
                if (f == this || !f.Alive) continue;
                if ((f.transform.position - transform.position).sqrMagnitude < s.radius * s.radius && !Physics.Linecast(transform.position + Vector3.up, f.transform.position + Vector3.up, 256))
                    f.Hit(s.damage, this, (f.transform.position - transform.position).normalized, element == Element.Aire ? 10 : 6);
            }
        }
        /// <summary>
        /// The order of checks matters: a dead or rolling fighter ignores the hit entirely, and an
        /// active shield blocks damage, knockback and status effects alike.
        /// </summary>
        public void Hit(float amount, Fighter source, Vector3 direction, float push = 4)
        {
            if (app.NetworkClient) return;
            if (!Alive || dodgeTime > 0) return; if (shieldTime > 0) { VisualBurst.Spawn(transform.position + Vector3.up, Catalog.Tint(element), 1, 0.2f); if (this == app.player) app.message = "Bloqueo"; return; }
            // Knockback adds up across hits on the flat plane and fades in Update.
            Health = Mathf.Max(0, Health - amount); lastAttacker = source; knockback += new Vector3(direction.x, 0, direction.z) * push;
            // Status depends on the attacker's element: Agua sets a 1.3 s slow and Fuego a 2 s
            // burn. A new hit resets the timer rather than adding to it.
            if (source) { if (source.element == Element.Agua) slowTime = 1.3f; if (source.element == Element.Fuego) burnTime = 2; }
            VisualBurst.Spawn(transform.position + Vector3.up, Catalog.Tint(source ? source.element : element), 0.7f, 0.35f);
            if (this == app.player) { app.hitFlash = 0.2f; app.Sound(100, 0.1f); }
            else if (source == app.player) app.hitMarker = 0.16f;
            if (Health <= 0)
            {
                DeathSide side = DeathSide.None;
                // When the hit direction is nearly zero, the side comes from where the attacker
                // stands. Self-inflicted hits and hits with no source use DeathSide.None.
                if (source && source != this) { var dir = new Vector3(direction.x, 0, direction.z); if (dir.sqrMagnitude < 0.001f) dir = transform.position - source.transform.position; side = DeathAnimations.Classify(rig.transform.forward, dir); }
                // Disabling the motor freezes the body. Only a kill by another fighter scores, and
                // every death goes on to the elimination check.
                rig.BeginDeath(side); Sprinting = false; motor.enabled = false; respawnTime = 3; if (source && source != this) { source.score++; source.roundScore++; app.Feed(source.displayName + " derrotó a " + displayName); } else app.Feed(displayName + " cayó fuera de la arena"); app.CheckElimination();
            }
        }
        public static bool IsRearImpact(Vector3 forward, Vector3 incoming) { return DeathAnimations.Classify(forward, incoming) == DeathSide.Back; }
        void Update()
        {
            if (app && app.NetworkClient)
            {
                if (hasNetworkPosition)
                {
                    // Blend factor 1−e^(−30·dt): at 60 fps that is about 0.39 per frame. Unscaled
                    // time keeps the smoothing running even when the time scale is changed.
                    transform.position = Vector3.Lerp(transform.position, networkPosition, 1 - Mathf.Exp(-30 * Time.unscaledDeltaTime));
                    transform.rotation = Quaternion.Slerp(transform.rotation, networkRotation, 1 - Mathf.Exp(-30 * Time.unscaledDeltaTime));
                }
                return;
            }
            if (app == null || !app.Playing) return; float dt = Time.deltaTime;
            // Outside mode 0 (respawning) or training, a dead fighter stays down until something else
            // resets it.
            if (!Alive) { respawnTime -= dt; if (respawnTime <= 0 && (app.config.mode == 0 || app.config.training)) ResetFighter(); return; }
            for (int i = 0; i < 4; i++) cooldown[i] = Mathf.Max(0, cooldown[i] - dt);
            // Every timer clamps at zero, so checks like shieldTime > 0 end cleanly.
            shieldCooldown = Mathf.Max(0, shieldCooldown - dt); dodgeCooldown = Mathf.Max(0, dodgeCooldown - dt); shieldTime = Mathf.Max(0, shieldTime - dt); dodgeTime = Mathf.Max(0, dodgeTime - dt); slowTime = Mathf.Max(0, slowTime - dt); castLock = Mathf.Max(0, castLock - dt); rootTime = Mathf.Max(0, rootTime - dt); heavyTime = Mathf.Max(0, heavyTime - dt);
            // Refilling from 0 to 100 takes about 7.1 s for Agua and 8.3 s for other elements.
            Energy = Mathf.Min(100, Energy + dt * (element == Element.Agua ? 14 : 12));
            // Burn removes 2 health every 0.5 s, about four ticks over a 2 s burn, and never
            // brings Health below 1, so a burn alone cannot kill.
            if (burnTime > 0) { burnTime -= dt; burnTick += dt; if (burnTick >= 0.5f) { burnTick = 0; Health = Mathf.Max(1, Health - 2); } }
            if (shieldTime > 0)
            {
                if (!shieldVisual)
                {
                    if (element == Element.Tierra)
                    {
                        // The wall is parented to the arena and placed 1.6 ahead in world space,
                        // so it stays put when the fighter moves. It starts at 5% height.
                        var forward = transform.forward;
                        wallRise = 0;
                        shieldVisual = Vfx.StoneWall(app.arena.transform,
                            transform.position + forward * 1.6f,
                            Quaternion.LookRotation(forward), 3.4f, 2.6f, 0.70f);
                        Art.Layer(shieldVisual.transform, 8);
                        shieldVisual.transform.localScale = new Vector3(1f, 0.05f, 1f);
                    }
                    else if (element == Element.Fuego)
                        shieldVisual = Vfx.FireAura(transform);
                    else if (element == Element.Agua)
                    {
                        var forward = transform.forward;
                        wallRise = 0;
                        shieldVisual = Vfx.WaterWall(app.arena.transform,
                            transform.position + forward * 1.5f,
                            Quaternion.LookRotation(forward), 3.6f, motor.height * 1.5f, 0.80f);
                        Art.Layer(shieldVisual.transform, 8);
                        shieldVisual.transform.localScale = new Vector3(1f, 0.05f, 1f);
                    }
                    else
                    {
                        // The remaining elements get a hidden shape; Aire's visible effect is the
                        // bursts spawned further below.
                        shieldVisual = Art.Poly("EC_shield", transform, Vector3.up,
                            new Vector3(1.35f, 2.1f, 1.35f), Catalog.Tint(element) * 0.8f,
                            8, 0.9f, false);
                        shieldVisual.GetComponent<Renderer>().enabled = false;
                    }
                }
                if (element == Element.Tierra)
                {
                    // At 14 per second, the earth wall reaches full height in about 0.07 s.
                    wallRise = Mathf.Min(1f, wallRise + dt * 14f);
                    shieldVisual.transform.localScale =
                        new Vector3(1f, Mathf.Max(0.05f, wallRise), 1f);
                }
                else if (element == Element.Agua)
                {
                    float waveTarget = 1f;
                    if (rig && rig.animator)
                    {
                        // Use the visible wave bounds, including the raised arms, rather than CharacterController height.
                        var left = rig.animator.GetBoneTransform(HumanBodyBones.LeftHand);
                        var right = rig.animator.GetBoneTransform(HumanBodyBones.RightHand);
                        if (left && right)
                            waveTarget = Mathf.InverseLerp(0.5f, 1.75f, (left.position.y + right.position.y) * 0.5f - transform.position.y);
                    }
                    // Taking the larger of the two values means the water wall only grows while
                    // the shield holds, even when the hands drop.
                    wallRise = Mathf.Max(wallRise, Mathf.MoveTowards(wallRise, waveTarget, dt * 8f));
                    shieldVisual.transform.localScale = new Vector3(1f, Mathf.Max(0.05f, wallRise), 1f);
                }
                else if (element == Element.Aire && Time.frameCount % 8 == 0)
                    VisualBurst.Spawn(transform.position + Vector3.up + transform.right * Mathf.Sin(Time.time * 10) * 0.65f, Catalog.Tint(element), 0.45f, 0.2f);
            }
            else if (shieldVisual)
            {
                // When the shield ends, earth and water walls leave through their collapse
                // effects; other visuals are removed.
                if (element == Element.Tierra) Vfx.WallCrumble(shieldVisual);
                else if (element == Element.Agua) Vfx.WaterWallCollapse(shieldVisual);
                else Art.Clean(shieldVisual.transform);
                shieldVisual = null;
            }
            // Input comes from exactly one source, in priority order: bot, then remote player,
            // then local keyboard.
            Vector3 move = Vector3.zero; bool sprint = false;
            if (bot) move = Bot();
            else if (remoteControlled)
            {
                var input = app.network.RemoteInput(index);
                move = input.move;
                sprint = input.sprint;
                if (input.forward.sqrMagnitude > 0.01f) facing = input.forward;
                // The remote edge bits are 1 for slot 0, 2 for slot 1, 4 for jump, 8 for dodge and
                // 16 for shield. The held left and right buttons retry slots 2 and 3 every frame,
                // and Cast's gates throttle them.
                if ((input.edges & 4) != 0) Jump();
                if ((input.edges & 8) != 0) Dodge(move);
                if ((input.edges & 16) != 0) Shield();
                if ((input.edges & 1) != 0) Cast(0, input.aim);
                if ((input.edges & 2) != 0) Cast(1, input.aim);
                if (input.left) Cast(2, input.aim);
                if (input.right) Cast(3, input.aim);
            }
            else if (app.LocalInputEnabled)
            {
                Vector3 f = app.cameraRig.FlatForward; Vector3 r = app.cameraRig.FlatRight;
                // Keys map onto the camera's flat axes. Clamping keeps diagonals from being
                // faster: W+D gives length 1.414, cut down to 1.
                move = f * ((Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)) + r * ((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0)); move = Vector3.ClampMagnitude(move, 1);
                if (Input.GetKeyDown(KeyCode.Space)) Jump();
                if (Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.C)) Dodge(move);
                if (Input.GetKeyDown(KeyCode.F)) Shield();
                // Aim runs from chest height (1.25) to the camera's aim point.
                Vector3 a = app.cameraRig.AimPoint() - (transform.position + Vector3.up * 1.25f);
                if (Input.GetKeyDown(KeyCode.Q)) Cast(0, a);
                if (Input.GetKeyDown(KeyCode.E)) Cast(1, a);
                if (Input.GetMouseButton(0)) Cast(2, a); if (Input.GetMouseButton(1)) Cast(3, a);
                facing = f;
                sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            // Holding a small downward speed while grounded keeps isGrounded steady between
            // frames.
            if (motor.isGrounded && velocity.y < 0) velocity.y = -2;
            velocity.y -= 22 * dt;
            bool heavyAttacking = rig.TorsoAttack;
            // Bots never sprint. A torso attack still allows sprinting during castLock.
            Sprinting = !bot && move.sqrMagnitude > 0.01f && sprint &&
                        shieldTime <= 0 && dodgeTime <= 0 && (castLock <= 0 || heavyAttacking) &&
                        heavyTime <= 0;
            // A roll moves at 1.15× speed, and rooting zeroes input speed while gravity and
            // knockback still apply. Otherwise the factors multiply: for base speed 6, sprinting
            // while slowed gives 6·1.6·0.65 = 6.24, and shielding scales by 0.35.
            Vector3 speed = dodgeTime > 0 ? dodgeDirection * Catalog.Speed(element) * RollSpeedMultiplier : rootTime > 0 ? Vector3.zero : move * Catalog.Speed(element) * (Sprinting ? SprintMultiplier : 1) * (slowTime > 0 ? RollDuration : 1) * (castLock > 0 && !heavyAttacking ? 0.75f : 1) * (heavyTime>0?RollDuration:1) * (shieldTime>0?0.35f:1);
            Vector3 before = transform.position;
            motor.Move((speed + velocity + knockback) * dt);
            // Knockback loses about 15% per frame at 60 fps.
            knockback = Vector3.Lerp(knockback, Vector3.zero, dt * 9);
            Vector3 actualPlanar = transform.position - before; actualPlanar.y = 0f;
            // Counts as moving only if there is input and the actual flat speed exceeds 0.1
            // units/s, so pushing against a wall plays no walk animation and raises no dust.
            bool locomoting = move.sqrMagnitude > 0.01f && actualPlanar.sqrMagnitude > dt * dt * 0.01f;
            if (!locomoting) Sprinting = false;
            dustCooldown = Mathf.Max(0, dustCooldown - dt);
            if (motor.isGrounded && dustCooldown <= 0 &&
                ((locomoting && !wasLocomoting) || (Sprinting && !wasSprinting)))
            {
                Vfx.DashSmoke(transform.position, -move.normalized, Sprinting ? 1.35f : 1f);
                dustCooldown = 0.3f;
            }
            if (locomoting && motor.isGrounded)
            {
                // Steps raise dust every 0.3 s when sprinting and 0.45 s when walking. Resetting
                // to 0.2 when stopped makes the first walking puff come after 0.25 s.
                stepDust += dt;
                if (stepDust >= (Sprinting ? 0.3f : 0.45f))
                {
                    stepDust = 0;
                    Vfx.DashSmoke(transform.position, -move.normalized, Sprinting ? 0.7f : 0.55f);
                }
            }
            else stepDust = 0.2f;
            wasLocomoting = locomoting; wasSprinting = Sprinting;
            if (facing.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing), dt * 15);
            // motionYaw is the angle of the roll or move direction relative to the body's facing,
            // used to pick the directional animation.
            rig.move = locomoting ? move.magnitude : 0; rig.sprint = Sprinting; rig.defense = shieldTime; rig.dodge = dodgeTime; rig.motionYaw = Vector3.SignedAngle(transform.forward, dodgeTime > 0 ? dodgeDirection : move, Vector3.up);
            // Falling below -7 counts as a death with no source, so nobody scores.
            if (transform.position.y < -7) Hit(9999, null, Vector3.zero, 4);
        }
        Vector3 Bot()
        {
            // In training, passive bots stand still and never attack.
            if (app.config.training && app.passiveBots) return Vector3.zero;
            think -= Time.deltaTime; attackThink -= Time.deltaTime;
            if (think <= 0)
            {
                // Every 0.3 s the bot picks the nearest living fighter as its target.
                think = 0.3f; target = null; float best = float.MaxValue;
                foreach (var f in app.fighters)
                {
                    if (f == this || !f.Alive) continue;
                    float d = (f.transform.position - transform.position).sqrMagnitude;
                    if (d < best) { best = d; target = f; }
                }
            }
            if (!target) return Vector3.zero;
            Vector3 to = target.transform.position - transform.position; to.y = 0; float dist = to.magnitude; Vector3 dir = to.normalized; facing = dir;
            // Beyond 11 units the bot closes in, under 5 it backs off, and in between it strafes
            // at 0.6 speed.
            Vector3 moveDir = dist > 11 ? dir : (dist < 5 ? -dir : Vector3.Cross(Vector3.up, dir) * strafe * 0.6f);
            // An obstacle on layer 8 within 1.8 ahead turns the move 90°. A step with no SafeStep
            // 2 units ahead is redirected toward the world origin, or cancelled.
            if (Physics.SphereCast(transform.position + Vector3.up * 0.7f, 0.4f, moveDir, out _, 1.8f, 256)) moveDir = Vector3.Cross(Vector3.up, moveDir) * strafe;
            if (!app.arena.SafeStep(transform.position + moveDir * 2)) { moveDir = -transform.position.normalized; if (!app.arena.SafeStep(transform.position + moveDir * 2)) moveDir = Vector3.zero; }
            if (attackThink <= 0 && dist < 26 && !Physics.Linecast(transform.position + Vector3.up * 1.3f, target.transform.position + Vector3.up * 1.1f, 256))
            {
                // Difficulty 0, 1 and any other value give attack intervals of 0.9, 0.55 and 0.32
                // s, with aim spread of 0.17, 0.07 and 0.02.
                int d = app.config.difficulty; attackThink = d == 1 ? 0.55f : d == 0 ? 0.9f : 0.32f; float spread = d == 1 ? 0.07f : d == 0 ? 0.17f : 0.02f;
                Vector3 aim = (target.transform.position + Vector3.up * 1.1f - transform.position - Vector3.up * 1.25f).normalized + UnityEngine.Random.insideUnitSphere * spread;
                // From 5 units out, the odds are slot 3 at 35%, slot 1 at 22.75% and slot 2 at
                // 42.25%; closer in, it always uses slot 0.
                Cast(dist < 5 ? 0 : UnityEngine.Random.value > 0.65f ? 3 : UnityEngine.Random.value > 0.65f ? 1 : 2, aim);
                // At difficulty 2, the shield chance is 22% and the dodge chance 20%. A shield
                // that succeeds makes the following Dodge fail.
                if (UnityEngine.Random.value < 0.12f + d * 0.05f) Shield();
                if (UnityEngine.Random.value < 0.08f + d * 0.06f) Dodge(Vector3.Cross(Vector3.up, dir) * strafe);
            }
            return moveDir;
        }
        public NetFighterState CaptureNetworkState()
        {
            return new NetFighterState
            {
                id = index, position = transform.position, rotation = transform.rotation,
                health = Health, energy = Energy, score = score, roundScore = roundScore, roundWins = roundWins,
                bot = bot, sprint = Sprinting, dead = !Alive, shield = shieldTime, dodge = dodgeTime,
                shieldCooldown = shieldCooldown, dodgeCooldown = dodgeCooldown, respawn = respawnTime,
                move = rig.move, motionYaw = rig.motionYaw, cooldown = (float[])cooldown.Clone(),
                attackSerial = networkAttackSerial, attackSlot = networkAttackSlot, death = rig.DeathState
            };
        }
        public void ApplyNetworkState(NetFighterState state)
        {
            bool wasDead = !Alive;
            // A drop in received health on the local player triggers the hit flash.
            if (Health > state.health && this == app.player) app.hitFlash = 0.2f;
            Health = Mathf.Clamp(state.health, 0, MaxHealth); Energy = Mathf.Clamp(state.energy, 0, 100);
            score = state.score; roundScore = state.roundScore; roundWins = state.roundWins; bot = state.bot;
            networkPosition = state.position; networkRotation = state.rotation;
            // The fighter snaps to the received pose on the first snapshot, on a jump over 4
            // units, or on a change between dead and alive; otherwise Update smooths toward it.
            if (!hasNetworkPosition || Vector3.Distance(transform.position, networkPosition) > 4f || wasDead != state.dead)
            { transform.position = networkPosition; transform.rotation = networkRotation; }
            hasNetworkPosition = true;
            shieldTime = state.shield; dodgeTime = state.dodge; shieldCooldown = state.shieldCooldown;
            dodgeCooldown = state.dodgeCooldown; respawnTime = state.respawn; Sprinting = state.sprint;
            for (int i = 0; i < 4; i++) cooldown[i] = state.cooldown[i];
            // The motor stays off on clients so it doesn't fight the pose writes.
            motor.enabled = false;
            if (wasDead && !state.dead) rig.ResetPose();
            if (state.dead) rig.ApplyNetworkDeath(state.death);
            else if (state.attackSerial != lastRemoteAttack && state.attackSlot >= 0 && state.attackSlot < 4)
                rig.PlayAttack(state.attackSlot);
            // The serial is recorded even while dead, so a stale attack is not replayed on
            // revival.
            lastRemoteAttack = state.attackSerial;
            rig.move = state.move; rig.motionYaw = state.motionYaw; rig.sprint = state.sprint; rig.defense = state.shield; rig.dodge = state.dodge;
        }
    }
}
