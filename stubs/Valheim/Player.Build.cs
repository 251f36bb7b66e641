// Stand-in for Valheim's building: with a piece chosen, a placement ghost stands 2 m in front of the player, invalid
// in someone else's ward; Attack places the piece there as the player's own.
using UnityEngine;

public partial class Player
{
    public enum PlacementStatus { Valid, Invalid, PrivateZone }

    private Piece m_buildPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;

    /// <summary>The stand-in's way to choose a piece to build (the game's hammer and build menu); null ends building.</summary>
    public void SetBuildPiece(Piece piece) { m_buildPiece = piece; }

    public Piece GetSelectedPiece() { return m_buildPiece; }

    private void UpdatePlacement()
    {
        UpdatePlacementGhost(false);
        if (m_buildPiece != null && ZInput.GetButtonDown("Attack")) TryPlacePiece(m_buildPiece);
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_buildPiece == null)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null) m_placementGhost = new GameObject(m_buildPiece.name + " (ghost)");
        m_placementGhost.transform.position = transform.position + transform.forward * 2f;
        m_placementStatus = PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone) ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
    }

    private bool TryPlacePiece(Piece piece)
    {
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        PrivateArea ward = go.GetComponent<PrivateArea>();
        if (ward != null) ward.Setup(GetPlayerName());
    }
}
