// Stand-in for the Unity engine: the UI button, holding its click event.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
            public ButtonClickedEvent() { }
        }

        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // Host side (the game's menus, the start program): what a pointer click does.
        public bool Click()
        {
            if (!interactable || !isActiveAndEnabled || onClick == null) return false;
            onClick.Invoke();
            return true;
        }
    }
}
