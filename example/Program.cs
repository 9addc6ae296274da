// Le demarrage : fait la part de l'hote (Valheim, BepInEx, VSG) autour du
// plug-in a travers les stand-ins de stubs/, et affiche ce que verrait le
// joueur apres chaque etape.
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimServerGuide.Config;
using ValheimServerGuide.Display;

internal static class Program
{
    private static int Main(string[] args)
    {
        // With no arguments the language is French and the guidance file is guidance.json beside
        // the built program. A second argument replaces that path.
        string language = args.Length > 0 ? args[0] : "fr";
        string guidancePath = args.Length > 1
            ? args[1]
            : Path.Combine(AppContext.BaseDirectory, "guidance.json");

        // Only fr and en are accepted, because the button clicked later is named from the
        // uppercased code. Any other value prints the usage line and exits with 1.
        if (language != "fr" && language != "en")
        {
            Console.WriteLine("usage : dotnet run --project example -- [fr|en] [guidance.json]");
            return 1;
        }

        // VSG charge sa configuration de quetes.
        GuidanceConfig config =
            JsonConvert.DeserializeObject<GuidanceConfig>(File.ReadAllText(guidancePath));
        // The config is read before any scene load and stored on the static Plugin.CurrentConfig,
        // so it is already set when the plug-in component is added.
        ValheimServerGuide.Plugin.CurrentConfig = config;

        // BepInEx ajoute le plug-in a son objet persistant.
        SceneManager.LoadScene("start");
        // The manager is created after the start scene loads and is marked to survive loads. The
        // LoadScene("main") that follows destroys every unmarked root object, but it keeps this
        // one and its plug-in.
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<ObleTix.Plugin>();

        // Le monde se charge, le joueur apparait.
        SceneManager.LoadScene("main");
        // The item database and the player are built only after the main scene loads, because that
        // load destroys every unmarked root object created before it.
        FillObjectDB();
        Player player = SpawnPlayer();
        // The cursor starts locked and hidden, as in play, so the later state lines show what the
        // popup does to it.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        Step("Le joueur est dans le monde");
        // Runs frames of 0.1 s until the language popup exists and is active. It gives up after 50
        // frames, about five seconds of unscaled time.
        for (int frame = 0; frame < 50 && GameObject.Find("QuavoRo_QuestLanguage_Popup") == null; frame++)
        {
            StandInFrameLoop.RunFrame(0.1f);
        }
        PrintModalState();

        Step("Clic sur " + language.ToUpperInvariant());
        // The button name comes from the uppercased code, so fr clicks QuavoRo_Language_FR. The
        // popup must still be shown, or Find returns null.
        GameObject.Find("QuavoRo_Language_" + language.ToUpperInvariant())
            .GetComponent<Button>().onClick.Invoke();
        PrintModalState();
        foreach (GuidanceEntry entry in config.Guidances)
        {
            Console.WriteLine("  quete " + entry.Id + " : " + entry.Title + " (" + entry.Category + ")");
        }

        GuidanceCodex codex = new GameObject("VSG_Guide").AddComponent<GuidanceCodex>();

        Step("Codex ouvert, aucune quete revelee");
        // Opening with an empty list shows the codex as it looks when no quest has been revealed.
        codex.Open(new List<GuidanceEntry>());
        RunFrames(1f);
        PrintCodex();

        // Every step of every quest is shown in turn. The codex is reopened with all quests, and
        // the step is selected by its zero-based index, which is printed as index + 1.
        foreach (GuidanceEntry entry in config.Guidances)
        {
            for (int index = 0; index < entry.Steps.Count; index++)
            {
                Step("Codex : quete " + entry.Id + ", etape " + (index + 1));
                codex.Open(config.Guidances);
                codex.Select(entry, index);
                RunFrames(1f);
                PrintCodex();
            }
        }

        Step("Codex ferme");
        codex.Close();
        RunFrames(1f);
        PrintIcon();

        Step("Le joueur quitte le monde puis revient");
        // Destroying the player also destroys its components and child objects. A second of frames
        // then runs before a new player spawns with the same ID and name.
        UnityEngine.Object.Destroy(player.gameObject);
        RunFrames(1f);
        player = SpawnPlayer();
        RunFrames(2f);
        PrintModalState();

        Step("Arret du plug-in");
        // Destroying the manager destroys the plug-in component with it, and the last state line
        // shows what remains afterwards.
        UnityEngine.Object.Destroy(manager);
        PrintModalState();
        return 0;
    }

    private static void FillObjectDB()
    {
        ObjectDB objectDB = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // Each row gives the prefab name, the localization key suffix and the French display name.
        string[,] items =
        {
            { "Wood", "wood", "Bois" },
            { "Stone", "stone", "Pierre" },
            { "Flint", "flint", "Silex" },
            { "TrophyForestTroll", "trophy_troll", "Trophée de troll" },
            { "TrophyBoar", "trophy_boar", "Trophée de sanglier" }
        };

        for (int index = 0; index < items.GetLength(0); index++)
        {
            GameObject prefab = new GameObject(items[index, 0]);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            Sprite icon = Sprite.Create(
                new Texture2D(64, 64, TextureFormat.RGBA32, false),
                new Rect(0f, 0f, 64f, 64f),
                new Vector2(0.5f, 0.5f),
                100f);
            // The sprite name is what PrintIcon reports, for example Icon_Wood.
            icon.name = "Icon_" + items[index, 0];
            // For Wood the item name becomes $item_wood, and the word item_wood is added with
            // Bois, so the item token and the added word share one key.
            drop.m_itemData.m_shared.m_name = "$item_" + items[index, 1];
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            objectDB.m_items.Add(prefab);
            Localization.instance.AddWord("item_" + items[index, 1], items[index, 2]);
        }
    }

    private static Player SpawnPlayer()
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = 424242;
        player.m_playerName = "Ragnhild";
        // The spawned player is also stored as the static local player, replacing any earlier one.
        // ID and name are fixed, so a respawn looks like the same player.
        Player.m_localPlayer = player;
        return player;
    }

    private static void RunFrames(float seconds)
    {
        // Runs 0.1 s frames until the accumulated time reaches seconds, so 1f gives about ten
        // frames. The exact count depends on how 0.1f rounds as it is summed.
        for (float elapsed = 0f; elapsed < seconds; elapsed += 0.1f)
        {
            StandInFrameLoop.RunFrame(0.1f);
        }
    }

    private static void Step(string title)
    {
        Console.WriteLine();
        Console.WriteLine("==> " + title);
    }

    private static void PrintModalState()
    {
        GameObject popup = GameObject.Find("QuavoRo_QuestLanguage_Popup");
        // One line gathers popup presence, pause, input blocking and cursor lock and visibility,
        // so each step can be compared with the one before.
        Console.WriteLine("  popup de langue : " + (popup != null ? "affichee (FR / EN)" : "absente")
            + " | jeu en pause : " + Game.IsPaused()
            + " | entrees bloquees : " + GUIManager.IsInputBlocked
            + " | curseur : " + Cursor.lockState + (Cursor.visible ? ", visible" : ", cache"));
    }

    private static void PrintCodex()
    {
        Console.WriteLine("  titre : " + GameObject.Find("VSG_TitleText").GetComponent<TMPro.TextMeshProUGUI>().text);
        TMPro.TextMeshProUGUI body = GameObject.Find("VSG_BodyContent").GetComponent<TMPro.TextMeshProUGUI>();
        Console.WriteLine("  corps (police " + body.fontSize + ") :");
        // Each line break in the body gets the same four-space indent as the first line.
        Console.WriteLine("    " + body.text.Replace("\n", "\n    "));

        GameObject header = GameObject.Find("QuavoRo_GrandLivre_Header");
        Vector3[] headerCorners = new Vector3[4];
        Vector3[] panelCorners = new Vector3[4];
        header.GetComponent<RectTransform>().GetWorldCorners(headerCorners);
        GameObject.Find("VSG_CodexPanel").GetComponent<RectTransform>().GetWorldCorners(panelCorners);
        // Corner 0 is bottom-left, 1 is top-left and 2 is top-right. So width is corner 2 x minus
        // corner 0 x, and height is corner 1 y minus corner 0 y. The header's top is printed
        // beside the codex top and the screen height.
        Console.WriteLine("  fronton : " + (headerCorners[2].x - headerCorners[0].x) + "x"
            + (headerCorners[1].y - headerCorners[0].y) + " px, de y=" + headerCorners[0].y
            + " a y=" + headerCorners[1].y + " (haut du Codex y=" + panelCorners[1].y
            + ", ecran " + Screen.height + ")");
        PrintIcon();
    }

    private static void PrintIcon()
    {
        GameObject icon = GameObject.Find("QuavoRo_Auto_ObjectiveIcon");
        // If the objective icon object is missing or inactive, the line says none. Otherwise it
        // gives the sprite name and the icon's local position.
        Console.WriteLine(icon == null
            ? "  icone d'objectif : aucune"
            : "  icone d'objectif : " + icon.GetComponent<Image>().sprite.name + " a ("
                + icon.transform.localPosition.x + ", " + icon.transform.localPosition.y + ") dans le corps");
    }
}
