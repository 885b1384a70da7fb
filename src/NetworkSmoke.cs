/*
 * Runs a two-process network check when launched with -ecSmokeHost or -ecSmokeClient: the host
 * serves on port 47777 and the client joins it on the loopback address. Each side waits up to 35
 * seconds for the match to run, logs an EC_SMOKE_PASS or EC_SMOKE_FAIL line and quits with exit
 * code 0 or 1.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Net.Sockets;

namespace ElementsCombat
{
    /// <summary>Prueba de red: arranca como host o cliente según la línea de comandos y comprueba que la partida corra.</summary>
    public sealed class NetworkSmoke : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene loads; without either flag no object is created and the game
        /// runs normally.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            if (Array.IndexOf(a, "-ecSmokeHost") >= 0 || Array.IndexOf(a, "-ecSmokeClient") >= 0)
                new GameObject("Network smoke test").AddComponent<NetworkSmoke>();
        }
        IEnumerator Start()
        {
            yield return null;
            var r = GameApp.Instance;
            bool host = Array.IndexOf(Environment.GetCommandLineArgs(), "-ecSmokeHost") >= 0;
            r.network.Port = 47777;
            // Only the host sets Publish.
            r.network.Publish = host;
            var profile = new Profile(host ? "SmokeHost" : "SmokeClient", host ? Element.Fuego : Element.Aire);
            if (host) r.network.Host(profile);
            else r.network.Join("127.0.0.1", 47777, profile);
            // This one deadline also bounds the host's wait for the client to leave.
            float end = Time.realtimeSinceStartup + 35f; bool started = false;
            float ready = 0f;
            while (Time.realtimeSinceStartup < end)
            {
                // The host starts the match once, when the lobby holds two entries.
                if (host && !started && r.network.Lobby.Length == 2) { started = true; r.network.StartMatch(); }
                if (r.network.WorldReady)
                {
                    // Records the first frame the world was ready; the checks begin 5 seconds
                    // later.
                    if (ready == 0f) ready = Time.realtimeSinceStartup;
                    if (Time.realtimeSinceStartup - ready > 5f)
                    {
                        var snapshot = r.CaptureNetworkState(1);
                        // Passing needs four fighters, an active network and a match clock that
                        // has run over 2 seconds: with minutes 3, remaining must drop below 178.
                        if (r.fighters.Count == 4 && r.network.Active && snapshot.remaining < r.config.minutes * 60 - 2)
                        {
                            Debug.Log("EC_SMOKE_PASS role=" + (host ? "host" : "client") + " fighters=" + r.fighters.Count + " remaining=" + snapshot.remaining);
                            // The host stays until the client has left, so that its quit cannot
                            // end the client's match before the client's own check has passed.
                            while (host && r.network.Lobby.Length > 1 && Time.realtimeSinceStartup < end) yield return null;
                            Application.Quit(0); yield break;
                        }
                    }
                }
                yield return null;
            }
            // Reached only when the deadline passes without a pass; the network status goes into
            // the log line.
            Debug.LogError("EC_SMOKE_FAIL " + r.network.Status); Application.Quit(1);
        }
    }
}
