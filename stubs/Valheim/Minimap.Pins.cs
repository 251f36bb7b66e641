// Stand-in for Valheim's Minimap pins: added, removed and listed, each with its icon on the small map.
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public UnityEngine.UI.Image m_iconElement;
    }

    internal readonly List<PinData> m_pins = new List<PinData>();

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        // m_icon stays null here, so the icons that UpdatePins draws have no sprite. The game
        // picks the sprite from the pin type.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
    }

    // Each pin's icon on the small map, drawn afresh (white) every pass.
    private void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement == null)
            {
                var icon = new GameObject("pin", typeof(RectTransform));
                icon.transform.SetParent(m_smallRoot.transform, false);
                pin.m_iconElement = icon.AddComponent<UnityEngine.UI.Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = Color.white;
        }
    }
}
