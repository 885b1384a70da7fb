using System;
using System.IO;
using System.Linq;
using ElementsCombat;
using UnityEngine;
using Xunit;

namespace ElementsCombat.Tests
{
    /// <summary>Starts the game as the engine does (its load-time methods, then frames of a fixed length) on its own data folder.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string dataDir = Path.Combine(Path.GetTempPath(), "ec-game-" + Guid.NewGuid().ToString("N"));
        protected GameApp app;

        protected GameApp Boot()
        {
            Engine.Reset();
            Environment.SetEnvironmentVariable("ELEMENTSCOMBAT_DATA", dataDir);
            Engine.RunInitializers(typeof(GameApp).Assembly);
            Frames(1);
            return app = GameApp.Instance;
        }
        protected static void Frames(int n, float seconds = 1 / 60f) { for (int i = 0; i < n; i++) Engine.Step(seconds); }
        /// <summary>Steps frames until the condition holds, at most maxFrames; true if it held.</summary>
        protected static bool Until(Func<bool> condition, int maxFrames = 600, float seconds = 1 / 60f)
        {
            for (int i = 0; i < maxFrames && !condition(); i++) Engine.Step(seconds);
            return condition();
        }
        /// <summary>Clicks the centre of the last drawn element whose text holds the text, then runs the frame that takes the click and the one that draws its result.</summary>
        protected static void Click(string text) { Assert.True(GUI.Click(text), "nothing on screen reads " + text); Frames(2); }
        protected static void ClickAt(float x, float y) { GUI.Click(new Vector2(x, y)); Frames(2); }
        protected static void Type(string text) { GUI.Type(text); Frames(2); }
        /// <summary>Every text the last OnGUI pass drew, one a line.</summary>
        protected static string Texts() => string.Join("\n", GUI.last.Where(d => d.text.Length > 0).Select(d => d.text));
        /// <summary>The texts of the buttons that can be pressed: the game draws each as a label under an invisible button on the same rect.</summary>
        protected static string[] Buttons() => GUI.last.Where((d, i) => d.kind == "label" && i + 1 < GUI.last.Count
            && GUI.last[i + 1].kind == "button" && GUI.last[i + 1].screen == d.screen).Select(d => d.text).ToArray();
        public virtual void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
        }
    }
}
