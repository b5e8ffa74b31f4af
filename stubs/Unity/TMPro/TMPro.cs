// Stands in for the Unity engine (TextMeshPro): text, input field and dropdown. They keep their values
// and raise their events; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        string value = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public UnityEvent<string> onSelect = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();

        public bool isFocused { get; private set; }

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (v == this.value)
                    return;
                this.value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void ActivateInputField() => isFocused = true;

        /// <summary>Ends the edit: onEndEdit with the text, as when the field loses focus.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused)
                return;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        public void OnSelect(BaseEventData eventData)
        {
            onSelect.Invoke(value);
            ActivateInputField();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(value);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        int current;
        public List<OptionData> options = new List<OptionData>();
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public int value { get => current; set => Set(value, true); }

        // As in the engine: ignored while there are no options, clamped to them otherwise.
        void Set(int input, bool notify)
        {
            if (input == current || options.Count == 0)
                return;
            current = Mathf.Clamp(input, 0, options.Count - 1);
            if (notify)
                onValueChanged.Invoke(current);
        }
    }
}
