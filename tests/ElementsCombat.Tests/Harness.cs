using System;
using System.IO;
using ElementsCombat;
using UnityEngine;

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
        public virtual void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
        }
    }
}
