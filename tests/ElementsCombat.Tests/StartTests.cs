/*
 * Drives the booted game through the base class's click, type and text helpers. The tests cover
 * the main menu, quitting, creating a profile, cycling the roster, and options that survive a
 * restart. The last case is a corrupt profile file that is reported and kept.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace ElementsCombat.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void BootBuildsTheAppOnTheMainMenu()
        {
            Boot();
            Assert.Equal(ScreenId.Main, app.screen);
            Assert.Equal("Nara", app.profiles.Book.slots[0].name);
            Assert.NotNull(app.network);
            Assert.StartsWith("ELEMENTSCOMBAT", Texts());
            Assert.Equal(new[] { "JUGAR", "PERSONAJES", "ENTRENAMIENTO", "OPCIONES", "SALIR" }, Buttons());
        }

        [Fact]
        public void SalirQuitsWithCodeZero()
        {
            Boot();
            Click("SALIR");
            Assert.Equal(0, Engine.exitCode);
        }

        /// <summary>
        /// A blank name hides the create button. Erase(3) removes those three spaces before the
        /// real name is typed, and the saved name is shortened to "Ana Tierra de los".
        /// </summary>
        [Fact]
        public void NewProfileIsSavedAndListedButNotWithABlankName()
        {
            Boot();
            Click("JUGAR"); Click("SOLO"); Click("02 ");
            Assert.Equal(ScreenId.Create, app.screen);
            ClickAt(400, 350); Type("   ");
            Assert.DoesNotContain("Crear perfil", Buttons());
            GUI.Erase(3); Type("Ana Tierra de los Andes");
            Click("›");
            Click("Crear perfil");
            Assert.Equal(ScreenId.Profiles, app.screen);
            Assert.Contains("02     Ana Tierra de los", Buttons());
            var saved = new ProfileStore(dataDir).Book.slots[1];
            Assert.Equal(("Ana Tierra de los", Element.Tierra), (saved.name, saved.element));
        }

        /// <summary>
        /// Five pages with e % 4 check that the fifth click wraps back to the first element.
        /// </summary>
        [Fact]
        public void RosterCyclesTheElementsAndListsTheirSkills()
        {
            Boot();
            Click("PERSONAJES");
            for (int e = 0; e < 5; e++)
            {
                var element = (Element)(e % 4);
                Assert.Contains(Catalog.Names[e % 4].ToUpper() + " · " + element.ToString().ToUpper(), Texts());
                for (int i = 0; i < 4; i++) Assert.Contains(" · " + Catalog.Get(element, i).name + "  /  ", Texts());
                Click("›");
            }
        }

        [Fact]
        public void SavedOptionsComeBackAtTheNextStartAndEscapeSavesNothing()
        {
            Boot();
            Click("OPCIONES");
            // The slider spans x 100 to 700 for values .3 to 2.5, so sensitivity 2 sits at 100 +
            // 600 × 1.7 / 2.2 ≈ 564. The second click, at x 400, is the middle of another slider,
            // read back as 50%.
            ClickAt(100 + 600 * (2f - .3f) / 2.2f, 355); ClickAt(400, 515);
            Click("Guardar y volver");
            Boot();
            Click("OPCIONES");
            Assert.Contains("2.0\n", Texts()); Assert.Contains("50%", Texts());
            Assert.Equal(2f, app.cameraRig.sensitivity, 2);
            // Moves that slider to its left end, then leaves with Escape, which saves nothing;
            // after the next boot it still reads 50%.
            ClickAt(100, 515);
            UnityEngine.Input.pressed.Add(KeyCode.Escape); Frames(1);
            Assert.Equal(ScreenId.Main, app.screen);
            Boot();
            Click("OPCIONES");
            Assert.Contains("50%", Texts());
        }

        [Fact]
        public void AnUnreadableProfileFileShowsItsErrorAndIsKept()
        {
            Directory.CreateDirectory(dataDir);
            string file = Path.Combine(dataDir, "profiles-v1.json");
            // Truncated JSON that the store cannot parse; after the error is shown, the file must
            // still hold exactly this text.
            File.WriteAllText(file, "{\"slots\": [");
            Boot();
            Click("JUGAR"); Click("SOLO");
            Assert.Contains("No se pudo leer el guardado", Texts());
            Click("02 ");
            Assert.DoesNotContain("Crear perfil", Buttons());
            Assert.Equal("{\"slots\": [", File.ReadAllText(file));
        }
    }
}
