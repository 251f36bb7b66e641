// Stand-in for Valheim's Ship: a boat whose deck is its box collider; a player on that deck stands on the ship.
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    public bool IsOnBoard(Vector3 point)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            Bounds b = c.bounds;
            if (point.x >= b.min.x && point.x <= b.max.x && point.z >= b.min.z && point.z <= b.max.z && point.y >= b.min.y - 0.5f && point.y <= b.max.y + 2f) return true;
        }
        return false;
    }
}

public partial class Player
{
    public Ship GetStandingOnShip()
    {
        foreach (Ship s in Object.FindObjectsOfType<Ship>()) if (s.IsOnBoard(transform.position)) return s;
        return null;
    }
}
