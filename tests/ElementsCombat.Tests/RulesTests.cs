/*
 * Tests the rules that need no booted engine. ProfileStore runs against a fresh temporary folder
 * for each test instance, which Dispose deletes. The pure rules covered are catalog slot clamping,
 * death-side classification, NetInput sanitizing, room-name cleaning, MatchConfig clamping and the
 * NetMessage JSON round trip.
 */
using System;
using System.IO;
using ElementsCombat;
using UnityEngine;
using Xunit;

namespace ElementsCombat.Tests
{
    public class ProfileStoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance; xUnit builds one instance per test, so tests never share a save
        /// folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "ec-profiles-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The save file that ProfileStore reads and writes inside root.
        /// </summary>
        string File_ => Path.Combine(root, "profiles-v1.json");
        /// <summary>
        /// Deleted recursively, since the store writes at least the profiles file.
        /// </summary>
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        /// <summary>
        /// The first store seeds slot 0 with Nara and writes the file. A profile created in slot 4
        /// reloads with its name trimmed and shortened to "Guerrero del Cañón", its element, and
        /// the victories saved after creation. Untouched slot 1 reloads as null.
        /// </summary>
        [Fact]
        public void FirstRunSeedsNaraAndTheBookReloads()
        {
            var store = new ProfileStore(root);
            Assert.Equal("Nara", store.Book.slots[0].name);
            Assert.Equal(Element.Agua, store.Book.slots[0].element);
            Assert.True(File.Exists(File_));
            Assert.True(store.Create(4, "  Guerrero del Cañón de Fuego  ", Element.Fuego));
            store.Book.slots[4].victories = 3;
            Assert.True(store.Save());

            var again = new ProfileStore(root);
            Assert.Equal("", again.Error);
            Assert.Equal("Guerrero del Cañón", again.Book.slots[4].name);
            Assert.Equal(Element.Fuego, again.Book.slots[4].element);
            Assert.Equal(3, again.Book.slots[4].victories);
            Assert.Null(again.Book.slots[1]);
        }

        /// <summary>
        /// Create refuses a name of only spaces, slot 0 already held by Nara, and slots -1 and 10.
        /// Nara stays unchanged.
        /// </summary>
        [Fact]
        public void CreateRefusesBlankNamesUsedSlotsAndSlotsOutOfRange()
        {
            var store = new ProfileStore(root);
            Assert.False(store.Create(1, "   ", Element.Aire));
            Assert.False(store.Create(0, "Bram", Element.Tierra));
            Assert.False(store.Create(-1, "Bram", Element.Tierra));
            Assert.False(store.Create(10, "Bram", Element.Tierra));
            Assert.Equal("Nara", store.Book.slots[0].name);
        }

        /// <summary>
        /// Malformed JSON sets Error and blocks both Save and Create, so the unreadable file is
        /// left byte for byte. Valid JSON with an empty slots array is still rejected as an invalid
        /// format.
        /// </summary>
        [Fact]
        public void UnreadableFileSetsErrorKeepsTheFileAndRefusesSaves()
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(File_, "{ esto no es json");
            var store = new ProfileStore(root);
            Assert.StartsWith("No se pudo leer el guardado", store.Error);
            Assert.False(store.Save());
            Assert.False(store.Create(1, "Kael", Element.Fuego));
            Assert.Equal("{ esto no es json", File.ReadAllText(File_));

            File.WriteAllText(File_, "{\"slots\":[]}");
            Assert.Contains("Formato inválido", new ProfileStore(root).Error);
        }
    }

    public class RulesTests
    {
        /// <summary>
        /// Slots 7 and -2 lie outside an element's skills but still resolve to a named catalog
        /// entry instead of throwing.
        /// </summary>
        [Fact]
        public void CatalogGetClampsTheSlot()
        {
            Assert.Equal("Lanza de hielo", Catalog.Get(Element.Agua, 7).name);
            Assert.Equal("Ruptura", Catalog.Get(Element.Tierra, -2).name);
        }

        /// <summary>
        /// Facing forward, a hit direction of back gives Front and right gives Left. Direction
        /// (0,5,1) still gives Back, so its height does not change the side. A facing of straight
        /// up or a zero direction gives None.
        /// </summary>
        [Fact]
        public void DeathClassifyGivesTheSideTheHitCameFrom()
        {
            var forward = Vector3.forward;
            Assert.Equal(DeathSide.Front, DeathAnimations.Classify(forward, Vector3.back));
            Assert.Equal(DeathSide.Back, DeathAnimations.Classify(forward, new Vector3(0, 5, 1)));
            Assert.Equal(DeathSide.Left, DeathAnimations.Classify(forward, Vector3.right));
            Assert.Equal(DeathSide.Right, DeathAnimations.Classify(forward, Vector3.left));
            Assert.Equal(DeathSide.None, DeathAnimations.Classify(Vector3.up, Vector3.back));
            Assert.Equal(DeathSide.None, DeathAnimations.Classify(forward, Vector3.zero));
            // A death from behind plays the set's back clip, the one preloaded.
            Assert.Equal(ElementAnimations.Get(Element.Tierra).deathBack, DeathAnimations.PickState(Element.Tierra, DeathSide.Back));
        }

        /// <summary>
        /// NaN, infinity and a negative sequence make Sanitize fail. Otherwise the input is
        /// reshaped: move (3,2,4) loses its y and becomes unit length, (0.6, 0, 0.8); a zero aim
        /// becomes forward; forward (0,0,9) is normalized; edges 0xFF keeps only its low five bits,
        /// 31.
        /// </summary>
        [Fact]
        public void NetInputSanitizeRejectsNonFiniteAndClampsTheRest()
        {
            var bad = new NetInput { move = new Vector3(float.NaN, 0, 0) };
            Assert.False(bad.Sanitize());
            Assert.False(new NetInput { aim = new Vector3(0, float.PositiveInfinity, 0) }.Sanitize());
            Assert.False(new NetInput { sequence = -1 }.Sanitize());

            var input = new NetInput { move = new Vector3(3, 2, 4), aim = Vector3.zero, forward = new Vector3(0, 0, 9), edges = 0xFF };
            Assert.True(input.Sanitize());
            Assert.Equal(0, input.move.y);
            Assert.Equal(1f, input.move.magnitude, 4);
            Assert.Equal(Vector3.forward, input.aim);
            Assert.Equal(1f, input.forward.z, 4);
            Assert.Equal(31, input.edges);
        }

        /// <summary>
        /// A blank name becomes "Sala", angle brackets are dropped and line breaks become spaces,
        /// and 50 characters are cut to 32.
        /// </summary>
        [Fact]
        public void SafeNameStripsMarkupAndCapsTheLength()
        {
            Assert.Equal("Sala", LanDiscovery.SafeName("  "));
            Assert.Equal("a b c", LanDiscovery.SafeName("<a\nb\rc>"));
            Assert.Equal(32, LanDiscovery.SafeName(new string('x', 50)).Length);
        }

        /// <summary>
        /// Each out-of-range field moves to its nearest bound: mode 5 becomes 1, bots 0 becomes 1,
        /// map -1 becomes 0, minutes 9 becomes 5, rounds 0 becomes 1, and difficulty 3 becomes 2.
        /// </summary>
        [Fact]
        public void MatchConfigClampKeepsEveryFieldInRange()
        {
            var config = new MatchConfig { mode = 5, bots = 0, map = -1, minutes = 9, rounds = 0, difficulty = 3 };
            config.Clamp();
            Assert.Equal((1, 1, 0, 5, 1, 2), (config.mode, config.bots, config.map, config.minutes, config.rounds, config.difficulty));
        }

        [Fact]
        public void NetMessageSurvivesJsonBothWays()
        {
            var message = new NetMessage
            {
                type = "state", round = 2, remaining = 61.5f,
                config = new MatchConfig { map = 1, bots = 2 },
                fighters = new[] { new NetFighterState { id = 3, position = new Vector3(1, 2, 3), rotation = Quaternion.Euler(0, 90, 0), cooldown = new[] { 0f, 1.5f, 0, 0 }, death = "DeathBack" } },
                shots = new[] { new NetShot { id = 7, element = 2, position = new Vector3(4, 5, 6), velocity = Vector3.forward * 20, radius = .4f } },
                players = new[] { new NetPlayer { id = 1, name = "Kael", element = 2 } }
            };
            string json = JsonUtility.ToJson(message);
            // Computed properties such as vector magnitude must not be written to the JSON.
            Assert.DoesNotContain("magnitude", json);
            var back = JsonUtility.FromJson<NetMessage>(json);
            // protocol is never set on the message, yet it comes back as EC-ONLINE-1.
            Assert.Equal(("state", 2, 61.5f, "EC-ONLINE-1"), (back.type, back.round, back.remaining, back.protocol));
            Assert.Equal(1, back.config.map);
            Assert.Equal(new Vector3(1, 2, 3), back.fighters[0].position);
            Assert.Equal(1.5f, back.fighters[0].cooldown[1]);
            Assert.Equal(Quaternion.Euler(0, 90, 0), back.fighters[0].rotation);
            Assert.Equal(new Vector3(0, 0, 20), back.shots[0].velocity);
            Assert.Equal("Kael", back.players[0].name);
            // Serializing the parsed copy reproduces the original text exactly.
            Assert.Equal(JsonUtility.ToJson(back), json);
        }
    }
}
