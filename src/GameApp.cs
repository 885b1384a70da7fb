/*
 * Connects the network session to the game and draws every menu and the HUD with immediate-mode
 * GUI. Network matches load from a player list the session supplies. The host then packs round,
 * clock, text and fighter state into NetMessage snapshots, which clients apply to their copies.
 * All drawing happens in OnGUI on a fixed 1600×900 canvas scaled to the window, using a few shared
 * helpers. Buttons return true on the frame they are clicked, and screens react by calling
 * SetScreen, StartGame or the session. Map thumbnails are rendered once from temporary arenas and
 * cached.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace ElementsCombat
{
    public sealed partial class GameApp : MonoBehaviour
    {
        string netPlayerName = "";
        /// <summary>
        /// Text-field contents for direct connection. DrawNetwork parses the port every frame.
        /// </summary>
        string netAddress = "127.0.0.1";
        string netPort = "47777";
        public NetSession network;
        /// <summary>
        /// Element index chosen on the network screen, cycled through 0–3.
        /// </summary>
        int netElement;
        /// <summary>
        /// 0 lists LAN rooms and 1 lists rooms from the internet directory.
        /// </summary>
        int netTab;
        Vector2 serverScroll;
        /// <summary>
        /// One cached thumbnail per map, filled by PrepareMapPreviews.
        /// </summary>
        readonly Texture2D[] mapPreviews = new Texture2D[2];
        bool generatingPreviews;

        public bool NetworkActive => network && network.Active;
        public bool NetworkClient => network && network.IsClient;
        public bool NetworkMatch => NetworkActive && network.MatchStarted;
        /// <summary>
        /// Gameplay input is accepted only on Match, so Pause, Options and Results block it even in
        /// network matches where time keeps running.
        /// </summary>
        public bool LocalInputEnabled => screen == ScreenId.Match;

        /// <summary>
        /// Adds the session component and restores the saved directory URL. The online name and
        /// element come from the first occupied profile slot, falling back to a default name and
        /// Agua.
        /// </summary>
        void InitNetwork()
        {
            network = gameObject.AddComponent<NetSession>();
            network.app = this;
            network.DirectoryUrl = PlayerPrefs.GetString("networkDirectory", "");
            var first = profiles.Book.slots.FirstOrDefault(p => p != null);
            netPlayerName = first?.name ?? "Elementista";
            netElement = first != null ? (int)first.element : (int)Element.Agua;
        }

        /// <summary>
        /// Called by the session once it has the final player list; loading runs as a coroutine.
        /// </summary>
        public void StartNetworkMatch(NetPlayer[] players, MatchConfig settings, int localId)
        {
            StartCoroutine(LoadNetworkMatch(players, settings, localId));
        }

        /// <summary>
        /// Takes the host's settings, forces training off, and builds fighters in id order. After
        /// each yield it checks that the session is still active, because a disconnect can happen
        /// mid-load. If no fighter matches localId, loading stops without entering the match.
        /// WorldReady is set just before the Match screen.
        /// </summary>
        IEnumerator LoadNetworkMatch(NetPlayer[] players, MatchConfig settings, int localId)
        {
            config = settings;
            config.training = false;
            SetScreen(ScreenId.Loading);
            loading = 0;
            ClearWorld();
            yield return null;
            if (!NetworkActive) yield break;
            arena = Arena.Create(config.map);
            loading = .35f;
            cam.backgroundColor = config.map == 0 ? new Color(.57f,.73f,.83f) : new Color(.38f,.29f,.39f);
            RenderSettings.fogColor = cam.backgroundColor;
            foreach (var participant in players.OrderBy(p => p.id))
            {
                if (!NetworkActive) yield break;
                var fighter = Fighter.Create(this, participant.id,
                    new Profile(LanDiscovery.SafeName(participant.name),
                    (Element)participant.element), participant.bot);
                // On the host, human players other than id 0 are driven by network input. On a
                // client, every motor is off, so fighters move only through host snapshots.
                fighter.remoteControlled = network.IsHost && !participant.bot && participant.id != 0;
                if (NetworkClient) fighter.motor.enabled = false;
                fighters.Add(fighter);
                if (participant.id == localId) player = fighter;
                // With four players, the bar moves from .35 to .87 before jumping to 1.
                loading += .13f;
                yield return null;
            }
            if (!NetworkActive) yield break;
            if (!player) yield break;
            cameraRig.target = player;
            cameraRig.yaw = 180; cameraRig.pitch = 18;
            round = 1;
            remaining = config.minutes * 60;
            roundEnding = false;
            loading = 1;
            network.WorldReady = true;
            SetScreen(ScreenId.Match);
            // Log marker for a completed load, tagged host or client with the local id.
            Debug.Log("EC_NET_READY " + (network.IsHost ? "host" : "client")
                + " player=" + localId);
        }

        /// <summary>
        /// A drop during loading cancels the pending load with StopAllCoroutines, which also stops
        /// any other coroutine on this component. The world is then cleared and the browser shown.
        /// </summary>
        public void NetworkDisconnected()
        {
            if (screen == ScreenId.Loading) StopAllCoroutines();
            ClearWorld();
            SetScreen(ScreenId.Multiplayer);
        }
        /// <summary>
        /// Host-side snapshot for one sequence number. It holds the round number, clock, ending and
        /// results flags, title, feed, message, each fighter's state and the live projectiles.
        /// </summary>
        public NetMessage CaptureNetworkState(int sequence) => new NetMessage
        {
            type = "state", sequence = sequence, round = round,
            remaining = remaining, ending = roundEnding,
            results = screen == ScreenId.Results, result = resultTitle,
            feed = feed, message = message,
            fighters = fighters.Select(f => f.CaptureNetworkState()).ToArray(),
            shots = Projectile.NetworkStates()
        };
        /// <summary>
        /// Runs only on a client that has all four fighters. A change of round number resets every
        /// rig pose first. Snapshot entries use fighter id as an index into fighters, which matches
        /// because LoadNetworkMatch adds fighters in id order; out-of-range ids are ignored. The
        /// results flag switches to Results once.
        /// </summary>
        public void ApplyNetworkState(NetMessage state)
        {
            if (!NetworkClient || fighters.Count != 4) return;
            if (round != state.round)
                foreach (var fighter in fighters) fighter.rig.ResetPose();
            round = state.round;
            remaining = state.remaining;
            roundEnding = state.ending;
            resultTitle = state.result ?? "";
            feed = state.feed ?? ""; message = state.message ?? "";
            if (state.fighters != null)
                foreach (var f in state.fighters)
                    if (f != null && f.id >= 0 && f.id < fighters.Count) fighters[f.id].ApplyNetworkState(f);
            network.ApplyShots(state.shots);
            if (state.results && screen != ScreenId.Results) SetScreen(ScreenId.Results);
        }
        /// <summary>
        /// Has two layouts. Inside a room, it lists the lobby and, for a host before the match
        /// starts, offers map, round-length and round-count cycling plus a start button. Otherwise
        /// it shows the character form, room creation, the LAN or internet list, direct connection
        /// and the directory URL.
        /// </summary>
        void DrawNetwork()
        {
            PageTitle("ONLINE · LAN E INTERNET");
            if (NetworkActive)
            {
                Panel(new Rect(80, 220, 690, 515));
                Text(new Rect(105, 235, 630, 50), network.IsHost ? network.RoomName : "SALA MULTIJUGADOR", 29);
                Text(new Rect(105, 295, 630, 55), network.Status, 22);
                int i = 0;
                foreach (var p in network.Lobby)
                    Text(new Rect(115, 365 + i++ * 62, 620, 50), p.name + " · " + ((Element)p.element) + (p.id == 0 ? " · Anfitrión" : ""), 24);
                Text(new Rect(105, 655, 640, 65), "Hasta cuatro jugadores. Los lugares libres se completan con bots.", 20);
                if (network.IsHost && !network.MatchStarted)
                {
                    // Map alternates between 0 and 1. Minutes and rounds cycle 1 to 5 through
                    // value % 5 + 1, so 5 wraps to 1.
                    if (Button(new Rect(910, 340, 480, 65), "Mapa: " + Catalog.Maps[config.map])) config.map = (config.map + 1) % 2;
                    if (Button(new Rect(910, 425, 480, 60), "Ronda: " + config.minutes + " min")) config.minutes = config.minutes % 5 + 1;
                    if (Button(new Rect(910, 505, 480, 60), "Rondas: " + config.rounds)) config.rounds = config.rounds % 5 + 1;
                    if (Button(new Rect(910, 605, 480, 75), "INICIAR PARTIDA", true)) network.StartMatch();
                }
                Text(new Rect(850, 720, 620, 65), network.DirectoryStatus, 18);
                // Leaving a room goes straight back to LAN browsing.
                if (Button(new Rect(65, 811, 300, 50), "Salir de la sala")) { network.Stop(); network.Browse(); }
                return;
            }
            Panel(new Rect(75, 220, 550, 540));
            Text(new Rect(95,232,490,35), "Tu personaje", 23);
            netPlayerName = GUI.TextField(new Rect(95, 280, 490, 48), netPlayerName, 18, inputStyle);
            if (Button(new Rect(95, 342, 490, 48), "Elemento: " + (Element)netElement)) netElement = (netElement + 1) % 4;
            network.RoomName = GUI.TextField(new Rect(95, 415, 490, 48), network.RoomName, 32, inputStyle);
            Text(new Rect(95, 475, 300, 35), "Puerto de partida", 20);
            netPort = GUI.TextField(new Rect(410, 471, 175, 46), netPort, 5, inputStyle);
            // The port must parse to 1–65535; creating a room and direct connection stay disabled
            // otherwise.
            bool portValid = int.TryParse(netPort, out int parsedPort) && parsedPort > 0 && parsedPort <= 65535;
            if (Button(new Rect(95, 540, 490, 55), network.Publish ? "Publicar en Internet: Sí" : "Publicar en Internet: No")) network.Publish = !network.Publish;
            // Creating a room also needs a non-blank character name.
            if (Button(new Rect(95, 620, 490, 65), "CREAR SALA", true, portValid && !string.IsNullOrWhiteSpace(netPlayerName)))
            { network.Port = parsedPort; network.Host(new Profile(netPlayerName, (Element)netElement)); }

            if (Button(new Rect(685, 220, 240, 50), "LAN", netTab == 0)) { netTab = 0; network.Browse(); }
            if (Button(new Rect(945, 220, 240, 50), "INTERNET", netTab == 1)) { netTab = 1; network.RefreshInternet(); }
            if (Button(new Rect(1205, 220, 285, 50), "ACTUALIZAR")) { if (netTab == 0) network.Browse(); else network.RefreshInternet(); }
            // Both sources become arrays so the loop below treats them alike.
            var servers = netTab == 0 ? network.Lan.Servers.ToArray() : network.Internet;
            Panel(new Rect(685, 288, 805, 260));
            // Scroll content grows by 62 per row and never drops below 235.
            serverScroll = GUI.BeginScrollView(new Rect(691,294,793,248), serverScroll, new Rect(0,0,765,Mathf.Max(235,servers.Length*62)));
            for (int i=0;i<servers.Length;i++)
            {
                var s = servers[i];
                // Full rooms (four players) and rooms already playing are listed but cannot be
                // joined.
                if (Button(new Rect(5,i*62,750,54), s.name + " · " + s.players + "/4" + (s.playing ? " · En partida" : ""), false, !s.playing && s.players < 4))
                    network.Join(s.address, s.port, new Profile(netPlayerName, (Element)netElement));
            }
            if (servers.Length == 0)
                Text(new Rect(20,55,730,100), netTab == 0 ? "Buscando salas en tu red local…" : "No hay salas cargadas. Configurá un directorio público y actualizá.", 23, true);
            GUI.EndScrollView();

            Text(new Rect(690,558,790,30), "Conectar por IP o nombre del servidor", 20);
            netAddress = GUI.TextField(new Rect(690,598,535,48), netAddress, 128, inputStyle);
            if (Button(new Rect(1240,598,245,48), "CONECTAR", false, portValid))
                network.Join(netAddress, parsedPort, new Profile(netPlayerName,(Element)netElement));

            Text(new Rect(690,663,790,30), "Directorio público (URL)", 20);
            string directory = GUI.TextField(new Rect(690,704,795,45), network.DirectoryUrl, 256, inputStyle);
            // The URL is written to PlayerPrefs as it is typed, and InitNetwork reads it back.
            if (directory != network.DirectoryUrl) { network.DirectoryUrl = directory; PlayerPrefs.SetString("networkDirectory", directory); }
            Text(new Rect(390, 805, 1090, 55), network.Status + " " + (netTab == 1 ? network.DirectoryStatus : network.Lan.Error), 18);
            BackButton();
        }

        /// <summary>
        /// Renders a top-down thumbnail for each map not yet cached. A temporary arena is built 500
        /// units down on layer 30. A disabled orthographic camera that sees only that layer renders
        /// it once into a 640×640 target, and the pixels are copied into a texture. The generating
        /// flag stops repeat visits to Setup from starting a second pass while one is running.
        /// </summary>
        IEnumerator PrepareMapPreviews()
        {
            if (generatingPreviews) yield break;
            generatingPreviews = true;
            for (int i = 0; i < 2; i++)
            {
                if (mapPreviews[i]) continue;
                var temp = Arena.Create(i);
                temp.transform.position = new Vector3(0, -500, 0);
                Art.Layer(temp.transform, 30);
                var cameraObject = new GameObject("Map thumbnail camera");
                var renderer = cameraObject.AddComponent<Camera>();
                renderer.enabled = false;
                renderer.cullingMask = 1 << 30;
                renderer.orthographic = true;
                renderer.orthographicSize = i == 0 ? 29 : 37;
                renderer.backgroundColor = paper;
                renderer.clearFlags = CameraClearFlags.SolidColor;
                renderer.farClipPlane = 170;
                var center = new Vector3(0, -500, 0);
                cameraObject.transform.position = center + new Vector3(33, 43, -40);
                cameraObject.transform.LookAt(center);
                var target = new RenderTexture(640, 640, 24);
                renderer.targetTexture = target;
                yield return null;
                var previous = RenderTexture.active;
                renderer.Render();
                // ReadPixels copies from the active render texture, so the target is made active
                // here and the previous one restored afterwards.
                RenderTexture.active = target;
                var image = new Texture2D(640, 640, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0,0,640,640),0,0);
                image.Apply();
                mapPreviews[i] = image;
                RenderTexture.active = previous;
                renderer.targetTexture = null;
                target.Release(); Destroy(target);
                Destroy(cameraObject);
                Art.Clean(temp.transform);
                yield return null;
            }
            generatingPreviews = false;
        }

        GUIStyle label, center, buttonStyle, inputStyle;
        Texture2D menuArt, loadingArt;
        Font font;
        readonly Color paper = new Color(.94f,.9f,.81f), ink = new Color(.14f,.14f,.12f), red = new Color(.61f,.3f,.22f), blue = new Color(.22f,.48f,.64f);
        public MatchConfig config = new MatchConfig();
        public List<Fighter> fighters = new List<Fighter>();
        public bool passiveBots = true;
        public string message = "", feed = "";
        public int round = 1;
        /// <summary>
        /// Chosen profile slot, or −1 for none. LoadMatch and the profile screens read it.
        /// </summary>
        public int selected = -1;
        int rosterElement = 0;
        public static GameApp Instance;

        /// <summary>
        /// Runs its body only on the first call, since label stays set afterwards.
        /// </summary>
        void InitUI()
        {
            if (label != null) return;
            font = Font.CreateDynamicFontFromOSFont("Georgia", 24);
            label = new GUIStyle(GUI.skin.label) { font = font, fontSize = 24, wordWrap = true }; label.normal.textColor = ink;
            center = new GUIStyle(label) { alignment = TextAnchor.MiddleCenter };
            buttonStyle = new GUIStyle(center) { fontSize = 27 };
            inputStyle = new GUIStyle(GUI.skin.textField) { font = font, fontSize = 26, padding = new RectOffset(14, 10, 8, 8) };
            menuArt = Resources.Load<Texture2D>("Concepts/MenuArt");
            loadingArt = Resources.Load<Texture2D>("Concepts/LoadingArt");
        }
        /// <summary>
        /// Draws a solid rectangle by tinting the white texture, then restores GUI.color.
        /// </summary>
        void Fill(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        void Line(float x,float y,float w,float h,Color c){Fill(new Rect(x,y,w,h),c);}
        /// <summary>
        /// Draws four edges of thickness t inside r.
        /// </summary>
        void Border(Rect r,Color c,float t=2){Line(r.x,r.y,r.width,t,c);Line(r.x,r.yMax-t,r.width,t,c);Line(r.x,r.y,t,r.height,c);Line(r.xMax-t,r.y,t,r.height,c);}
        void Panel(Rect r){Fill(r,paper);Border(r,ink);}
        /// <summary>
        /// The two shared styles are overwritten with size and colour on every call, so each call
        /// sets what it needs. The defaults are size 24 and ink.
        /// </summary>
        void Text(Rect r,string text,int size=24,bool middle=false,Color? color=null){var s=middle?center:label;s.fontSize=size;s.normal.textColor=color??ink;GUI.Label(r,text,s);}
        /// <summary>
        /// Draws its own look, then lays an invisible GUI.Button over it to catch the click. Hover
        /// tint applies only when enabled. A disabled button is grey and never returns true. A
        /// click plays the 520 Hz note.
        /// </summary>
        bool Button(Rect r,string text,bool selected=false,bool enabled=true)
        {
            bool hot=enabled&&r.Contains(Event.current.mousePosition);
            Fill(r,selected?red:hot?new Color(.86f,.81f,.70f):paper);
            Border(r,enabled?ink:Color.gray);
            Text(r,text,26,true,selected?paper:enabled?ink:Color.gray);
            if(enabled && GUI.Button(r,GUIContent.none,GUIStyle.none)){Sound(520,.06f);return true;}
            return false;
        }
        /// <summary>
        /// Draws a procedural icon from small rectangles: three wavy lines for Agua, an arch over a
        /// base line for Tierra, a spiral of 34 dots for Aire, and otherwise a ring of dots with a
        /// vertical stroke added for Fuego. The tint defaults to the element's catalog colour.
        /// </summary>
        void Glyph(Rect r,Element e,Color? tint=null)
        {
            var c=tint??Catalog.Tint(e);float x=r.x,y=r.y,w=r.width,h=r.height;
            if(e==Element.Agua)for(int lane=0;lane<3;lane++)for(int seg=0;seg<16;seg++)Line(x+w*seg/16,y+h*(.20f+lane*.27f)+Mathf.Sin(seg*.45f)*h*.07f,w/16+1,3,c);
            else if(e==Element.Tierra){for(int i=0;i<18;i++){float k=i/17f;Line(x+w*k,y+h*(.8f-Mathf.Sin(k*3.14159f)*.65f),w/18+1,4,c);}Line(x,y+h*.82f,w,3,c);}
            else{for(int i=0;i<34;i++){float angle=i*.21f,radius=e==Element.Aire?i/34f:.65f;Line(x+w*.5f+Mathf.Cos(angle)*w*.43f*radius,y+h*.5f+Mathf.Sin(angle)*h*.43f*radius,4,4,c);}if(e==Element.Fuego)Line(x+w*.47f,y+h*.15f,4,h*.7f,c);}
        }
        void PageTitle(string subtitle)
        {
            Text(new Rect(70,45,1200,80),"ELEMENTSCOMBAT",54);
            Line(75,127,550,2,ink);
            Text(new Rect(80,150,690,45),subtitle,29);
        }
        void BackButton(){if(Button(new Rect(65,811,210,50),"← Volver"))Back();}

        /// <summary>
        /// Arrow buttons step the index with wrap-around, where previous is (value + n − 1) % n.
        /// With three choices, pressing previous at 0 gives 2. The label clamps the index it shows.
        /// </summary>
        int Selector(float y,string title,int value,string[] choices)
        {
            Text(new Rect(85,y,300,56),title);
            if(Button(new Rect(390,y,50,56),"‹"))value=(value+choices.Length-1)%choices.Length;
            Panel(new Rect(440,y,310,56));Text(new Rect(445,y,300,56),choices[Mathf.Clamp(value,0,choices.Length-1)],22,true);
            if(Button(new Rect(750,y,50,56),"›"))value=(value+1)%choices.Length;
            return value;
        }
        /// <summary>
        /// Turns a min–max range into labels and shifts by min. Value 3 with min 1 becomes index 2,
        /// and the index chosen comes back plus 1.
        /// </summary>
        int Number(float y,string title,int value,int min,int max){var labels=Enumerable.Range(min,max-min+1).Select(x=>x.ToString()).ToArray();return Selector(y,title,value-min,labels)+min;}

        void OnGUI()
        {
            // Clears the whole window to paper outside the match so the letterbox bars around the
            // 1600×900 canvas are not left undrawn. In-match screens, and Options opened from
            // Pause, skip this so the 3D view stays visible.
            bool overMatch=screen==ScreenId.Options&&optionsBack==ScreenId.Pause;
            // The full-window fill is in raw screen pixels because the scaling matrix is set only
            // afterwards.
            InitUI(); GUI.matrix=Matrix4x4.identity; if(screen!=ScreenId.Match&&screen!=ScreenId.Pause&&screen!=ScreenId.Results&&!overMatch)Fill(new Rect(0,0,Screen.width,Screen.height),paper);
            // Fits the 1600×900 canvas inside the window with uniform scale, centred. A 1920×1200
            // window gives scale 1.2, no horizontal offset and 60-pixel bars above and below.
            float scale=Mathf.Min(Screen.width/1600f,Screen.height/900f); float ox=(Screen.width-1600*scale)/2,oy=(Screen.height-900*scale)/2;
            GUI.matrix=Matrix4x4.TRS(new Vector3(ox,oy,0),Quaternion.identity,new Vector3(scale,scale,1));
            // The HUD is drawn under Pause, Results and Options-over-Pause; Match draws nothing
            // else.
            if(screen==ScreenId.Match||screen==ScreenId.Pause||screen==ScreenId.Results||overMatch)DrawHud();
            if(screen==ScreenId.Match)return;
            if(screen==ScreenId.Pause){DrawPause();return;}
            if(screen==ScreenId.Results){DrawResults();return;}
            // Over the match the page is translucent, so the match shows through.
            Color page=paper;if(overMatch)page.a=.85f;Fill(new Rect(0,0,1600,900),page);
            // Menu art covers the page only on these four screens.
            if(screen==ScreenId.Main || screen==ScreenId.Modes || screen==ScreenId.Loading || screen==ScreenId.Multiplayer)
                if(menuArt)GUI.DrawTexture(new Rect(0,0,1600,900),menuArt,ScaleMode.StretchToFill);
            Border(new Rect(23,22,1554,856),ink,2);
            switch(screen)
            {
                case ScreenId.Main:
                    PageTitle("");
                    for(int i=0;i<4;i++)Glyph(new Rect(95+i*115,195,64,57),(Element)i);
                    if(Button(new Rect(95,320,470,68),"JUGAR",true))SetScreen(ScreenId.Modes);
                    if(Button(new Rect(95,410,470,68),"PERSONAJES")){rosterElement=0;Preview(Element.Agua);SetScreen(ScreenId.Roster);}
                    if(Button(new Rect(95,500,470,68),"ENTRENAMIENTO"))ChooseMode(true);
                    if(Button(new Rect(95,590,470,68),"OPCIONES")){optionsBack=screen;SetScreen(ScreenId.Options);}
                    if(Button(new Rect(95,680,470,68),"SALIR"))Application.Quit();
                    Text(new Rect(80,832,700,25),"PROTOTIPO 0.2  ·  PC  ·  Combate elemental",16);
                    break;
                case ScreenId.Modes:
                    PageTitle("JUGAR");
                    if(Button(new Rect(95,340,470,70),"SOLO",true)) ChooseMode(false);
                    if(Button(new Rect(95,435,470,70),"ONLINE / LAN")) SetScreen(ScreenId.Multiplayer);
                    if(Button(new Rect(95,530,470,70),"ENTRENAMIENTO"))ChooseMode(true);
                    BackButton();
                    break;
                case ScreenId.Multiplayer: DrawNetwork(); break;
                case ScreenId.Profiles: DrawProfiles(); break;
                case ScreenId.Create: DrawCreate(); break;
                case ScreenId.Setup: DrawSetup(); break;
                case ScreenId.Loading:
                    if(loadingArt)
                    {
                        GUI.DrawTexture(new Rect(0,0,1600,900),loadingArt,ScaleMode.StretchToFill);
                        Fill(new Rect(240,778,1150,100),paper);
                        Text(new Rect(250,779,1100,34),"CARGANDO… "+Mathf.RoundToInt(loading*100)+"%",24,true);
                        // The fill width is the inner bar width times loading, which runs from 0
                        // to 1.
                        Panel(new Rect(265,825,1050,24));Fill(new Rect(269,829,1042*loading,16),blue);
                    }
                    else
                    {
                        PageTitle("PREPARANDO LA ARENA");
                        Text(new Rect(90,240,530,230),"Muévete. Anticipa. Contraataca.\n\nF protege durante un instante.\nCtrl izquierdo rueda en la dirección de WASD.\n\nReserva energía para defenderte.",25);
                        Text(new Rect(250,770,1100,40),"CARGANDO… "+Mathf.RoundToInt(loading*100)+"%",24,true);
                        Panel(new Rect(130,824,1340,24));Fill(new Rect(134,828,1332*loading,16),blue);
                    }
                    break;
                case ScreenId.Options: DrawOptions(); break;
                case ScreenId.Roster: DrawRoster(); break;
            }
        }

        /// <summary>
        /// Shows ten slots; a slot counts as used only if it has a non-empty name. Clicking a used
        /// slot selects it and shows its portrait, and clicking an empty slot opens Create for it.
        /// Selecting needs a chosen profile and copies the training choice into config before
        /// Setup. Store errors appear above the back button.
        /// </summary>
        void DrawProfiles()
        {
            PageTitle(trainingRequested?"ENTRENAMIENTO — PERFILES":"SOLO — PERFILES");
            for(int i=0;i<10;i++)
            {
                var p=profiles.Book.slots[i];bool used=p!=null&&!string.IsNullOrEmpty(p.name);
                var row=new Rect(80,215+i*54,650,46);
                if(Button(row,(i+1).ToString("00")+"     "+(used?p.name:"＋  VACÍO"),selected==i))
                {
                    if(used){selected=i;Preview(p.element);}
                    else {newSlot=i;newName="";createElement=Element.Agua;Preview(createElement);SetScreen(ScreenId.Create);}
                }
                if(used)Glyph(new Rect(96,row.y+8,32,29),p.element,selected==i?paper:Catalog.Tint(p.element));
            }
            if(selected>=0){var p=profiles.Book.slots[selected];DrawPortrait(p.name,p.element);}
            else Text(new Rect(900,350,530,130),"Selecciona un perfil\no crea uno en un casillero vacío.",27,true);
            if(Button(new Rect(595,810,410,55),"Seleccionar",selected>=0,selected>=0)){config.training=trainingRequested;SetScreen(ScreenId.Setup);}
            if(profiles.Error.Length>0)Text(new Rect(80,765,1400,40),profiles.Error,17);
            BackButton();
        }
        /// <summary>
        /// Shows the studio render for the element. Preview does nothing when the element is
        /// unchanged, so this is cheap to call every frame.
        /// </summary>
        void DrawPortrait(string name,Element e)
        {
            Preview(e);var viewport = new Rect(915,220,490,565);
            Border(new Rect(890,205,540,580),ink);GUI.DrawTexture(viewport,previewTexture,ScaleMode.ScaleToFit);
            Text(new Rect(965,157,500,55),name.ToUpper()+" · "+e.ToString().ToUpper(),28,true);
        }
        /// <summary>
        /// Creating needs a non-blank name and no store error. Create is tried only on click, and
        /// when it succeeds the new slot becomes selected and the list returns.
        /// </summary>
        void DrawCreate()
        {
            PageTitle("NUEVO PERFIL");
            Text(new Rect(85,270,600,42),"Nombre del personaje",26);
            newName=GUI.TextField(new Rect(85,325,650,62),newName,18,inputStyle);
            createElement=(Element)Selector(440,"Elemento:",(int)createElement,System.Enum.GetNames(typeof(Element)));
            Preview(createElement);DrawPortrait(newName.Length>0?newName:"Tu personaje",createElement);
            Text(new Rect(85,545,650,130),Catalog.Roles[(int)createElement]+"\nVida: "+Catalog.MaxHealth(createElement)+"  ·  Energía: 100",25);
            bool valid=!string.IsNullOrWhiteSpace(newName)&&profiles.Error.Length==0;
            if(Button(new Rect(595,810,410,55),"Crear perfil",true,valid)&&profiles.Create(newSlot,newName,createElement)){selected=newSlot;SetScreen(ScreenId.Profiles);}
            BackButton();
        }
        /// <summary>
        /// Each selector writes straight into config every frame, and StartGame clamps config
        /// before loading. Bots range 1–3, and round length and round count range 1–5.
        /// </summary>
        void DrawSetup()
        {
            PageTitle(config.training?"CONFIGURAR ENTRENAMIENTO":"CONFIGURAR PARTIDA");
            config.mode=Selector(235,"Modo de juego:",config.mode,Catalog.Modes);
            config.bots=Number(315,"Cantidad de bots:",config.bots,1,3);
            config.map=Selector(395,"Mapa:",config.map,Catalog.Maps);
            config.minutes=Number(475,"Tiempo de ronda (min):",config.minutes,1,5);
            config.rounds=Number(555,"Cantidad de rondas:",config.rounds,1,5);
            config.difficulty=Selector(635,"Dificultad:",config.difficulty,Catalog.Difficulty);
            DrawMapPreview(new Rect(900,215,530,530),config.map);
            Text(new Rect(875,754,590,40),Catalog.Maps[config.map].ToUpper(),24,true);
            if(config.training)Text(new Rect(90,725,700,55),"Sin límite de tiempo · T alterna bots pasivos / activos",19);
            if(Button(new Rect(585,814,440,54),"Iniciar partida",true))StartGame();
            BackButton();
        }
        /// <summary>
        /// Uses the cached thumbnail when it is ready. Until then it draws a plan in the map's
        /// colours, with four markers 160 units from the centre at 45° plus quarter turns.
        /// </summary>
        void DrawMapPreview(Rect r,int map)
        {
            if(mapPreviews[map]) { Panel(new Rect(r.x-12,r.y-12,r.width+24,r.height+24)); Panel(r); GUI.DrawTexture(new Rect(r.x+6,r.y+6,r.width-12,r.height-12),mapPreviews[map]); return; }
            Panel(new Rect(r.x-10,r.y-10,r.width+20,r.height+20));Panel(r);
            Color field=map==0?new Color(.6f,.35f,.22f):new Color(.8f,.3f,.09f), line=map==0?new Color(.77f,.62f,.44f):new Color(.32f,.30f,.36f);
            Fill(new Rect(r.x+8,r.y+8,r.width-16,r.height-16),field);
            if(map==0)
            {
                Fill(new Rect(r.x+50,r.y+60,r.width-100,r.height-120),line);
                for(int i=0;i<2;i++){float x=r.x+55+i*(r.width-160);Fill(new Rect(x,r.y+75,100,r.height-155),line*.88f);for(int slat=0;slat<6;slat++)Line(x+12,r.y+140+slat*12,75,3,ink);}
            }
            else
            {
                Fill(new Rect(r.center.x-48,r.y+20,96,r.height-40),line);Fill(new Rect(r.x+20,r.center.y-48,r.width-40,96),line);
                Fill(new Rect(r.center.x-125,r.center.y-125,250,250),line);
            }
            for(int i=0;i<4;i++){float a=i*Mathf.PI/2+.785f;Vector2 c=r.center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*160;Fill(new Rect(c.x-12,c.y-12,24,24),line*.7f);Border(new Rect(c.x-12,c.y-12,24,24),ink,2);}    
            Text(new Rect(r.x+20,r.y+20,r.width-40,35),"PLANO DE LA ARENA",17,true);
        }
        /// <summary>
        /// Sensitivity (0.3–2.5) goes to the camera and volume (0–1) to Sound immediately, but both
        /// reach PlayerPrefs only through "Guardar y volver". Display mode and resolution apply and
        /// record at once through ApplyDisplay. The resolution picker is hidden in fullscreen,
        /// which always uses the desktop size.
        /// </summary>
        void DrawOptions()
        {
            PageTitle("OPCIONES");
            Text(new Rect(100,270,600,50),"Sensibilidad del ratón",27);
            sensitivity=GUI.HorizontalSlider(new Rect(100,340,600,30),sensitivity,.3f,2.5f);
            Text(new Rect(725,320,200,45),sensitivity.ToString("0.0"),26);
            cameraRig.sensitivity=sensitivity;
            Text(new Rect(100,425,600,50),"Volumen de efectos",27);
            musicVolume=GUI.HorizontalSlider(new Rect(100,500,600,30),musicVolume,0,1);
            Text(new Rect(725,480,200,45),Mathf.RoundToInt(musicVolume*100)+"%",26);
            if(Button(new Rect(100,560,600,55),showHelp?"Ayuda de controles: visible":"Ayuda de controles: oculta"))showHelp=!showHelp;
            if(Button(new Rect(100,630,600,55),fullscreen?"Pantalla: completa":"Pantalla: ventana"))
            { fullscreen=!fullscreen; ApplyDisplay(); }
            if(!fullscreen)
            {
                int old=resolutionIndex;
                resolutionIndex=Selector(700,"Resolución:",resolutionIndex,resolutionNames);
                if(resolutionIndex!=old)ApplyDisplay();
            }
            Text(new Rect(900,265,540,350),"WASD · Mover\nRatón · Cámara y apuntado\nQ / E / clic izq. / clic der. · Habilidades\nF · Escudo temporal\nEspacio · Saltar\nShift · Esprintar\nCtrl izquierdo + dirección · Rodar\nESC · Pausa",25);
            if(Button(new Rect(600,810,400,55),"Guardar y volver",true)){PlayerPrefs.SetFloat("volume",musicVolume);PlayerPrefs.SetFloat("sensitivity",sensitivity);PlayerPrefs.Save();SetScreen(optionsBack);}
        }

        /// <summary>
        /// Browses each element's name, role and four skills with cost and cooldown, reusing the
        /// portrait studio.
        /// </summary>
        void DrawRoster()
        {
            PageTitle("PERSONAJES");
            rosterElement=Selector(220,"Elemento:",rosterElement,System.Enum.GetNames(typeof(Element)));
            var e=(Element)rosterElement;
            DrawPortrait(Catalog.Names[rosterElement],e);
            Text(new Rect(80,300,690,60),Catalog.Roles[rosterElement],25);
            string[] labels={"Q","E","CLIC IZQ.","CLIC DER."};
            for(int i=0;i<4;i++)
            {
                var s=Catalog.Get(e,i);Text(new Rect(80,385+i*87,720,82),labels[i]+" · "+s.name+"  /  "+s.cost+" energía\n"+s.description+"  ("+s.cooldown+" s)",21);
            }
            BackButton();
        }

        /// <summary>
        /// Draws nothing until a player exists. The clock shows whole minutes and seconds, so 125.4
        /// s reads 02:05; training shows a label instead.
        /// </summary>
        void DrawHud()
        {
            if(!player)return;
            Panel(new Rect(25,25,345,101));
            Glyph(new Rect(40,43,47,50),player.element);
            Text(new Rect(100,27,255,29),player.displayName.ToUpper(),23);
            Bar(new Rect(100,66,250,19),player.Health/player.MaxHealth,red);
            Text(new Rect(100,62,250,27),Mathf.CeilToInt(player.Health)+" / "+player.MaxHealth,17,true,Color.white);
            Bar(new Rect(100,94,250,15),player.Energy/100,blue);

            // Centered timer and match information.
            Panel(new Rect(640,24,320,87));
            Text(new Rect(643,25,314,28),config.training?"ENTRENAMIENTO":Catalog.Modes[config.mode].ToUpper(),17,true);
            Text(new Rect(644,50,312,35),config.training?"PRÁCTICA":Mathf.FloorToInt(remaining/60).ToString("00")+":"+Mathf.FloorToInt(remaining%60).ToString("00"),28,true);
            Text(new Rect(644,84,312,23),"RONDA "+round+" / "+config.rounds,15,true);

            // Scoreboard height grows by 29 per fighter, and rows are sorted by score.
            Panel(new Rect(1335,25,240,45+fighters.Count*29));
            Text(new Rect(1348,31,210,28),"PUNTUACIÓN",20,true);
            int row=0;foreach(var f in fighters.OrderByDescending(f=>f.score)){Text(new Rect(1350,66+row*29,200,27),f.displayName+"     "+f.score,18);row++;}

            // Ability tray: icon, cost, cooldown and input label.
            for(int i=0;i<4;i++)
            {
                var slot=new Rect(28+i*119,739,106,104);
                var skill=Catalog.Get(player.element,i);
                // A slot gets the element-coloured outline only when it is off cooldown and
                // affordable. The cost tag turns red when energy is short.
                bool ready=player.cooldown[i]<=0, affordable=player.Energy>=skill.cost;
                Panel(slot);
                if(ready&&affordable) Border(new Rect(slot.x+3,slot.y+3,slot.width-6,slot.height-6),Catalog.Tint(player.element),2);
                var oldColor=GUI.color;GUI.color=ready?Color.white:new Color(1,1,1,.55f);
                GUI.DrawTexture(new Rect(slot.x+21,slot.y+8,64,64),SkillIcons.Get(player.element,i),ScaleMode.ScaleToFit,true);GUI.color=oldColor;
                Text(new Rect(slot.x+2,slot.y+72,slot.width-4,26),skill.name,13,true);
                var cost=new Rect(slot.xMax-34,slot.y+5,29,20);
                Fill(cost,affordable?blue:red);Text(cost,Mathf.RoundToInt(skill.cost).ToString(),12,true,Color.white);
                if(!ready)
                {
                    // Overlay height is the fraction of cooldown left, with a 0.01 s floor on the
                    // divisor. Under one second the number shows a decimal; otherwise it rounds
                    // up.
                    float ratio=Mathf.Clamp01(player.cooldown[i]/Mathf.Max(.01f,skill.cooldown));
                    Fill(new Rect(slot.x,slot.y,slot.width,slot.height*ratio),new Color(.08f,.10f,.13f,.70f));
                    Text(new Rect(slot.x,slot.y+22,slot.width,44),player.cooldown[i]<1?player.cooldown[i].ToString("0.0"):Mathf.CeilToInt(player.cooldown[i]).ToString(),30,true,Color.white);
                }
                string input=new[]{"Q","E","CLIC IZQ","CLIC DER"}[i];
                var badge=new Rect(slot.x+8,slot.yMax+6,i<2?34:90,26);Fill(badge,ink);Border(badge,ink);
                Text(badge,input,i<2?17:12,true,paper);
            }

            Panel(new Rect(28,679,462,43));
            Text(new Rect(37,682,450,37),"F · "+(player.shieldTime>0?"ESCUDO ACTIVO":player.shieldCooldown>0?"Escudo "+player.shieldCooldown.ToString("0.0")+" s":"Escudo listo")+"     CTRL · "+(player.dodgeCooldown>0?player.dodgeCooldown.ToString("0.0")+" s":"Esquiva"),18);
            if(showHelp)Text(new Rect(515,843,750,34),"WASD mover · SHIFT sprint · CTRL rodar · ESPACIO salto · F defensa",17,true,paper);
            Text(new Rect(1400,845,160,33),"ESC · MENÚ",18,true,paper);
            Line(794,449,12,2,hitMarker>0?red:paper);Line(799,444,2,12,hitMarker>0?red:paper);
            foreach(var f in fighters)if(f!=player && f.Alive)
            {
                // Tags sit 2.35 units above each other living fighter. Points behind the camera or
                // outside the view are skipped, and viewport y is flipped to match GUI
                // coordinates.
                Vector3 viewport=cam.WorldToViewportPoint(f.transform.position+Vector3.up*2.35f);
                if(viewport.z<=0||viewport.x<0||viewport.x>1||viewport.y<0||viewport.y>1)continue;
                float x=viewport.x*1600,y=(1-viewport.y)*900;Text(new Rect(x-80,y-28,160,25),f.displayName,16,true,paper);Bar(new Rect(x-52,y,104,8),f.Health/f.MaxHealth,red);
            }
            if(feed.Length>0)Text(new Rect(440,136,750,45),feed,23,true,paper);
            if(roundEnding)Text(new Rect(350,355,900,100),message,40,true,paper);
            // Mode 0 and training show a respawn countdown; other modes wait for the round to end.
            if(!player.Alive)Text(new Rect(450,330,700,95),(config.mode==0||config.training)?"REAPARECES EN "+Mathf.CeilToInt(player.respawnTime):"ELIMINADO · Esperando fin de ronda",30,true,paper);
            if(config.training)Text(new Rect(445,185,720,50),"T · Bots "+(passiveBots?"pasivos":"activos")+"  |  ESC para salir",21,true,paper);
            if(hitFlash>0)
            {
                // Alpha is 1.5 times the remaining hitFlash, so the border fades as Update drains
                // it.
                Color edge = new Color(.8f,.1f,.05f,hitFlash * 1.5f);
                Border(new Rect(0,0,1600,900), edge, 12);
            }
        }
        /// <summary>
        /// Dark track with a fill clamped to between 0 and the full width.
        /// </summary>
        void Bar(Rect r,float fraction,Color c){Fill(r,new Color(.17f,.17f,.15f));Fill(new Rect(r.x,r.y,r.width*Mathf.Clamp01(fraction),r.height),c);}

        /// <summary>
        /// Drawn over the HUD. Opciones records Pause as the way back, and leaving goes through
        /// ExitMatch so any session stops.
        /// </summary>
        void DrawPause()
        {
            Fill(new Rect(0,0,1600,900),new Color(0,0,0,.50f));Panel(new Rect(360,165,880,600));
            Text(new Rect(400,180,800,65),"PAUSA",40,true);
            if(Button(new Rect(550,275,500,60),"Continuar",true))SetScreen(ScreenId.Match);
            if(Button(new Rect(550,355,500,60),"Opciones")){optionsBack=ScreenId.Pause;SetScreen(ScreenId.Options);}
            if(Button(new Rect(550,435,500,60),"Volver al menú"))ExitMatch();
            Text(new Rect(425,540,750,190),"Q / E / clic izquierdo / clic derecho: habilidades\nF: defensa de 1,2 s · 5 s de recuperación\nCtrl izquierdo + WASD: rodar · Shift: sprint · Espacio: salto\nEn Online, la partida continúa con este menú abierto.",23,true);
        }
        /// <summary>
        /// Ranks fighters by round wins. Revancha restarts with the same config and is offered only
        /// offline.
        /// </summary>
        void DrawResults()
        {
            Fill(new Rect(0,0,1600,900),new Color(0,0,0,.55f));Panel(new Rect(350,165,900,600));Text(new Rect(385,185,830,80),resultTitle.ToUpper(),33,true);
            var ranked=fighters.OrderByDescending(f=>f.roundWins).ToArray();int row=0;foreach(var f in ranked){Text(new Rect(435,310+row*64,740,50),f.displayName+"    "+f.roundWins+" rondas    "+f.score+" bajas",26);row++;}
            if(!NetworkActive && Button(new Rect(450,645,330,62),"Revancha",true))StartGame();
            if(Button(new Rect(820,645,330,62),"Menú principal"))ExitMatch();
        }
    }
}
