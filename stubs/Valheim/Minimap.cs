// Stand-in for Valheim's Minimap: the large map that the Map button opens and closes.
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private bool m_open;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { if (ZInput.GetButtonDown("Map")) m_open = !m_open; }

    public static bool IsOpen() { return instance != null && instance.m_open; }
}
