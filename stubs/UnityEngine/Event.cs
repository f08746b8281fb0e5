// Stand-in for UnityEngine.Event: the GUI event being handled; OnGUI always sees a repaint here.
namespace UnityEngine
{
    public partial class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
    }
}
