// Stand-in pour Valheim (assembly_valheim, espace de noms global) : le joueur
// local, la pause du jeu, la base des objets et la localisation.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    // Valeurs que l'hote fixe.
    public long m_playerID;
    public string m_playerName = string.Empty;
    public bool m_canMove = true;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    /// <summary>
    /// This stub only returns the m_canMove field, which the host sets, whereas Valheim's
    /// Player.CanMove works the answer out from the player's current state.
    /// </summary>
    public bool CanMove()
    {
        return m_canMove;
    }
}

public class Game
{
    private static bool _paused;

    public static void Pause()
    {
        _paused = true;
    }

    public static void Unpause()
    {
        _paused = false;
    }

    public static bool IsPaused()
    {
        return _paused;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(item => item != null && item.name == name);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public Sprite GetIcon()
        {
            return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string word)
    {
        _words[key] = word;
    }

    // Remplace chaque $jeton connu par son mot.
    public string Localize(string text)
    {
        return Regex.Replace(
            text,
            @"\$(\w+)",
            match => _words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}
