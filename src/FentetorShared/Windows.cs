/*
 * Keeps at most one window open, in Current. Open closes any previous window, builds a root panel
 * with a title, an optional subtitle, a View holding a Content rectangle for the caller's rows,
 * and a hint band, then returns the Window to fill. Close destroys the panel and then runs
 * OnClose. Patch must be applied through Harmony so the player takes no game input while a window
 * is open, and Use must put the Driver on a live object for Escape and the mouse wheel to act;
 * Release takes it off. The other helpers build elements placed from the parent's top left, y
 * down.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FentetorShared
{
    // a small window kit: one window open at a time, with a title, a scrolled list and a hint at the bottom
    public static class Windows
    {
        public static readonly Color Body = new Color(0.93f, 0.89f, 0.8f);
        public static readonly Color Dim = new Color(0.65f, 0.61f, 0.55f);
        public static readonly Color Gold = new Color(1f, 0.78f, 0.33f);
        public static readonly Color RowEven = new Color(1f, 1f, 1f, 0.03f);
        public static readonly Color RowOdd = new Color(1f, 1f, 1f, 0.07f);
        private const float Margin = 24f;
        private const float Notch = 60f;   // how far one turn of the mouse wheel scrolls the list

        public sealed class Window
        {
            public RectTransform Panel, View, Content;
            /// <summary>
            /// Panel width minus both margins; the View and the hint span it.
            /// </summary>
            public float RowWidth;
            public TMP_InputField Search;   // the field that takes typing
            public bool Gliding;            // the list glides to GlideTo; set false to stop it where it is
            public float GlideTo;
            public Action OnClose;
        }

        public static Window Current { get; private set; }
        public static bool IsOpen => Current != null && Current.Panel != null;
        public static bool Searching => IsOpen && Current.Search != null && Current.Search.isFocused;

        // the list's View runs from listTop down to the hint's band at the bottom
        public static Window Open(string title, string subtitle, float width, float height, string hint, float hintHeight, Action onClose, float listTop)
        {
            // Closing first runs the old window's OnClose before this one becomes Current.
            Close();
            RectTransform panel = Rect(title, null);
            panel.sizeDelta = new Vector2(width, height);
            panel.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.09f, 0.08f, 0.96f);
            Place(Text(panel, title, 30f, Gold, TextAlignmentOptions.Left).rectTransform, Margin, 14f, width - 2f * Margin, 40f);
            if (!string.IsNullOrEmpty(subtitle)) Place(Text(panel, subtitle, 20f, Dim, TextAlignmentOptions.Left).rectTransform, Margin, 62f, width - 2f * Margin, 30f);
            Window window = new Window { Panel = panel, RowWidth = width - 2f * Margin, OnClose = onClose };
            window.View = Rect("View", panel);
            // Example: height 600, listTop 110 and hintHeight 60 give a View 430 tall, running
            // from 110 down to the hint band at 540.
            Place(window.View, Margin, listTop, window.RowWidth, height - listTop - hintHeight);
            window.Content = Rect("Content", window.View);
            // Content hangs from the View's top edge across its full width. Its height is left to
            // the caller, and its anchoredPosition.y is the scroll offset, 0 showing the top.
            window.Content.anchorMin = new Vector2(0f, 1f);
            window.Content.anchorMax = window.Content.pivot = new Vector2(1f, 1f);
            // The hint text sits 10 inside its band at the top and at the bottom.
            Place(Text(panel, hint, 17f, Dim, TextAlignmentOptions.Left).rectTransform, Margin, height - hintHeight + 10f, window.RowWidth, hintHeight - 20f);
            Current = window;
            return window;
        }

        public static void Close()
        {
            Window window = Current;
            if (window == null) return;
            // Current is cleared before the panel goes and OnClose runs. An OnClose that opens
            // another window therefore finds nothing to close, and this callback is not run twice.
            Current = null;
            if (window.Panel != null) UnityEngine.Object.Destroy(window.Panel.gameObject);
            window.OnClose?.Invoke();
        }

        // while a window is open the game takes no input from the player
        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)), postfix: new HarmonyMethod(typeof(Windows), nameof(NoInput)));
        }

        private static void NoInput(ref bool __result)
        {
            // Only forces false while a window is open; otherwise the game's own result stands.
            if (IsOpen) __result = false;
        }

        public static void Use(GameObject owner)
        {
            // At most one Driver per owner, so Use may be called repeatedly.
            if (owner.GetComponent<Driver>() == null) owner.AddComponent<Driver>();
        }

        public static void Release(GameObject owner)
        {
            Driver driver = owner.GetComponent<Driver>();
            if (driver != null) UnityEngine.Object.Destroy(driver);
        }

        // each frame: Escape ends typing in a focused field, else closes the window; the mouse wheel scrolls the list
        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                Window window = Current;
                if (!IsOpen) return;
                if (ZInput.GetKeyDown(KeyCode.Escape))
                {
                    // The first Escape only leaves the search field, and a second closes the
                    // window. Either way the wheel is not read in that frame.
                    if (Searching) window.Search.DeactivateInputField();
                    else Close();
                    return;
                }
                float at = window.Content.anchoredPosition.y;
                float wheel = ZInput.GetMouseScrollWheel();
                if (wheel != 0f)
                {
                    // The furthest scroll is the content height less the view height, and 0 when
                    // the list fits.
                    float max = Mathf.Max(0f, window.Content.rect.height - window.View.rect.height);
                    // Notches turned while gliding add to the pending target, so quick turns add
                    // up: from 0, two notches down give 60, then 120, clamped to max.
                    window.GlideTo = Mathf.Clamp((window.Gliding ? window.GlideTo : at) - wheel * Notch, 0f, max);
                    window.Gliding = true;
                }
                if (!window.Gliding) return;
                // Each frame covers half the remaining distance, but at least 20. Gliding from 0
                // toward 60 goes 30, 50, 60, and stops on reaching the target.
                at = Mathf.MoveTowards(at, window.GlideTo, Mathf.Max(20f, Mathf.Abs(window.GlideTo - at) * 0.5f));
                window.Content.anchoredPosition = new Vector2(0f, at);
                window.Gliding = at != window.GlideTo;
            }
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        // x, y from the parent's top left, y down
        public static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // Anchor and pivot sit at the parent's top left, and y is negated because
            // anchoredPosition runs up: Place(r, 24, 14, ...) puts r at (24, -14).
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment)
        {
            TextMeshProUGUI label = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            // Texts take no raycasts, so a button's label does not catch the click meant for the
            // button.
            label.raycastTarget = false;
            return label;
        }

        public static Image Picture(Transform parent, Sprite sprite, float x, float y, float w, float h)
        {
            Image image = Rect(sprite != null ? sprite.name : "Picture", parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            Place(image.rectTransform, x, y, w, h);
            return image;
        }

        public static Button Button(Transform parent, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            RectTransform rect = Rect(label, parent);
            Place(rect, x, y, w, h);
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.3f, 0.24f, 0.17f, 0.9f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // The label fills the button and is named Label, which the host's screen reader looks
            // for to print a button as [label].
            Fill(Text(rect, label, 18f, Body, TextAlignmentOptions.Center)).name = "Label";
            button.onClick.AddListener(onClick);
            return button;
        }

        public static void SetLabel(Button button, string label)
        {
            // The first text under the button, inactive ones included, is the label that Button
            // made.
            button.GetComponentsInChildren<TMP_Text>(true)[0].text = label;
        }

        public static TMP_InputField SearchBox(Transform parent, float x, float y, float w, float h, string placeholder)
        {
            RectTransform rect = Rect("Input", parent);
            Place(rect, x, y, w, h);
            rect.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            TMP_InputField field = rect.gameObject.AddComponent<TMP_InputField>();
            // The typed text and the placeholder both fill the box; the placeholder uses the dim
            // colour.
            field.textComponent = Fill(Text(rect, "", 19f, Body, TextAlignmentOptions.Left));
            field.placeholder = Fill(Text(rect, placeholder, 19f, Dim, TextAlignmentOptions.Left));
            return field;
        }

        // a text over the whole of its parent
        private static TextMeshProUGUI Fill(TextMeshProUGUI text)
        {
            // Anchors at the parent's corners make the text stretch with its parent.
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            return text;
        }
    }
}
