// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and TextMeshPro (TMPro):
// the components Plugin and its window kit build, the pointer events and the input field. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in m_calls.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { m_calls.Add(call); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> call in m_calls.ToList()) call(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    // The event system's part: the pointer over an object, a click, keys to the focused input field
    public static class EventSystem
    {
        public static TMP_InputField focused;
        private static GameObject s_entered;

        public static void Click(GameObject target)
        {
            GameObject enter = Handler<IPointerEnterHandler>(target);
            if (s_entered != enter)
            {
                if (s_entered != null) Send<IPointerExitHandler>(s_entered, h => h.OnPointerExit(new PointerEventData()));
                s_entered = enter;
                if (enter != null) Send<IPointerEnterHandler>(enter, h => h.OnPointerEnter(new PointerEventData()));
            }
            GameObject clicked = Handler<IPointerClickHandler>(target);
            if (focused != null && (clicked == null || clicked != focused.gameObject)) Debug.Safe(focused.DeactivateInputField);
            if (clicked != null) Send<IPointerClickHandler>(clicked, h => h.OnPointerClick(new PointerEventData()));
        }

        // a key after the frame's updates: Enter or Escape ends the focused field, a letter or digit goes into it
        public static void Key(KeyCode key)
        {
            if (focused == null) return;
            if (key == KeyCode.Return || key == KeyCode.Escape) Debug.Safe(focused.DeactivateInputField);
            else if (key >= KeyCode.A && key <= KeyCode.Z) Type(key.ToString().ToLowerInvariant());
            else if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) Type(((int)(key - KeyCode.Alpha0)).ToString());
            else if (key == KeyCode.Space) Type(" ");
        }

        public static void Type(string text)
        {
            foreach (char c in text)
                if (focused != null) Debug.Safe(() => focused.Type(c));
        }

        // the clicked object, or its nearest ancestor with such handlers
        private static GameObject Handler<T>(GameObject target)
        {
            for (Transform t = target.transform; !(t is null); t = t.parent)
                if (t.gameObject.GetComponent<T>() != null) return t.gameObject;
            return null;
        }

        private static void Send<T>(GameObject target, Action<T> call)
        {
            foreach (T handler in target.GetComponents<T>()) Debug.Safe(() => call(handler));
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public struct ColorBlock
    {
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public bool interactable = true;
        public ColorBlock colors;
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>
        /// This only checks interactable, unlike Unity's Button, which also ignores buttons other
        /// than the left one and does nothing while the object is inactive.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable) onClick.Invoke();
        }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode = TextOverflowModes.Ellipsis;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // takes focus on a click (onSelect), each typed character up to characterLimit fires onValueChanged,
    // Enter, Escape or a click elsewhere ends it (onEndEdit)
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public class TextEvent : UnityEngine.Events.UnityEvent<string> { }
        public TextEvent onValueChanged = new TextEvent(), onSelect = new TextEvent(), onEndEdit = new TextEvent();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        private string m_text = "";

        /// <summary>
        /// Unlike TextMeshPro, this text has no setter, so it can only change through
        /// SetTextWithoutNotify or Type.
        /// </summary>
        public string text => m_text;
        public bool isFocused => EventSystem.focused == this;

        public void SetTextWithoutNotify(string value)
        {
            m_text = value ?? "";
            if (textComponent != null) textComponent.text = m_text;
            if (placeholder != null) placeholder.enabled = m_text.Length == 0;
        }

        public void Type(char c)
        {
            if (characterLimit > 0 && m_text.Length >= characterLimit) return;
            SetTextWithoutNotify(m_text + c);
            onValueChanged.Invoke(m_text);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!interactable || isFocused) return;
            EventSystem.focused = this;
            onSelect.Invoke(m_text);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            EventSystem.focused = null;
            onEndEdit.Invoke(m_text);
        }
    }
}
