// Stand-in for the game's name helpers: the stable string hash (prefab names and ZDO keys hash the same in every
// game) and Utils.GetPrefabName (an object's prefab name without the "(Clone)" of its copies).
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str) hash = hash * 33 ^ c;
        return hash;
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        int end = name.IndexOf('(');
        return (end < 0 ? name : name.Substring(0, end)).Trim();
    }
}
