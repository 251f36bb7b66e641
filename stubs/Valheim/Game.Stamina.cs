// Stand-in for Valheim's Game stamina rate: the world's multiplier on movement stamina.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static float m_moveStaminaRate = 1f;
}
