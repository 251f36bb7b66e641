// Stand-in for Valheim's PrivateArea (the ward): its protected radius.
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
}
