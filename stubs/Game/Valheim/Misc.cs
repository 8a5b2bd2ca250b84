// Stand-in for the game's Game (the running game: world level, carry and drop rates, the player's profile and
// spawning the local player), Localization ($word tokens in the selected language) and Achievements.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_carryWeightRate = 1f;
    public float m_resourceRate = 1f;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public int ScaleDrops(ItemDrop.ItemData item, int amount) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material ? Math.Max(1, (int)Math.Round(amount * m_resourceRate)) : amount;

    public Player SpawnPlayer(Vector3 point)
    {
        var player = Instantiate(m_playerPrefab, point, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned();
        return player;
    }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    string m_language = "English";

    /// <summary>
    /// Only skill names and words given to AddWord are known here, while the game loads a
    /// translation for every token of the selected language.
    /// </summary>
    Localization()
    {
        foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
            m_words["skill_" + skill.ToString().ToLowerInvariant()] = Regex.Replace(skill.ToString(), "(?<=[a-z])[A-Z]", m => " " + m.Value.ToLowerInvariant());
    }

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_words[key] = value;
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

public static class Achievements
{
    public static bool IsCheatedAtAll() => false;
}
