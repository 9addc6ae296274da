// Ce que l'hote fait autour du plug-in, pour les tests : la scene, le
// plug-in ajoute a un GameObject, le joueur, les frames et le journal.
using System;
using System.IO;
using Newtonsoft.Json;
using ObleTix;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimServerGuide.Config;
using Xunit;

// Les tests partagent l'etat statique de l'hote.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoRo_VSG_Visual.Tests
{
    internal sealed class HostSession : IDisposable
    {
        private static long _nextPlayerId = 1000;

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public HostSession(string scene = "main")
        {
            Console.SetOut(_log);
            Screen.SetResolution(1920, 1080, true);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            ValheimServerGuide.Plugin.CurrentConfig = LoadGuidance();
            SceneManager.LoadScene(scene);
            PluginObject = new GameObject("BepInEx_Manager");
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

        public static GuidanceConfig LoadGuidance()
        {
            return JsonConvert.DeserializeObject<GuidanceConfig>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "guidance.json")));
        }

        public Player Spawn(long playerId = 0, bool canMove = true)
        {
            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_playerID = playerId != 0 ? playerId : ++_nextPlayerId;
            player.m_canMove = canMove;
            Player.m_localPlayer = player;
            return player;
        }

        public void Run(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += 0.1f)
            {
                StandInFrameLoop.RunFrame(0.1f);
            }
        }

        public void Choose(string language)
        {
            Spawn();
            Run(1.6f);
            GameObject.Find("QuavoRo_Language_" + language.ToUpperInvariant())
                .GetComponent<Button>().onClick.Invoke();
        }

        public int Count(string logText)
        {
            return Log.Split(logText).Length - 1;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(PluginObject);
            Console.SetOut(_console);
        }
    }
}
