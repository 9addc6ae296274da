// Ce que l'hote fait autour du plug-in, pour les tests : la scene, le
// plug-in ajoute a un GameObject, le joueur, les frames et le journal.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ObleTix;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimServerGuide.Config;
using ValheimServerGuide.Display;
using Xunit;

// Les tests partagent l'etat statique de l'hote.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoRo_VSG_Visual.Tests
{
    /// <summary>
    /// Sets up one host per test. Console output goes to a log, the screen is 1920x1080, the cursor
    /// is locked and hidden, CurrentConfig is freshly loaded and a scene is loaded, and then the
    /// plug-in is added on its own GameObject. Dispose destroys that object and restores the
    /// console. PlayerPrefs, the cursor, the screen size and spawned players are not reset here.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Static, so auto-given player ids keep rising across sessions in the process, starting at
        /// 1001. Ids passed to Spawn, such as 77, are not checked against it.
        /// </summary>
        private static long _nextPlayerId = 1000;

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        /// <summary>
        /// Order matters. Output is captured first so the plug-in's start-up lines reach Log. The
        /// cursor and the config are set before the plug-in is added, so it starts from the state
        /// that tests later expect to be restored.
        /// </summary>
        public HostSession(string scene = "main")
        {
            Console.SetOut(_log);
            Screen.SetResolution(1920, 1080, true);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            ValheimServerGuide.Plugin.CurrentConfig = LoadGuidance();
            SceneManager.LoadScene(scene);
            PluginObject = new GameObject("BepInEx_Manager");
            // AddComponent runs the plug-in's Awake here, so its loading messages are already in
            // Log when the constructor returns.
            PluginObject.AddComponent<Plugin>();
        }

        public GameObject PluginObject { get; }

        public string Log
        {
            get { return _log.ToString(); }
        }

        public GameObject Popup
        {
            get { return GameObject.Find("QuavoRo_QuestLanguage_Popup"); }
        }

        /// <summary>
        /// GameObject.Find sees only active objects, so Title and Body throw a
        /// NullReferenceException once the Codex is closed; tests keep the transform instead.
        /// </summary>
        public TextMeshProUGUI Title
        {
            get { return GameObject.Find("VSG_TitleText").GetComponent<TextMeshProUGUI>(); }
        }

        public TextMeshProUGUI Body
        {
            get { return GameObject.Find("VSG_BodyContent").GetComponent<TextMeshProUGUI>(); }
        }

        /// <summary>
        /// Each call deserialises guidance.json, found next to the test binaries, into new objects.
        /// This lets a test hand the plug-in a config object it has not seen yet.
        /// </summary>
        public static GuidanceConfig LoadGuidance()
        {
            return JsonConvert.DeserializeObject<GuidanceConfig>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "guidance.json")));
        }

        public Player Spawn(long playerId = 0, bool canMove = true)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            // Zero asks for the next auto id.
            player.m_playerID = playerId != 0 ? playerId : ++_nextPlayerId;
            player.m_canMove = canMove;
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>
        /// Steps frames of 0.1 s until the float total reaches seconds, so Run(2f) is about 20
        /// frames. Because 0.1f is inexact, the count at whole multiples can be off by one.
        /// </summary>
        public void Run(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += 0.1f)
            {
                StandInFrameLoop.RunFrame(0.1f);
            }
        }

        /// <summary>
        /// Spawns a player, waits 2 s for the language popup, then invokes the button named from
        /// the upper-cased code, so "en" gives QuavoRo_Language_EN. Calling onClick.Invoke skips
        /// the UI event system.
        /// </summary>
        public void Choose(string language)
        {
            Spawn();
            Run(2f);
            GameObject.Find("QuavoRo_Language_" + language.ToUpperInvariant())
                .GetComponent<Button>().onClick.Invoke();
        }

        public GuidanceCodex OpenCodex(List<GuidanceEntry> revealed)
        {
            GuidanceCodex codex = new GameObject("VSG_Guide").AddComponent<GuidanceCodex>();
            codex.Open(revealed);
            return codex;
        }

        public Sprite AddItem(string prefabName, string localizedName)
        {
            // ObjectDB is created once and then reused, so several items added in one test share
            // the same list.
            if (ObjectDB.instance == null)
            {
                new GameObject("ObjectDB").AddComponent<ObjectDB>();
            }

            GameObject prefab = new GameObject(prefabName);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            Sprite icon = Sprite.Create(
                new Texture2D(64, 64, TextureFormat.RGBA32, false),
                new Rect(0f, 0f, 64f, 64f),
                new Vector2(0.5f, 0.5f),
                100f);
            // The shared name carries a leading $ while the localisation key drops it. For
            // example, "Wood" gives $item_Wood, and the key item_Wood maps to "Bois".
            drop.m_itemData.m_shared.m_name = "$item_" + prefabName;
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            ObjectDB.instance.m_items.Add(prefab);
            Localization.instance.AddWord("item_" + prefabName, localizedName);
            return icon;
        }

        /// <summary>
        /// Splitting on the text yields one more piece than there are non-overlapping matches; a
        /// log holding it twice splits into three.
        /// </summary>
        public int Count(string logText)
        {
            return Log.Split(logText).Length - 1;
        }

        /// <summary>
        /// Restores the console output that was captured when the session was built.
        /// </summary>
        public void Dispose()
        {
            UnityEngine.Object.Destroy(PluginObject);
            Console.SetOut(_console);
        }
    }
}
