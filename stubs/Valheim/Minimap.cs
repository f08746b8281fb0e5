// Stand-in for Valheim's Minimap: its mode, its pins (printed) and a plain screen mapping where the pointer holds world x and z.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance { get; private set; }

    private MapMode m_mode = MapMode.Small;
    private readonly List<PinData> m_pins = new List<PinData>();
    private float m_leftDownTime;
    private bool m_dragView;
    private float m_leftClickTime;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>True while the large map is open.</summary>
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(Minimap.MapMode mode)
    {
        m_mode = mode;
    }

    /// <summary>The pins on the map.</summary>
    public List<PinData> GetPins() => m_pins;

    public Minimap.PinData AddPin(Vector3 pos, Minimap.PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[map] pin \"{0}\" at ({1:0.0}, {2:0.0})", name, pos.x, pos.z));
        return pin;
    }

    public void RemovePin(Minimap.PinData pin)
    {
        if (pin != null && m_pins.Remove(pin))
        {
            System.Console.WriteLine("[map] pin \"" + pin.m_name + "\" removed");
        }
    }

    /// <summary>The world point under a screen point; on the stand-in's map the pointer holds (world x, 0, world z).</summary>
    private Vector3 ScreenToWorldPoint(Vector3 screenPoint)
    {
        return new Vector3(screenPoint.x, 0f, screenPoint.z);
    }

    public enum MapMode
    {
        None, Small, Large
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }
}
