// Stand-in for Valheim's Minimap: the large map that the Map button opens and closes, and the small map's root.
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot;
    private bool m_open;

    private void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) m_open = !m_open;
        UpdatePins();
    }

    public static bool IsOpen() { return instance != null && instance.m_open; }
}
