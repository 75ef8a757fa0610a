// Stand-in for the Unity engine: the IMGUI input event handed to OnGUI.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5,
        ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public sealed class Event
    {
        public static Event current { get; set; }

        EventType _type, _raw;
        // Kept in screen GUI space (origin top-left); read and written through the open
        // groups, clips, windows and GUI.matrix.
        internal Vector2 screen;

        public Event() { }
        public Event(Event other)
        {
            _type = other._type; _raw = other._raw; screen = other.screen; keyCode = other.keyCode;
            character = other.character; button = other.button; delta = other.delta;
            modifiers = other.modifiers; clickCount = other.clickCount;
        }

        public EventType type { get => _type; set { _type = value; _raw = value; } }
        public EventType rawType => _raw;
        public Vector2 mousePosition { get => GuiState.ToLocal(screen); set => screen = GuiState.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift { get => Has(EventModifiers.Shift); set => Set(EventModifiers.Shift, value); }
        public bool control { get => Has(EventModifiers.Control); set => Set(EventModifiers.Control, value); }
        public bool alt { get => Has(EventModifiers.Alt); set => Set(EventModifiers.Alt, value); }
        public bool command { get => Has(EventModifiers.Command); set => Set(EventModifiers.Command, value); }
        public bool isMouse => _type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;

        bool Has(EventModifiers m) => (modifiers & m) != 0;
        void Set(EventModifiers m, bool on) => modifiers = on ? modifiers | m : modifiers & ~m;

        // A used event keeps its rawType, so a release is still seen after a control took it.
        public void Use() { if (_type != EventType.Repaint && _type != EventType.Layout) _type = EventType.Used; }

        // For a window that another window covers at the pointer: the event shows as Ignore.
        internal void Mask(EventType t) => _type = t;

        public override string ToString() => _raw + " " + screen;
    }
}
