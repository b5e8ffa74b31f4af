// Stands in for the Unity engine (uGUI): the controls. They keep their values and raise their events;
// a click arrives through ExecuteEvents (pointerClickHandler) as the event system would send it.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;

        protected bool CanClick(PointerEventData eventData)
        {
            return eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled && interactable;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
                onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        bool on;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (on == value)
                return;
            on = value;
            if (notify)
                onValueChanged.Invoke(on);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (CanClick(eventData))
                isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        float min, max = 1f, val;
        bool whole;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float maxValue { get => max; set { max = value; Set(val, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(val, true); } }
        public float value { get => val; set => Set(value, true); }

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, min, max);
            if (whole)
                v = Mathf.Round(v);
            if (v == val)
                return;
            val = v;
            if (notify)
                onValueChanged.Invoke(val);
        }
    }

    // No layout runs in the stand-in, so the scroll position is kept as it is given.
    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; }
    }
}
