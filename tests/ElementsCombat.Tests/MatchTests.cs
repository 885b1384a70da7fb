/*
 * Plays whole matches the way a player would, by clicking through the menus and then stepping
 * engine frames, and checks the arena, the HUD, input, pausing, spell hits, scoring, round flow
 * and training. Start walks the menus to the setup screen, writes the match settings and waits for
 * the Match screen. Put, Kill and Press change fighters or input between frames. Each test boots a
 * fresh game through GameTest, so no two tests share a world or a profile folder.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElementsCombat.Tests
{
    public class MatchTests : GameTest
    {
        /// <summary>Starts a match as the menus do: the mode chosen, profile 0 selected, the setup, "Iniciar partida".</summary>
        GameApp Start(int map = 0, int mode = 0, int bots = 3, int rounds = 1, bool training = false)
        {
            Boot();
            // Training goes straight to profile choice; solo play first needs JUGAR, then SOLO.
            if (training) Click("ENTRENAMIENTO"); else { Click("JUGAR"); Click("SOLO"); }
            Click("01"); Click("Seleccionar");
            Assert.Equal(ScreenId.Setup, app.screen);
            // The settings are written onto app.config after the Setup screen is up and before
            // "Iniciar partida" reads them. With minutes = 1, a round clock starts at 60, as the
            // round test checks.
            app.config.map = map; app.config.mode = mode; app.config.bots = bots; app.config.rounds = rounds;
            app.config.minutes = 1; app.config.difficulty = 0;
            Click("Iniciar partida");
            Assert.True(Until(() => app.screen == ScreenId.Match, 60));
            // Twenty extra frames run before any test inspects positions or the HUD.
            Frames(20);
            return app;
        }
        /// <summary>Places a fighter the way the game teleports one: controller off, move, controller on.</summary>
        static void Put(Fighter f, Vector3 p) { f.motor.enabled = false; f.transform.position = p; f.motor.enabled = true; }
        /// <summary>
        /// Both timers are cleared first, then the fighter takes a 9999 hit, far above the 200
        /// health the HUD shows.
        /// </summary>
        static void Kill(Fighter f, Fighter by) { f.shieldTime = f.dodgeTime = 0; f.Hit(9999, by, Vector3.forward); }
        /// <summary>
        /// Only one frame runs, so the key is seen by exactly that frame's update.
        /// </summary>
        static void Press(KeyCode key) { Input.pressed.Add(key); Frames(1); }

        /// <summary>
        /// The same checks run on map 0 and map 1.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void SoloMatchStandsOnTheArenaTakesInputAndPauses(int map)
        {
            Start(map);
            Assert.Equal(4, app.fighters.Count);
            // Every fighter must be grounded with y within ±0.02 of the arena floor.
            Assert.All(app.fighters, f => { Assert.True(f.motor.isGrounded, f.displayName); Assert.InRange(f.transform.position.y, -.02f, .02f); });
            Assert.True(app.arena.SafeStep(app.arena.Spawns[0]));
            // (24, 0, 24) is expected to be a point the arena rejects as a step.
            Assert.False(app.arena.SafeStep(new Vector3(24, 0, 24)));
            string hud = Texts();
            foreach (var text in new[] { "NARA", "200 / 200", "RONDA 1 / 1", "PUNTUACIÓN", "Marea", "Corriente", "Gota", "Lanza de hielo", "F · Escudo listo" })
                Assert.Contains(text, hud);
            // Exactly four drawn textures may be real icons; the plain white texture is left out
            // of the count.
            Assert.Equal(4, GUI.last.Count(d => d.kind == "texture" && d.texture is Texture2D icon && icon != Texture2D.whiteTexture));

            var p = app.player; float z = p.transform.position.z, yaw = app.cameraRig.yaw, energy = p.Energy;
            // W and a mouse x of 5 are held for 30 frames, then released together.
            Input.held.Add(KeyCode.W); Input.mouseX = 5; Frames(30); Input.held.Clear();
            // Walking forward must lower z by more than 1.5.
            Assert.True(p.transform.position.z < z - 1.5f, "W walks the camera's way");
            Assert.True(p.motor.isGrounded && Mathf.Abs(p.transform.position.y) < .02f);
            // The yaw must end exactly 10 above the snapshot, to 3 decimals.
            Assert.Equal(yaw + 10, app.cameraRig.yaw, 3);
            Press(KeyCode.Q);
            // Q must start cooldown slot 0 above 6 and use more than 20 energy.
            Assert.True(p.cooldown[0] > 6 && p.Energy < energy - 20);

            // Escape is followed by one more frame before the screen is checked.
            Press(KeyCode.Escape); Frames(1);
            Assert.Equal(ScreenId.Pause, app.screen);
            Assert.Equal(new[] { "Continuar", "Opciones", "Volver al menú" }, Buttons());
            var before = app.fighters.Select(f => f.transform.position).ToArray(); float clock = app.remaining;
            Frames(30);
            // While paused, no fighter may move over 30 frames and the round clock must not
            // change.
            Assert.Equal(before, app.fighters.Select(f => f.transform.position).ToArray());
            Assert.Equal(clock, app.remaining);
            Press(KeyCode.Escape);
            Assert.Equal(ScreenId.Match, app.screen);
            // Resuming must set timeScale back to 1.
            Assert.Equal(1, Time.timeScale);
        }

        [Fact]
        public void ProjectilesHitAguaSlowsAndFuegoBurns()
        {
            Start(training: true);
            Fighter p = app.player, target = app.fighters[1], fuego = app.fighters[2];
            // The target stands 4 units toward -z from the player, and the Fuego fighter 5 units
            // toward +x.
            Put(p, new Vector3(0, 0, 10)); Put(target, new Vector3(0, 0, 6)); Put(fuego, new Vector3(5, 0, 10));
            Frames(5);
            // Left click casts Gota at the point under the crosshair: the fighter in front.
            Input.mouse[0] = true; Frames(1); Input.mouse[0] = false;
            Assert.True(Until(() => target.Health < target.MaxHealth, 60));
            // The Gota hit must take exactly 14 health and leave a slow.
            Assert.Equal(target.MaxHealth - 14, target.Health);
            Assert.True(target.slowTime > 0);

            // Cast gets the direction from the Fuego fighter to the player and must report that
            // the cast went off.
            Assert.True(fuego.Cast(2, p.transform.position - fuego.transform.position));
            // The ball travels along -x, and its flame tongues point back along +x.
            var tongues = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "fire_tongue").ToArray();
            Assert.NotEmpty(tongues); Assert.All(tongues, t => Assert.True(t.forward.x > .5f));
            Assert.True(Until(() => p.Health < p.MaxHealth, 60));
            Assert.Equal(p.MaxHealth - 12, p.Health);
            Assert.True(p.burnTime > 0);
        }

        [Fact]
        public void CloseBurstHitsInsideItsRadiusButNotThroughCover()
        {
            Start(training: true);
            var cover = app.arena.GetComponentsInChildren<MeshCollider>().First(c => c.name == "EC_Cover").transform.position;
            // The cover's height is dropped so that all fighters are placed on the floor beside
            // it.
            cover.y = 0;
            Fighter tierra = app.fighters[1], near = app.fighters[0], hidden = app.fighters[2], far = app.fighters[3];
            // The caster stands 2.5 to the cover's -x side; near is 3 away toward -z, hidden is 5
            // away behind the cover, and far is 6 away toward +z.
            Put(tierra, cover + new Vector3(-2.5f, 0, 0));
            Put(near, cover + new Vector3(-2.5f, 0, -3));
            Put(hidden, cover + new Vector3(2.5f, 0, 0));
            Put(far, cover + new Vector3(-2.5f, 0, 6));
            Frames(5);
            // The hits are checked with no frame stepped, so the burst must apply its damage
            // inside Cast.
            Assert.True(tierra.Cast(0, Vector3.forward));
            // Only the fighter 3 away, in the clear, loses 38; those at 5 behind cover and at 6 in
            // open ground are untouched.
            Assert.Equal(near.MaxHealth - 38, near.Health);
            Assert.Equal(hidden.MaxHealth, hidden.Health);
            Assert.Equal(far.MaxHealth, far.Health);
        }

        [Fact]
        public void AguaWaterBeamDamagesTheFighterInFront()
        {
            Start(training: true);
            Fighter p = app.player, ahead = app.fighters[1], behind = app.fighters[2];
            // One fighter stands 3 units toward -z from the player, the other 3 toward +z.
            Put(p, new Vector3(0, 0, 10)); Put(ahead, new Vector3(0, 0, 7)); Put(behind, new Vector3(0, 0, 13));
            Frames(5);
            Press(KeyCode.Q);
            // Seventy frames give the beam time to run out before damage is read.
            Frames(70);
            Assert.Equal(ahead.MaxHealth - 26, ahead.Health);
            Assert.Equal(behind.MaxHealth, behind.Health);
        }

        [Fact]
        public void ModeZeroRespawnsAndTheClockRunsTheRoundsToResults()
        {
            Start(bots: 1, rounds: 2);
            Fighter p = app.player, bot = app.fighters[1];
            // The win count is read before the match so the saved count can be compared after it.
            int victories = app.profiles.Book.slots[0].victories;
            Kill(bot, p);
            Assert.Equal(1, p.score);
            Assert.Equal("Nara derrotó a Bot 1", app.feed);
            Frames(1);
            Assert.Contains("Nara derrotó a Bot 1", Texts());
            Assert.True(Until(() => bot.Alive, 120, 1 / 30f));
            Assert.Equal(bot.MaxHealth, bot.Health);
            // A fallen bot must come back to respawn point 1 with full health.
            Assert.Equal(app.arena.Respawn(1), bot.transform.position);

            // Setting the clock to .01 ends the round on the next frame while Nara leads 1 to 0.
            app.remaining = .01f; Frames(1);
            Assert.Equal("NARA GANA LA RONDA", app.message);
            // The player is moved away so the next check proves that the round reset puts Nara
            // back on respawn point 0.
            Put(p, new Vector3(3, 0, 3));
            Assert.True(Until(() => app.round == 2, 90, 1 / 30f));
            Assert.Equal(app.arena.Respawn(0), p.transform.position);
            Assert.Equal(0, p.roundScore);
            Assert.Equal(60, app.remaining);

            app.remaining = .01f; Frames(1);
            // No one scores in round 2, so that round is a draw.
            Assert.Equal("RONDA EMPATADA", app.message);
            Assert.True(Until(() => app.screen == ScreenId.Results, 90, 1 / 30f));
            // A new ProfileStore reads the saved book again, so the win must already be written to
            // the data folder.
            Assert.Equal(victories + 1, new ProfileStore().Book.slots[0].victories);
        }

        [Fact]
        public void ModeOneKeepsTheFallenDownAndEndsWithTheLastStanding()
        {
            Start(mode: 1, bots: 2);
            Fighter p = app.player, first = app.fighters[1], second = app.fighters[2];
            int victories = app.profiles.Book.slots[0].victories;
            Kill(first, p); Frames(1);
            // In mode 1 the match keeps going while one of the two bots is still up.
            Assert.True(app.Playing);
            // Over 100 frames of 1/30 s the fallen bot must stay down.
            Frames(100, 1 / 30f);
            Assert.False(first.Alive);
            // The second bot is killed only if it is still standing.
            if (second.Alive) Kill(second, p);
            Assert.True(Until(() => app.screen == ScreenId.Results, 90, 1 / 30f));
            Assert.Equal(1, p.roundWins);
            Assert.Equal(victories + 1, new ProfileStore().Book.slots[0].victories);
        }

        [Fact]
        public void TrainingHasNoClockAndTSwitchesThePassiveBots()
        {
            Start(bots: 1, training: true);
            var bot = app.fighters[1]; var at = bot.transform.position; float clock = app.remaining;
            Frames(60);
            Assert.True(app.passiveBots);
            Assert.Equal(clock, app.remaining);
            // A passive bot must neither move more than .01 nor start any cooldown.
            Assert.True(Vector3.Distance(at, bot.transform.position) < .01f && bot.cooldown.All(c => c == 0));
            Press(KeyCode.T);
            Assert.False(app.passiveBots);
            // After T the bot must start a cooldown within the one frame that Press runs.
            Assert.Contains(bot.cooldown, c => c > 0);
        }
    }
}
