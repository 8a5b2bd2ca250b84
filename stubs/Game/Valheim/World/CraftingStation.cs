// Stand-in for the game's CraftingStation (workbench, stonecutter: crafting and the build area around it) and the
// CircleProjector that draws its area marker.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 3f;
    public GameObject m_areaMarker;
    public CircleProjector m_areaMarkerCircle;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() != null) m_allStations.Add(this);
    }

    public void OnDestroy() => m_allStations.Remove(this);

    /// <summary>
    /// No extra range per station level is added here, whereas in the game upgrades widen a
    /// station's build range.
    /// </summary>
    public float GetStationBuildRange()
    {
        if (m_areaMarkerCircle != null) m_areaMarkerCircle.m_radius = m_rangeBuild;
        return m_rangeBuild;
    }

    public void ShowAreaMarker()
    {
        if (m_areaMarker == null) return;
        m_areaMarker.SetActive(true);
        CancelInvoke("HideMarker");
        Invoke("HideMarker", 0.5f);
    }

    void HideMarker() => m_areaMarker.SetActive(false);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations)
        {
            if (station.m_name != name) continue;
            var range = station.GetStationBuildRange();
            point.y = station.transform.position.y;
            if (Vector3.Distance(station.transform.position, point) < range) return station;
        }
        return null;
    }

    public static CraftingStation GetCraftingStation(Vector3 point)
    {
        CraftingStation best = null;
        foreach (var station in m_allStations)
        {
            var distance = Vector3.Distance(station.transform.position, point);
            if (distance <= station.m_useDistance && (best == null || distance < Vector3.Distance(best.transform.position, point))) best = station;
        }
        return best;
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}
