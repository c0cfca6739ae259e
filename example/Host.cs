// The example host: it does the game's and the loader's part. It builds the game's scene, loads the plug-ins,
// runs the commands it reads (world changes, frames with held keys, dumps of what a screen would show) and unloads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Peak.Network;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Wraps one run of the example. The constructor resets the static game state, builds the
    /// camera and HUD, then loads the plug-ins. Execute turns each command line into a world
    /// change, input frames or a dump. Dispose destroys the plug-ins once and sets Quit, which ends
    /// Run. The font, mesh and HUD carry over to the next Host in the same process; characters,
    /// actor numbers and the plug-in list belong to this one.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Colours cycle by actor number: actor 1 gets the first entry, actor 3 the third, and
        /// actor 7 wraps back to the first because (7 - 1) % 6 is 0.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(0.95f, 0.35f, 0.3f), new Color(0.3f, 0.6f, 0.95f), new Color(0.4f, 0.85f, 0.4f),
            new Color(0.95f, 0.8f, 0.3f), new Color(0.7f, 0.45f, 0.9f), new Color(0.3f, 0.85f, 0.85f),
        };
        /// <summary>
        /// Reflection handle on MainCameraMovement's non-public isGodCam field, read only by Dump
        /// to print whether the god camera is on.
        /// </summary>
        private static readonly FieldInfo IsGodCamField = typeof(MainCameraMovement).GetField("isGodCam", BindingFlags.Instance | BindingFlags.NonPublic);

        // Assets and the game's HUD live as long as the process, as the game's do across scenes.
        private static TMP_FontAsset _font;
        /// <summary>
        /// One mesh is shared by every spawned body; its bounds run from -0.05 to 1.85 on y.
        /// </summary>
        private static Mesh _bodyMesh;
        /// <summary>
        /// Built by the first Host only and kept with DontDestroyOnLoad; later Hosts and scene
        /// loads reset it rather than build it again.
        /// </summary>
        private static GameObject _hud;

        /// <summary>
        /// Characters by the name used in commands.
        /// </summary>
        private readonly Dictionary<string, Character> _characters = new Dictionary<string, Character>();
        private readonly List<BaseUnityPlugin> _plugins;
        /// <summary>
        /// Last actor number handed out; Spawn pre-increments it, so the first character of each
        /// Host gets 1.
        /// </summary>
        private int _actors;

        /// <summary>
        /// Options are read in order, and an option that takes a value consumes the next argument.
        /// A trailing --config-dir or --language with nothing after it throws, as do a language
        /// name that Enum.Parse does not know and any unknown option.
        /// </summary>
        public Host(params string[] args)
        {
            string configDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            LocalizedText.Language language = LocalizedText.Language.English;
            bool companions = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--config-dir": configDir = args[++i]; break;
                    case "--language": language = Enum.Parse<LocalizedText.Language>(args[++i]); break;
                    case "--companions": companions = true; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }

            // Static game state is cleared before the scene is built, so a Host made after another
            // in the same process does not see the earlier run's characters, players or language.
            Engine.Reset(_hud);
            Character.AllCharacters.Clear();
            Character.localCharacter = null;
            PhotonNetwork.LocalPlayer = null;
            PhotonNetwork.MasterClient = null;
            LocalizedText.CURRENT_LANGUAGE = language;
            // The camera and HUD are built first, so they already exist when the plug-ins are
            // added.
            BuildScene();

            // ConfigPath must be set before loading, since each plug-in's constructor builds its
            // .cfg path from it. PluginInfos is cleared so that entries from an earlier Host do
            // not remain.
            Paths.ConfigPath = configDir;
            Chainloader.PluginInfos.Clear();
            // Assemblies are loaded by name. Companions is added only with --companions, and
            // LoadPlugins sets the order across both.
            List<Assembly> assemblies = new List<Assembly> { Assembly.Load("PeakSpectatorMode") };
            if (companions) assemblies.Add(Assembly.Load("Companions"));
            _plugins = Chainloader.LoadPlugins(assemblies);
        }

        public IReadOnlyList<BaseUnityPlugin> Plugins => _plugins;
        public bool Quit { get; private set; }

        /// <summary>
        /// Returns null for an unknown name; the private Find throws instead, for commands that
        /// need the character.
        /// </summary>
        public Character Get(string name) => _characters.TryGetValue(name, out Character character) ? character : null;

        // Runs every command line of the input, then unloads.
        public void Run(TextReader input)
        {
            string line;
            while (!Quit && (line = input.ReadLine()) != null) Execute(line);
            Dispose();
        }

        public void Execute(string line)
        {
            // Everything from the first '#' is dropped, even inside a word, and the rest is split
            // on any whitespace.
            int comment = line.IndexOf('#');
            if (comment >= 0) line = line.Substring(0, comment);
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // a holds the arguments, and a command given too few of them throws on the array
            // index. Example: "player bob 1 0 2 host" spawns bob at (1, 0, 2) as master client.
            string[] a = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "local": Spawn(a[0], Vec(a, 1), true, false, false); break;
                // host and bot are found anywhere among the arguments, not at a fixed position.
                case "player": Spawn(a[0], Vec(a, 1), false, a.Contains("host"), a.Contains("bot")); break;
                case "move": Find(a[0]).transform.position = Vec(a, 1); break;
                case "kill": Find(a[0]).data.dead = true; break;
                case "passout": Find(a[0]).data.fullyPassedOut = true; break;
                // The name is freed as well as the object destroyed, so a later spawn can use it
                // again.
                case "leave": Object.Destroy(Find(a[0]).gameObject); _characters.Remove(a[0]); break;
                // The search includes inactive children, so the mouth is found even when the
                // IsLookedAt object is off.
                case "speak": Find(a[0]).GetComponentInChildren<IsLookedAt>(true).mouth.amplitudeIndex = int.Parse(a[1]); break;
                case "mute": AudioLevels.SetPlayerLevel(NetworkingUtilities.GetUserId(Find(a[0]).player), 0f); break;
                case "spectator": Find(a[0]).photonView.Owner.SetCustomProperties(new Hashtable { ["GhostSpectator.IsSpectator"] = true }); break;
                // Six numbers: the centre, then the size.
                case "wall": Wall(Vec(a, 0), Vec(a, 3)); break;
                case "scene": LoadScene(a[0]); break;
                case "frame": Frames(a); break;
                case "dump": Dump(a.Length > 0 ? a[0] : null); break;
                case "quit": Dispose(); break;
                default: Console.WriteLine("unknown command: " + words[0]); break;
            }
        }

        // Destroys the plug-ins' objects in reverse load order, so that their OnDestroy runs before that of the plug-ins they depend on.
        public void Dispose()
        {
            // Runs once; a second call, from quit and then Run, returns here.
            if (Quit) return;
            Quit = true;
            foreach (BaseUnityPlugin plugin in Enumerable.Reverse(_plugins))
            {
                if (plugin != null) Object.Destroy(plugin.gameObject);
            }
        }

        private Character Find(string name) => Get(name) ?? throw new ArgumentException("No character named " + name);

        /// <summary>
        /// Reads three numbers starting at index at, using the invariant culture so "0.5" parses
        /// the same under every locale.
        /// </summary>
        private static Vector3 Vec(string[] a, int at) => new Vector3(Num(a[at]), Num(a[at + 1]), Num(a[at + 2]));
        private static float Num(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        // frame [KEY...] [scroll=DY] [mouse=DX,DY] [xN]
        private static void Frames(string[] words)
        {
            // Words are classed by prefix: scroll=, mouse=, or x followed by an integer for the
            // repeat count. Anything else must be an exact KeyCode name, or Enum.Parse throws.
            // Example: "frame W LeftShift mouse=5,0 x30" runs 30 frames, each with W and LeftShift
            // held and the mouse moved by (5, 0).
            List<KeyCode> keys = new List<KeyCode>();
            Vector2 scroll = Vector2.zero, mouse = Vector2.zero;
            int count = 1;
            foreach (string word in words)
            {
                if (word.StartsWith("scroll=")) scroll = new Vector2(0f, Num(word.Substring(7)));
                else if (word.StartsWith("mouse="))
                {
                    string[] xy = word.Substring(6).Split(',');
                    mouse = new Vector2(Num(xy[0]), Num(xy[1]));
                }
                else if (word.Length > 1 && word[0] == 'x' && int.TryParse(word.Substring(1), out int n)) count = n;
                else keys.Add(Enum.Parse<KeyCode>(word));
            }
            // Every frame gets the same keys, scroll and mouse values; x0 or a negative count runs
            // none.
            for (int i = 0; i < count; i++) Engine.Frame(keys, scroll, mouse);
        }

        private void BuildScene()
        {
            // The font and body mesh are made by the first Host only, like the HUD.
            if (_font == null)
            {
                _font = new TMP_FontAsset { name = "LiberationSans SDF", atlasTexture = new Texture2D(64, 64) { name = "LiberationSans SDF Atlas" } };
                _bodyMesh = new Mesh { name = "Body", bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.9f, 0.5f)) };
            }
            BuildCamera();
            SetUpHud();
        }

        private static void BuildCamera()
        {
            GameObject go = new GameObject("Main Camera") { tag = "MainCamera" };
            go.transform.position = new Vector3(0f, 2f, -10f);
            go.AddComponent<Camera>().fieldOfView = 70f;
            go.AddComponent<MainCamera>();
            go.AddComponent<MainCameraMovement>();
        }

        /// <summary>
        /// Characters and the camera are ordinary scene objects, so the name map is cleared and the
        /// camera built again. The HUD persists and is only reset.
        /// </summary>
        private void LoadScene(string name)
        {
            SceneManager.LoadScene(name);
            _characters.Clear();
            BuildCamera();
            SetUpHud();
        }

        // The game's HUD: an object for each GUIManager field, and the player-name template.
        private static void SetUpHud()
        {
            // The HUD's objects are created once; later calls only reset which of them are active.
            if (_hud == null)
            {
                _hud = new GameObject("GUIManager", typeof(RectTransform), typeof(Canvas));
                Object.DontDestroyOnLoad(_hud);
                GUIManager gui = _hud.AddComponent<GUIManager>();
                // Every public field is filled according to its type. A GameObject field gets an
                // empty element named after the field, and the UIPlayerNames field gets the built
                // template. Any other Component type gets a new element carrying that component.
                // UIPlayerNames is tested before the general Component case, so it does not get a
                // bare component.
                foreach (FieldInfo field in typeof(GUIManager).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (field.FieldType == typeof(GameObject)) field.SetValue(gui, Element(field.Name));
                    else if (field.FieldType == typeof(UIPlayerNames)) field.SetValue(gui, NameTemplate());
                    else if (typeof(Component).IsAssignableFrom(field.FieldType)) field.SetValue(gui, Element(field.Name).AddComponent(field.FieldType));
                }
                // Three inventory slots and one friend-progress entry; no field holds the stamina
                // bar's element.
                gui.items = Enumerable.Range(0, 3).Select(i => Element("item" + i).AddComponent<InventoryItemUI>()).ToArray();
                gui.friendUseItemProgressList.Add(Element("friendUseItemProgress").AddComponent<UI_UseItemProgressFriend>());
                Element("staminaBar").AddComponent<StaminaBar>();
            }

            // Each call brings the HUD back to its starting state. Every top-level element is
            // turned on, then the listed ones are turned off, so nothing a plug-in changed carries
            // over to the next scene or Host.
            GUIManager.instance = _hud.GetComponent<GUIManager>();
            foreach (Transform child in _hud.transform) child.gameObject.SetActive(true);
            GUIManager hud = GUIManager.instance;
            foreach (GameObject off in new[] { hud.boardingPass.gameObject, hud.dyingBarObject, hud.spectatingObject, hud.spectatingInputs })
            {
                off.SetActive(false);
            }
            foreach (InventoryItemUI item in hud.items) item.gameObject.SetActive(false);
            foreach (TextMeshProUGUI prompt in new[] { hud.itemPromptMain, hud.itemPromptScroll, hud.itemPromptSecondary, hud.itemPromptDrop, hud.itemPromptThrow })
            {
                prompt.gameObject.SetActive(false);
            }
            hud.staminaCanvasGroup.alpha = 1f;
            hud.mushroomsCanvasGroup.alpha = 1f;
        }

        /// <summary>
        /// Parents the element to the HUD unless another parent is given. Passing false keeps its
        /// local values, and layer 5 is Unity's built-in UI layer.
        /// </summary>
        private static GameObject Element(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent ?? _hud.transform, false);
            go.layer = 5;
            return go;
        }

        /// <summary>
        /// Template with two name entries, each holding a bold centred text, an audio icon and a
        /// host star; entries and stars start inactive.
        /// </summary>
        private static UIPlayerNames NameTemplate()
        {
            GameObject root = Element("playerNames");
            UIPlayerNames names = root.AddComponent<UIPlayerNames>();
            // Five audio-level sprites, Audio0 to Audio4; each entry starts with the first.
            names.audioSprites = Enumerable.Range(0, 5).Select(i => MakeSprite("Audio" + i, 32, 32)).ToArray();
            names.mutedAudioSprite = MakeSprite("AudioMuted", 32, 32);
            names.audioImageTimeoutMax = 0.5f;
            names.playerNameText = new PlayerName[2];
            for (int i = 0; i < names.playerNameText.Length; i++)
            {
                GameObject entry = Element("PlayerName" + i, root.transform);
                PlayerName playerName = names.playerNameText[i] = entry.AddComponent<PlayerName>();
                playerName.text = Element("Text", entry.transform).AddComponent<TextMeshProUGUI>();
                playerName.text.font = _font;
                playerName.text.fontSize = 24f;
                playerName.text.alignment = TextAlignmentOptions.Center;
                playerName.text.color = new Color(0.85f, 0.9f, 1f, 1f);
                playerName.text.fontStyle = FontStyles.Bold;
                playerName.audioImage = Element("Audio", entry.transform).AddComponent<Image>();
                playerName.audioImage.sprite = names.audioSprites[0];
                playerName.audioImage.rectTransform.sizeDelta = new Vector2(24f, 24f);
                playerName.hostStar = Element("HostStar", entry.transform);
                Image star = playerName.hostStar.AddComponent<Image>();
                star.sprite = MakeSprite("HostStar", 32, 32);
                star.rectTransform.sizeDelta = new Vector2(20f, 20f);
                playerName.hostStar.SetActive(false);
                entry.SetActive(false);
            }
            return names;
        }

        /// <summary>
        /// Pivot at the centre and 100 pixels per unit, so a 32 by 32 sprite is 0.32 units wide.
        /// </summary>
        private static Sprite MakeSprite(string name, int width, int height) =>
            Sprite.Create(new Texture2D(width, height) { name = name }, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);

        // A character as the game spawns one: owner, data, stats, colour, hip, body renderer, collider and voice.
        private void Spawn(string name, Vector3 position, bool local, bool host, bool bot)
        {
            // local and host make this owner the local player or master client, so the last spawn
            // given each flag wins.
            Photon.Realtime.Player owner = new Photon.Realtime.Player(++_actors, name);
            if (local) PhotonNetwork.LocalPlayer = owner;
            if (host) PhotonNetwork.MasterClient = owner;

            GameObject go = new GameObject("Character_" + name);
            // The object stays inactive while its parts are added, so no component wakes before
            // the rest, Character last, are in place.
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<PhotonView>().Owner = owner;
            go.AddComponent<CharacterData>();
            go.AddComponent<CharacterStats>();
            // The third spawn has _actors 3 and takes Palette[2].
            go.AddComponent<CharacterCustomization>().PlayerColor = Palette[(_actors - 1) % Palette.Length];
            go.AddComponent<Player>();
            BoxCollider collider = go.AddComponent<BoxCollider>();
            // A centre of 0.9 and a height of 1.8 put the box from the feet at y 0 up to 1.8.
            collider.center = new Vector3(0f, 0.9f, 0f);
            collider.size = new Vector3(0.6f, 1.8f, 0.6f);

            // The hip, at 1 m, carries the Rigidbody and Bodypart and is the only bone of the body
            // renderer.
            GameObject hip = Child(go, "Hip", new Vector3(0f, 1f, 0f));
            hip.AddComponent<Rigidbody>();
            hip.AddComponent<Bodypart>();
            SkinnedMeshRenderer body = Child(go, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = _bodyMesh;
            body.bones = new[] { hip.transform };
            body.rootBone = hip.transform;
            // The IsLookedAt object sits at head height with the mouth, which speak drives, as its
            // child.
            GameObject face = Child(go, "IsLookedAt", new Vector3(0f, 1.7f, 0f));
            face.AddComponent<IsLookedAt>().mouth = Child(face, "Mouth", Vector3.zero).AddComponent<AnimatedMouth>();

            Character character = go.AddComponent<Character>();
            character.isBot = bot;
            // A repeated name overwrites the map entry, and the earlier object stays in the scene.
            _characters[name] = character;
            go.SetActive(true);
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static void Wall(Vector3 center, Vector3 size)
        {
            GameObject go = new GameObject("Wall");
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
        }

        // Prints the camera, the characters and each GameObject whose path holds the text, with what shows on screen.
        private void Dump(string filter)
        {
            // The camera line is printed only when a MainCameraMovement singleton exists; the
            // god-camera flag is read through reflection.
            MainCameraMovement movement = Singleton<MainCameraMovement>.Instance;
            if (movement != null)
            {
                Transform t = movement.transform;
                GodCam g = movement.godcam;
                bool on = (bool)IsGodCamField.GetValue(movement);
                Console.WriteLine(Inv($"camera pos={t.position} rot={t.eulerAngles} fov={movement.GetComponent<Camera>().fieldOfView:0.00} godcam={(on ? "on" : "off")} force={g.force:0.00} drag={g.drag:0.00} lookSens={g.lookSens:0.00} lookDrag={g.lookDrag:0.00} cursor={Cursor.lockState} visible={Cursor.visible}"));
            }
            // Characters come from the game's own list rather than the name map, so every
            // character in that list is printed, whichever code made it.
            foreach (Character c in Character.AllCharacters)
            {
                Console.WriteLine(Inv($"character {c.characterName} pos={c.transform.position} altitude={c.refs.stats.heightInMeters:0} dead={c.data.dead} passedOut={c.data.fullyPassedOut}"));
            }
            // FindObjectsOfTypeAll also returns inactive objects, which is why each line shows
            // active=. The filter is a case-sensitive substring of the path, and null prints every
            // object.
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                string path = PathOf(go.transform);
                if (filter != null && !path.Contains(filter)) continue;
                StringBuilder line = new StringBuilder(path + " active=" + go.activeInHierarchy);
                foreach (Component component in go.GetComponents<Component>()) Describe(component, line);
                Console.WriteLine(line.ToString());
            }
        }

        /// <summary>
        /// Builds the path from the root down, for example GUIManager/playerNames/PlayerName0/Text.
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static void Describe(Component component, StringBuilder line)
        {
            // Cases are tried in order, so RectTransform must stay above Transform, its base
            // class. Components with no case add nothing. Newlines in text are written as \n, so
            // each object stays on one line.
            FormattableString text = component switch
            {
                Canvas c => $"Canvas enabled={c.enabled} order={c.sortingOrder}",
                CanvasGroup g => $"CanvasGroup alpha={g.alpha:0.00}",
                RectTransform r => $"RectTransform anchorMin={r.anchorMin} anchorMax={r.anchorMax} pivot={r.pivot} pos={r.anchoredPosition} size={r.sizeDelta}",
                Transform t => $"position={t.position}",
                TMP_Text x => $"Text \"{x.text.Replace("\n", "\\n")}\" size={x.fontSize:0.##} align={x.alignment} color={x.color}",
                Image i => $"Image sprite={(i.sprite != null ? i.sprite.name : "none")} color={i.color}",
                Renderer r => $"{r.GetType().Name} enabled={r.enabled} color={(r.sharedMaterial != null ? r.sharedMaterial.color.ToString() : "none")}",
                _ => null,
            };
            if (text != null) line.Append(" | ").Append(Inv(text));
        }

        /// <summary>
        /// Formats with the invariant culture, so numbers always print with a '.' decimal point.
        /// </summary>
        private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
