/*
 * Boots the game as one persistent component and runs the offline match lifecycle. A static hook
 * creates the app object after the first scene loads. Awake then sets up the display, main camera,
 * sun, synthesized click notes, the off-screen portrait studio and the network session, in that
 * order, before showing the main menu. SetScreen is the single switch for screen state, time
 * scale, cursor lock and the portrait studio. LoadMatch builds a match over several frames, Update
 * runs the round clock, and EndRound starts one RoundTransition guarded by roundEnding, which
 * either begins the next round or shows results.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ElementsCombat
{
    public sealed partial class GameApp
    {
        [System.NonSerialized] ProfileStore profileStore;
        /// <summary>
        /// The getter creates a store on first access, so code that reads profiles before Awake
        /// still gets one. Awake replaces it with a fresh store.
        /// </summary>
        public ProfileStore profiles { get => profileStore ?? (profileStore = new ProfileStore()); set => profileStore = value; }
        public Arena arena;
        public Fighter player;
        public FollowCamera cameraRig;
        /// <summary>
        /// hitFlash and hitMarker are seconds left on the damage flash and hit cross, and Update
        /// drains them. remaining is the round clock in seconds. loading is load progress from 0 to
        /// 1, shown by the loading screen.
        /// </summary>
        public float hitFlash, hitMarker, remaining, loading;
        float feedTime;
        /// <summary>
        /// Set by EndRound and cleared when RoundTransition finishes. While set, it stops the
        /// clock, makes Playing false and turns further EndRound calls into no-ops.
        /// </summary>
        bool roundEnding;
        /// <summary>
        /// Profile slot that the Create screen will write into.
        /// </summary>
        public int newSlot;
        Element createElement = Element.Agua;
        bool trainingRequested;
        public ScreenId screen = ScreenId.Main;
        Camera cam;
        Camera previewCamera;
        RenderTexture previewTexture;
        Transform previewRoot;
        AvatarRig previewAvatar;
        AudioSource audioSource;
        AudioClip[] notes;
        float musicVolume = .35f;
        /// <summary>
        /// Screen that Options returns to. When it is Pause, Options counts as part of the paused
        /// match.
        /// </summary>
        ScreenId optionsBack = ScreenId.Main;
        string newName = "", resultTitle = "";
        /// <summary>
        /// Starts at -1 cast to Element, so the first Preview call for any element from 0 to 3
        /// builds an avatar.
        /// </summary>
        Element previewElement = (Element)(-1);
        float sensitivity = 1f;
        bool showHelp = true, fullscreen;
        int resolutionIndex;
        Resolution[] resolutions = new Resolution[0];
        string[] resolutionNames = new string[0];
        Coroutine roundRoutine;

        /// <summary>
        /// In a network match the game keeps running under Pause and under Options opened from
        /// Pause, so both count as playing. Offline, only the Match screen does. In either case
        /// this is false while a round is ending.
        /// </summary>
        public bool Playing => (screen == ScreenId.Match || (NetworkMatch&&(
            screen == ScreenId.Pause || (screen==ScreenId.Options && optionsBack==ScreenId.Pause)))) && !roundEnding;

        /// <summary>
        /// Builds the resolution list from the monitor's modes, keeping one entry per width×height
        /// and only widths of 1024 or more, with 1280×720 as the fallback. The saved size, or a
        /// default capped at 1600×900, picks the nearest entry by summed width and height
        /// difference. Ties keep the earlier entry: saved 1600×900 against 1280×720 and 1920×1080
        /// (both distance 500) picks 1280×720.
        /// </summary>
        void InitDisplay()
        {
            var seen = new HashSet<string>(); var values = new List<Resolution>();
            foreach (var r in Screen.resolutions)
            {
                string key = r.width + "x" + r.height;
                if (r.width >= 1024 && !seen.Contains(key)) { seen.Add(key); values.Add(r); }
            }
            if (values.Count == 0) values.Add(new Resolution { width = 1280, height = 720 });
            resolutions = values.ToArray();
            resolutionNames = System.Array.ConvertAll(resolutions, r => r.width + " × " + r.height);
            int systemWidth = Display.main.systemWidth, systemHeight = Display.main.systemHeight;
            // With no saved value, displays of at least 1700×1000 start windowed and smaller ones
            // start fullscreen.
            fullscreen = PlayerPrefs.GetInt("fullscreen", systemWidth >= 1700 && systemHeight >= 1000 ? 0 : 1) == 1;
            int savedWidth = PlayerPrefs.GetInt("resW", Mathf.Min(1600, systemWidth));
            int savedHeight = PlayerPrefs.GetInt("resH", Mathf.Min(900, systemHeight));
            resolutionIndex = 0;
            int best = int.MaxValue;
            for (int i = 0; i < resolutions.Length; i++)
            {
                int distance = Mathf.Abs(resolutions[i].width - savedWidth) + Mathf.Abs(resolutions[i].height - savedHeight);
                if (distance < best) { best = distance; resolutionIndex = i; }
            }
            ApplyDisplay();
        }
        /// <summary>
        /// Fullscreen always uses the desktop size. Windowed mode shrinks the chosen entry to leave
        /// 40 pixels of width and 80 of height free, so 1920×1080 on a 1920×1080 desktop opens a
        /// 1880×1000 window. The saved size is the list entry, not the shrunk size.
        /// </summary>
        void ApplyDisplay()
        {
            if (fullscreen)
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            else
            {
                var r = resolutions[Mathf.Clamp(resolutionIndex, 0, resolutions.Length - 1)];
                int width = Mathf.Min(r.width, Display.main.systemWidth - 40);
                int height = Mathf.Min(r.height, Display.main.systemHeight - 80);
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
            }
            PlayerPrefs.SetInt("fullscreen", fullscreen ? 1 : 0);
            var chosen = resolutions[Mathf.Clamp(resolutionIndex, 0, resolutions.Length - 1)];
            PlayerPrefs.SetInt("resW", chosen.width); PlayerPrefs.SetInt("resH", chosen.height);
        }

        /// <summary>
        /// Runs after the first scene loads and creates the app object unless one exists, so no
        /// scene has to contain it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance == null) new GameObject("ElementsCombat").AddComponent<GameApp>();
        }
        void Awake()
        {
            // A second instance destroys itself, leaving a single app that survives scene loads.
            if (Instance) { Destroy(gameObject); return; }
            Instance = this; DontDestroyOnLoad(gameObject); Application.targetFrameRate = 120;
            profiles = new ProfileStore();
            sensitivity = PlayerPrefs.GetFloat("sensitivity", 1f);
            musicVolume = PlayerPrefs.GetFloat("volume", .35f);
            // GameApp owns the only main camera and listener.
            foreach (var extra in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                Destroy(extra.gameObject);
            InitDisplay();
            // Created after the camera sweep above, so this camera is not removed by it.
            var camObj = new GameObject("Game camera");
            cam = camObj.AddComponent<Camera>();
            cam.tag = "MainCamera";
            cam.fieldOfView = 62; cam.nearClipPlane = .08f; cam.farClipPlane = 180;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(.56f,.71f,.79f);
            // Excludes layers 30 and 31, which hold the map thumbnail arenas and the portrait
            // studio, so those off-screen sets never appear in the game view.
            cam.cullingMask = ~(3 << 30);
            camObj.AddComponent<AudioListener>();
            cameraRig = camObj.AddComponent<FollowCamera>(); cameraRig.app = this; cameraRig.sensitivity = sensitivity;
            var light = new GameObject("Sun").AddComponent<Light>();
            light.type = LightType.Directional; light.intensity = 1.7f; light.shadows = LightShadows.Soft;
            light.transform.rotation = Quaternion.Euler(48, -30, 0);
            RenderSettings.ambientLight = new Color(.6f,.64f,.69f);
            // Fog takes the sky colour so distant geometry fades into the background. The load
            // coroutines change both together per map.
            RenderSettings.fog = true; RenderSettings.fogColor = cam.backgroundColor; RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = 50; RenderSettings.fogEndDistance = 140;
            audioSource = gameObject.AddComponent<AudioSource>();
            // Eight tones of 0.1 s each (4410 samples at 44100 Hz), spaced 65 Hz apart from 140
            // Hz. Each fades linearly from 0.18 amplitude to silence.
            notes = new AudioClip[8];
            for (int n=0;n<8;n++)
            {
                int length=4410; var data=new float[length];
                float frequency=140+n*65;
                for(int i=0;i<length;i++)data[i]=Mathf.Sin(i*frequency*2*Mathf.PI/44100)*.18f*(1-(float)i/length);
                notes[n]=AudioClip.Create("Synth cue",length,1,44100,false);notes[n].SetData(data,0);
            }
            // Both must run before SetScreen, which reads previewRoot and the network state.
            // InitNetwork also reads the profiles assigned above.
            InitPreview();
            InitNetwork();
            SetScreen(ScreenId.Main);
        }
        /// <summary>
        /// Builds a portrait studio 1000 units below the world: an orthographic camera and a light
        /// that only see layer 31, rendering into a 640×800 texture that DrawPortrait shows.
        /// </summary>
        void InitPreview()
        {
            previewRoot = new GameObject("Portrait studio").transform;
            previewRoot.position = new Vector3(0, -1000, 0);
            var cameraObject = new GameObject("Portrait camera");
            cameraObject.transform.SetParent(previewRoot,false);
            cameraObject.transform.localPosition = new Vector3(0,1.05f,4); cameraObject.transform.localRotation = Quaternion.Euler(0,180,0);
            previewCamera = cameraObject.AddComponent<Camera>();
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(.94f,.9f,.81f); previewCamera.orthographic = true; previewCamera.orthographicSize=1.25f;
            previewCamera.cullingMask = 1 << 31;
            previewTexture = new RenderTexture(640, 800, 16);
            previewCamera.targetTexture = previewTexture;
            previewCamera.depth = 2;
            var light=new GameObject("Portrait light").AddComponent<Light>();
            light.transform.SetParent(previewRoot,false);light.type=LightType.Directional;light.intensity=1.2f;
            light.cullingMask = 1 << 31;
            light.transform.rotation=Quaternion.Euler(35,160,0);
        }
        /// <summary>
        /// Rebuilds the studio avatar only when the element changes, so calling it every GUI frame
        /// is cheap. Moving the avatar to layer 31 keeps it visible to the studio camera and hidden
        /// from the main one.
        /// </summary>
        void Preview(Element e)
        {
            if (previewElement == e) return;
            if (previewAvatar) Art.Clean(previewAvatar.transform);
            previewAvatar = AvatarRig.Create(previewRoot, e);
            previewAvatar.transform.localRotation = Quaternion.Euler(0,-20,0);
            Art.Layer(previewAvatar.transform, 31);
            previewElement = e;
        }
        /// <summary>
        /// Maps the requested pitch to the nearest premade note with index = round((frequency −
        /// 140) / 65), clamped to 0–7. For example, 520 Hz gives 5.85, so note 6 (530 Hz) plays.
        /// Volume follows the effects slider.
        /// </summary>
        public void Sound(float frequency,float seconds)
        {
            if(audioSource && notes!=null)audioSource.PlayOneShot(notes[Mathf.Clamp(Mathf.RoundToInt((frequency-140)/65),0,7)],musicVolume);
        }

        /// <summary>
        /// Offline, Pause and Options-over-Pause freeze time; network matches never do. The cursor
        /// is locked and hidden only on Match. Entering Multiplayer starts browsing if no session
        /// is active. Entering Setup starts thumbnail generation. The portrait studio is active
        /// only on Profiles, Create and Roster.
        /// </summary>
        public void SetScreen(ScreenId next)
        {
            screen = next; bool inMatch = next == ScreenId.Match;
            Time.timeScale = (!NetworkMatch &&
                (next == ScreenId.Pause || (next == ScreenId.Options && optionsBack == ScreenId.Pause))) ? 0 : 1;
            Cursor.lockState = inMatch ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !inMatch;
            if (next==ScreenId.Multiplayer && network && !network.Active)
                network.Browse();
            if (next == ScreenId.Setup) StartCoroutine(PrepareMapPreviews());
            if (previewRoot) previewRoot.gameObject.SetActive(next == ScreenId.Profiles || next == ScreenId.Create || next == ScreenId.Roster);
        }
        void Update()
        {
            // Unscaled time lets hit effects and the feed fade even while the offline pause has
            // time frozen.
            hitFlash = Mathf.Max(0, hitFlash - Time.unscaledDeltaTime); hitMarker = Mathf.Max(0, hitMarker - Time.unscaledDeltaTime);
            // Clients get the feed from host snapshots, so only hosts and offline games clear it
            // on a local timer.
            if (!NetworkClient) { feedTime -= Time.unscaledDeltaTime; if (feedTime <= 0) feed = ""; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape toggles between Match and Pause, returns from Options to where it came
                // from, does nothing on Loading, and otherwise steps back a screen.
                if (screen == ScreenId.Match) SetScreen(ScreenId.Pause);
                else if (screen == ScreenId.Pause) SetScreen(ScreenId.Match);
                else if (screen == ScreenId.Options) SetScreen(optionsBack);
                else if (screen != ScreenId.Loading) Back();
            }
            // The clock runs only where this machine owns it: offline or as host, and never in
            // training. It uses scaled time, so offline pause stops it.
            if (Playing && !config.training && !NetworkClient)
            {
                remaining -= Time.deltaTime;
                if (remaining <= 0f) EndRound();
            }
            if (Playing && config.training && Input.GetKeyDown(KeyCode.T)) passiveBots = !passiveBots;
            // Sways the portrait avatar 8 degrees either side of −20 while the studio is active.
            if (previewAvatar && previewRoot.gameObject.activeSelf)
                previewAvatar.transform.localRotation = Quaternion.Euler(0, -20 + Mathf.Sin(Time.unscaledTime * .3f) * 8, 0);
        }

        public void Feed(string text)
        {
            feed = text; feedTime = 4f;
        }

        /// <summary>
        /// Clears the profile selection each time a mode is chosen.
        /// </summary>
        void ChooseMode(bool training) { trainingRequested = training; selected = -1; SetScreen(ScreenId.Profiles); }
        /// <summary>
        /// Maps each menu screen to its parent. Leaving Multiplayer also stops the network session,
        /// and screens without a case return to Main.
        /// </summary>
        void Back()
        {
            switch(screen){case ScreenId.Modes:SetScreen(ScreenId.Main);break;case ScreenId.Profiles:SetScreen(ScreenId.Modes);break;case ScreenId.Create:SetScreen(ScreenId.Profiles);break;case ScreenId.Setup:SetScreen(ScreenId.Profiles);break;default:SetScreen(ScreenId.Main);break; case ScreenId.Multiplayer:network.Stop();SetScreen(ScreenId.Modes);break;}
        }
        /// <summary>
        /// Offline only: ignored while a network session is active. Setup and the rematch button
        /// both call it.
        /// </summary>
        public void StartGame()
        {
            if (NetworkActive) return;
            config.Clamp(); config.training = trainingRequested; StartCoroutine(LoadMatch());
        }
        /// <summary>
        /// Builds the world over several frames, yielding between steps so the loading bar can
        /// redraw. With no selected profile, the player gets a default one. Bot i takes element
        /// (player element + i) mod 4, so a player with element index 2 faces bots with 3, 0 and 1.
        /// With three bots, the bar passes .67, .78 and .9 before reaching 1.
        /// </summary>
        IEnumerator LoadMatch()
        {
            SetScreen(ScreenId.Loading);loading=0;ClearWorld();
            yield return null;
            arena=Arena.Create(config.map);loading=.35f;cam.backgroundColor=config.map==0?new Color(.57f,.73f,.83f):new Color(.38f,.29f,.39f);RenderSettings.fogColor=cam.backgroundColor;
            yield return null;
            var youProfile = selected>=0 ? profiles.Book.slots[selected] : null;
            youProfile = youProfile ?? new Profile("Nara", Element.Agua);
            player=Fighter.Create(this,0,youProfile,false);fighters.Add(player);loading=.55f;yield return null;
            for(int i=1;i<=config.bots;i++){var e=(Element)(((int)youProfile.element+i)%4);fighters.Add(Fighter.Create(this,i,new Profile("Bot "+i,e),true));loading=.55f+.35f*i/config.bots;yield return null;}
            cameraRig.target=player;cameraRig.yaw=180;cameraRig.pitch=18;round=1;remaining=config.minutes*60;roundEnding=false;loading=1;yield return null;
            SetScreen(ScreenId.Match);
        }
        /// <summary>
        /// Stops the round transition first so it cannot run against fighters being destroyed. Then
        /// it removes projectiles, effects, fighters, the player reference and the arena.
        /// </summary>
        void ClearWorld()
        {
            StopRoundRoutine();
            foreach(var p in FindObjectsByType<Projectile>(FindObjectsSortMode.None))Art.Clean(p.transform);
            foreach(var effect in FindObjectsByType<VisualBurst>(FindObjectsSortMode.None))Art.Clean(effect.transform);
            foreach(var f in fighters)if(f){Art.Clean(f.rig.transform);Destroy(f.gameObject);}
            fighters.Clear();player=null;if(arena)Art.Clean(arena.transform);
        }
        void StopRoundRoutine()
        {
            if (roundRoutine != null) StopCoroutine(roundRoutine);
            roundRoutine = null;
            roundEnding = false;
        }
        /// <summary>
        /// In mode 1, outside training and not on a client, the round ends once one fighter or none
        /// is left alive.
        /// </summary>
        public void CheckElimination()
        {
            if(!NetworkClient&&config.mode==1 && !config.training && fighters.Count(f=>f.Alive)<=1)EndRound();
        }
        /// <summary>
        /// Floors the clock at zero so the HUD never shows a negative time.
        /// </summary>
        void EndRound()
        {
            if(roundEnding)return;roundEnding=true;remaining=Mathf.Max(0,remaining);
            roundRoutine=StartCoroutine(RoundTransition());
        }
        /// <summary>
        /// Ranks fighters by being alive in mode 1 and by round score otherwise, with health
        /// breaking ties. Mode 0 is a draw when the top two share a score; other modes are a draw
        /// unless exactly one fighter is alive. A winner gains a round win. After a two-second
        /// scaled wait, the match ends or the next round starts.
        /// </summary>
        IEnumerator RoundTransition()
        {
            var aliveAtEnd=fighters.Where(f=>f.Alive).ToList();var ranking=fighters.OrderByDescending(f=>config.mode==1?(f.Alive?1:0):f.roundScore).ThenByDescending(f=>f.Health).ToList();var best=ranking[0];
            bool drawn=config.mode==0?ranking.Count>1&&ranking[1].roundScore==best.roundScore:aliveAtEnd.Count!=1;
            if(!drawn)best.roundWins++;
            message=drawn?"RONDA EMPATADA":best.displayName.ToUpper()+" GANA LA RONDA";
            yield return new WaitForSeconds(2f);
            // After the last round, the fighter with the most round wins takes the match, and tied
            // leaders make a draw. A victory is added and saved only for an outright win by the
            // local player with a selected profile.
            if(round>=config.rounds)
            {
                int bestRounds=fighters.Max(f=>f.roundWins);var winners=fighters.Where(f=>f.roundWins==bestRounds).ToList();
                resultTitle=winners.Count==1?winners[0].displayName+" gana la partida":"Partida empatada";
                if(winners.Count==1 && winners[0]==player && selected>=0){profiles.Book.slots[selected].victories++;profiles.Save();}
                SetScreen(ScreenId.Results);roundEnding=false;yield break;
            }
            round++;
            foreach(var p in FindObjectsByType<Projectile>(FindObjectsSortMode.None))Art.Clean(p.transform);
            foreach(var f in fighters){f.ResetFighter();f.roundScore=0;}
            remaining=config.minutes*60;roundEnding=false;message="";
        }
        /// <summary>
        /// Stops any network session before clearing the world and returning to the main menu.
        /// </summary>
        void ExitMatch()
        {
            if(network) network.Stop();
            ClearWorld();SetScreen(ScreenId.Main);
        }
        /// <summary>
        /// Losing window focus during a match opens Pause.
        /// </summary>
        void OnApplicationFocus(bool focus){if(!focus&&screen==ScreenId.Match)SetScreen(ScreenId.Pause);}
        /// <summary>
        /// Restores time scale and cursor, releases the portrait texture, studio and generated
        /// notes, and clears the singleton only if it points here.
        /// </summary>
        void OnDestroy()
        {
            Time.timeScale = 1; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            if (previewTexture) { previewTexture.Release(); Destroy(previewTexture); }
            if (previewRoot) Art.Clean(previewRoot);
            if (notes != null) foreach (var clip in notes) Destroy(clip);
            if (Instance == this) Instance = null;
        }
    }
}
