// Stand-in for Valheim's EffectList: the effect prefabs a piece or blow spawns (Create makes a copy of each).
using System;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceZDO = default(ZDOID))
    {
        var made = new System.Collections.Generic.List<GameObject>();
        foreach (var e in m_effectPrefabs)
            if (e != null && e.m_enabled && e.m_prefab != null) made.Add(UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}
