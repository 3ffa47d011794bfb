/*
 * Adds a flip button to the stock sorter inspector and manages the confirmation dialog that goes
 * with it. The owner calls Refresh with the current window and a waiting flag. Refresh builds the
 * button when it is missing or attached to another window, then updates the label and icon tint. A
 * click is passed to the supplied callback only when no prompt is open. The caller then opens one
 * prompt through ShowConfirmation, and its buttons reach CompleteConfirmation. That method clears
 * the prompt and runs the chosen response, with a flag that blocks re-entry while the response
 * runs. Hide and Dispose destroy the button and close any open prompt.
 */
using System;
using SorterReverser.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SorterReverser.UI
{
    // Plugin-owned stock-inspector button.
    internal sealed class InserterPanel : IDisposable
    {
        /// <summary>
        /// Receives the window whose button was clicked. It is set once in the constructor and is
        /// never null.
        /// </summary>
        private readonly Action<UIInserterWindow> _click;
        /// <summary>
        /// The inspector that owns the current button, or null when no button exists. DestroyButton
        /// clears it together with every other button field.
        /// </summary>
        private UIInserterWindow _window;
        private GameObject _buttonRoot;
        private Button _button;
        private Text _label;
        private Image _icon;
        /// <summary>
        /// True when PanelLayout picked an icon-only layout and an icon sprite was found. The label
        /// object then stays hidden, and Refresh skips text updates.
        /// </summary>
        private bool _iconOnly;
        /// <summary>
        /// The single open prompt. While it is set, ShowConfirmation returns it instead of opening
        /// a second one, and OnClick ignores clicks.
        /// </summary>
        private UIMessageBox _confirmation;
        /// <summary>
        /// True only while a response callback runs. During that time ShowConfirmation throws and
        /// OnClick does nothing.
        /// </summary>
        private bool _dispatchingConfirmation;
        /// <summary>
        /// Once Dispose sets this, Refresh does nothing and ShowConfirmation throws.
        /// </summary>
        private bool _disposed;

        internal InserterPanel(Action<UIInserterWindow> click)
        {
            _click = click ?? throw new ArgumentNullException("click");
        }

        internal void Refresh(UIInserterWindow window, bool waiting)
        {
            // ReferenceEquals tests for a true null reference. A destroyed Unity window passes
            // this test, fails the implicit bool check below, and is cleaned up through Hide.
            if (_disposed || ReferenceEquals(window, null))
            {
                return;
            }
            if (!window || !window.active ||
                !window.gameObject.activeInHierarchy || window.windowTrans == null)
            {
                Hide(window);
                return;
            }
            // Some stock paths reuse its inspector without Hide.
            if (!ReferenceEquals(_window, null) && !ReferenceEquals(_window, window))
            {
                // Moving to another window removes the old button and any prompt tied to it before
                // a new button is built.
                DestroyButton();
                CloseConfirmation();
                // CloseConfirmation runs the caller's cancel response, which can dispose this
                // panel. In that case no new button is built.
                if (_disposed)
                {
                    return;
                }
            }

            Text label = _label;
            // Rebuild when the button was destroyed or its parent is no longer this window's
            // windowTrans. CreateButton returns null when no font is usable, and the text update
            // is then skipped.
            if (_button == null || _buttonRoot == null ||
                _buttonRoot.transform.parent != window.windowTrans)
            {
                DestroyButton();
                label = CreateButton(window);
            }
            if (label != null && !_iconOnly)
            {
                string text = waiting ? T("取消", "Cancel") : T("反转", "Flip");
                if (label.text != text)
                {
                    label.text = text;
                }
            }
            if (_icon != null)
            {
                // Amber tint while waiting, white otherwise. The colour is assigned only when it
                // changes.
                Color color = waiting
                    ? new Color(1.0f, 0.85f, 0.42f, 1.0f)
                    : Color.white;
                if (_icon.color != color)
                {
                    _icon.color = color;
                }
            }
        }

        /// <summary>
        /// A hide for a window other than the button's owner is ignored, so a stale window cannot
        /// remove the current button. With no button (_window null), it always clears, including
        /// any open prompt.
        /// </summary>
        internal void Hide(UIInserterWindow window)
        {
            if (_window != null && !ReferenceEquals(_window, window))
            {
                return;
            }
            DestroyButton();
            CloseConfirmation();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            DestroyButton();
            CloseConfirmation();
        }

        // Showing the prompt is not an edit or a reservation of the sorter.
        internal UIMessageBox ShowConfirmation(string body, bool discard, Action cancel, Action confirm)
        {
            // Misuse throws instead of returning null. Disposal or an active dispatch is rejected.
            // A repeat call while a prompt is open returns the existing box and keeps its original
            // body and callbacks.
            if (_disposed)
            {
                throw new ObjectDisposedException("InserterPanel");
            }
            if (_dispatchingConfirmation)
            {
                throw new InvalidOperationException("The current sorter confirmation is closing.");
            }
            if (_confirmation != null)
            {
                return _confirmation;
            }

            _confirmation = null;
            // An active dialog group is required. Callers must be ready for this exception, as
            // well as the one below when no box is created.
            UIDialogGroup dialogGroup = UIDialogGroup.Instance;
            if (dialogGroup == null || !dialogGroup.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("The game dialog group is not available.");
            }

            // The second paragraph spells out what confirming will do: either discard held cargo,
            // or wait for the current transfer to finish.
            string prompt = discard
                ? T("反转成功时，这台分拣器手里的货物和增产点数将永久丢弃。\n筛选条件不会改变。",
                    "If the reversal succeeds, held items and their proliferation points\nare permanently discarded. The filter stays unchanged.")
                : T("分拣器会等当前搬运完成后再反转。等待期间保持原方向。",
                    "The sorter waits for the current transfer to finish before reversing.\nIt keeps its current direction while waiting.");

            // The variable is declared before Show so both delegates capture it and later see the
            // assigned box. CompleteConfirmation compares it with _confirmation.
            UIMessageBox box = null;
            box = UIMessageBox.Show(
                T("反转这台分拣器的方向？", "Reverse this sorter's direction?"),
                body + "\n\n" + prompt,
                T("取消", "Cancel"),
                T("确认反转", "Reverse"),
                discard ? 1 : 2,
                new UIMessageBox.Response(delegate { CompleteConfirmation(box, cancel); }),
                new UIMessageBox.Response(delegate { CompleteConfirmation(box, confirm); }));
            if (box == null)
            {
                throw new InvalidOperationException("The game did not create a message box.");
            }
            _confirmation = box;
            return box;
        }

        internal void CloseConfirmation()
        {
            UIMessageBox box = _confirmation;
            if (box == null)
            {
                _confirmation = null;
                return;
            }
            try
            {
                // Closing goes through button 1 while _confirmation still equals this box, so the
                // caller's cancel response runs through CompleteConfirmation. The finally block
                // clears the field and destroys the dialog even if that click throws.
                box.OnButton1Click();
            }
            finally
            {
                _confirmation = null;
                if (box != null)
                {
                    GameObject dialog = box.gameObject;
                    // Deactivate first because Destroy takes effect later, so the dialog
                    // disappears at once.
                    dialog.SetActive(false);
                    UnityEngine.Object.Destroy(dialog);
                }
            }
        }

        internal static string T(string zh, string en)
        {
            // Chinese text when the game's locale flag reports ZH-CN, English otherwise.
            return Localization.isZHCN ? zh : en;
        }

        internal static void Toast(string zh, string en)
        {
            // Every step returns silently when the game UI or its tips panel is not ready, so a
            // toast is dropped rather than thrown.
            UIRoot root = UIRoot.instance;
            if (root == null)
            {
                return;
            }
            UIGame game = root.uiGame;
            if (game == null || !game.active)
            {
                return;
            }
            UIGeneralTips tips = game.generalTips;
            if (tips == null || !tips.inited || !tips.active ||
                tips.tipPanelRect == null || tips.realtimeTipPrefab == null)
            {
                return;
            }
            UIRealtimeTip.Popup(T(zh, en), false, 0);
        }

        private void CompleteConfirmation(UIMessageBox box, Action response)
        {
            // Responses from a box that is no longer current are ignored, as is a second click on
            // the same box.
            if (box == null || !ReferenceEquals(_confirmation, box))
            {
                return;
            }
            // The field is cleared before the response runs, so a CloseConfirmation inside the
            // response does nothing.
            _confirmation = null;
            try
            {
                _dispatchingConfirmation = true;
                response();
            }
            catch (Exception exception)
            {
                // Exceptions are logged and not rethrown, so the dialog's button handler always
                // returns normally.
                Debug.LogException(exception);
            }
            finally
            {
                _dispatchingConfirmation = false;
            }
        }

        private Text CreateButton(UIInserterWindow window)
        {
            // Prefer the stock filter/status text font when present; otherwise
            // fall back to the title text.
            Text source = window.filterText;
            if (source == null || source.font == null)
            {
                source = window.titleText;
            }
            if (source == null || source.font == null)
            {
                Debug.LogWarning("[SorterReverser] Cannot create the reverse button: the stock panel exposes no usable font.");
                return null;
            }
            RectTransform host = window.windowTrans;
            Rect hostPixels = host.rect;
            GameObject rootObject = new GameObject(
                "SorterReverser Reverse Button", typeof(RectTransform));
            // The object stays inactive while its components are added and is activated only once
            // the fields are set.
            rootObject.SetActive(false);
            RectTransform root = (RectTransform)rootObject.transform;
            root.SetParent(host, false);
            // Anchored to the host's top-left corner with a left-middle pivot. anchoredPosition.x
            // is therefore the button's left edge, and y is its vertical centre.
            root.anchorMin = root.anchorMax = new Vector2(0.0f, 1.0f);
            root.pivot = new Vector2(0.0f, 0.5f);
            const float rightAfterTitle = 10.0f;
            const float rightReserve = 46.0f;
            const float leftMargin = 4.0f;
            // Fallback position when there is no title. titleRight stays NaN in that case.
            float y = -20.0f;
            float titleRight = float.NaN;
            string diagnostics = "none";
            Text title = window.titleText;
            if (title != null)
            {
                Vector3[] corners = new Vector3[4];
                RectTransform titleTransform = (RectTransform)title.transform;
                titleTransform.GetWorldCorners(corners);
                // Corners: bottom-left = 0, top-right = 2.
                Vector3 topRight = host.InverseTransformPoint(corners[2]);
                Vector3 bottomLeft = host.InverseTransformPoint(corners[0]);
                float titleWidth = title.preferredWidth;
                // The right edge is the title's left edge plus its preferred text width, not its
                // rect width, so the button follows the visible text.
                titleRight = bottomLeft.x + titleWidth;
                // The vertical midpoint uses the y of corner 2 (top-right) and corner 0
                // (bottom-left), both in host space.
                y = (topRight.y + bottomLeft.y) * 0.5f;
                diagnostics = string.Format(
                    "title left={0:F0} glyph={1:F0} rect={2:F0} " +
                    "cornerRight={3:F0} pivot={4:F2} ap=({5:F0},{6:F0})",
                    bottomLeft.x, titleWidth, titleTransform.rect.width,
                    topRight.x, titleTransform.pivot.x,
                    titleTransform.anchoredPosition.x,
                    titleTransform.anchoredPosition.y);
            }
            // The first argument is the host's left edge in pivot-relative coordinates. For
            // example, width 300 with pivot.x 0.5 gives -150.
            ReverseButtonPlacement placement = PanelLayout.ReverseButton(
                -hostPixels.width * host.pivot.x,
                hostPixels.width,
                titleRight,
                rightAfterTitle,
                rightReserve,
                leftMargin);
            float x = placement.Left;
            float width = placement.Width;
            bool iconOnly = placement.IconOnly;
            bool clamped = placement.Clamped;
            root.sizeDelta = new Vector2(width, 24.0f);
            // Converts from pivot-relative coordinates to top-left-anchored ones. Example: width
            // 300, height 200, pivot (0.5, 0.5), left -40 and y 80 give (110, -20).
            root.anchoredPosition = new Vector2(
                x + hostPixels.width * host.pivot.x,
                y - hostPixels.height * (1.0f - host.pivot.y));

            // The filter row's sprite is reused only when the font also came from filterText. It
            // is drawn sliced when the sprite has borders.
            Transform filterRow = window.filterText == source ? source.transform.parent : null;
            Image rowImage = filterRow == null ? null : filterRow.GetComponent<Image>();
            Sprite rowSprite = rowImage == null ? null : rowImage.sprite;
            Image background = rootObject.AddComponent<Image>();
            if (rowSprite != null)
            {
                background.sprite = rowSprite;
                background.type = rowSprite.border != Vector4.zero
                    ? Image.Type.Sliced
                    : Image.Type.Simple;
            }
            background.color = new Color(0.13f, 0.56f, 1.0f, 0.96f);
            Button button = rootObject.AddComponent<Button>();
            button.targetGraphic = background;
            // ColorTint multiplies the blue background by the block colour, so the normal white
            // keeps it blue and the grey entries darken it.
            button.transition = Selectable.Transition.ColorTint;
            // Navigation is disabled so keyboard or gamepad navigation never selects the button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = ColorBlock.defaultColorBlock;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.48f, 0.55f, 0.66f, 1.0f);
            colors.pressedColor = new Color(0.36f, 0.42f, 0.52f, 1.0f);
            // The selected colour matches the normal one, so the button does not stay tinted after
            // a click.
            colors.selectedColor = colors.normalColor;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // DestroyButton removes this listener before destroying the object.
            button.onClick.AddListener(OnClick);

            Sprite iconSprite = ReverseIcon();
            if (iconSprite != null)
            {
                GameObject iconObject = new GameObject("Icon", typeof(RectTransform));
                RectTransform icon = (RectTransform)iconObject.transform;
                icon.SetParent(root, false);
                // Explicit left origin inside the button.
                icon.anchorMin = icon.anchorMax = new Vector2(0.0f, 0.5f);
                icon.pivot = new Vector2(0.0f, 0.5f);
                // The icon spans 6 to 20 px from the button's left edge. The label inset of 23
                // leaves a 3 px gap after it.
                icon.anchoredPosition = new Vector2(6.0f, 0.0f);
                icon.sizeDelta = new Vector2(14.0f, 14.0f);
                Image iconImage = iconObject.AddComponent<Image>();
                iconImage.sprite = iconSprite;
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
                iconImage.color = Color.white;
                _icon = iconImage;
            }

            GameObject textObject = new GameObject("Label", typeof(RectTransform));
            RectTransform label = (RectTransform)textObject.transform;
            label.SetParent(root, false);
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.offsetMin = new Vector2(iconSprite != null ? 23.0f : 4.0f, 0.0f);
            label.offsetMax = new Vector2(-3.0f, 0.0f);
            Text text = textObject.AddComponent<Text>();
            text.font = source.font;
            text.fontStyle = source.fontStyle;
            // Match the stock small sorter-window text.
            text.fontSize = 11;
            text.color = Color.white;
            text.alignment = iconSprite != null
                ? TextAnchor.MiddleLeft
                : TextAnchor.MiddleCenter;
            text.supportRichText = false;
            text.raycastTarget = false;
            text.text = T("反转", "Flip");
            // In icon-only mode the label is hidden but still stored. Refresh skips it through
            // _iconOnly. Without an icon sprite there is no icon to show, so the label stays.
            iconOnly = iconOnly && iconSprite != null;
            if (iconOnly)
            {
                textObject.SetActive(false);
            }

            // Fields are assigned only after construction is complete, so an early null return
            // leaves the panel with no button.
            _window = window;
            _buttonRoot = rootObject;
            _button = button;
            _label = text;
            _iconOnly = iconOnly;
            rootObject.SetActive(true);
            Debug.Log(string.Format(
                "[SorterReverser] Reverse button placed next to the title at x={0:F0}, y={1:F0}, size {2:F0}x{3:F0}",
                x, y, width, 24.0f) +
                (iconOnly ? " (icon only for a long title)" : "") +
                (clamped ? " (clamped inside the panel)" : "") + "; " +
                string.Format("window={0:F0}x{1:F0}, ", hostPixels.width, hostPixels.height) +
                "tag=" + (rowSprite == null ? "plain" : rowSprite.name) +
                ", icon=" + (iconSprite == null ? "text only" : iconSprite.name) +
                ", " + diagnostics + ".");
            return text;
        }

        private static Sprite ReverseIcon()
        {
            // Signal 703's sprite is preferred. Otherwise the first signal whose IconPath contains
            // "703" is used, and null produces a text-only button.
            SignalProto preferred = LDB.signals?.Select(703);
            if (preferred?.iconSprite != null)
            {
                return preferred.iconSprite;
            }
            SignalProto[] all = LDB.signals?.dataArray;
            if (all == null)
            {
                return null;
            }
            foreach (SignalProto signal in all)
            {
                if (signal?.iconSprite != null &&
                    (signal.IconPath ?? string.Empty).IndexOf("703", StringComparison.Ordinal) >= 0)
                {
                    return signal.iconSprite;
                }
            }
            return null;
        }

        private void OnClick()
        {
            UIInserterWindow window = _window;
            Button button = _button;
            // Every condition is checked again at click time. Clicks are dropped while a prompt is
            // open or dispatching, which prevents a second prompt for the same sorter.
            if (_disposed || _dispatchingConfirmation || _confirmation != null ||
                window == null || !window.active || button == null ||
                !button.IsActive())
            {
                return;
            }
            _click(window);
        }

        private void DestroyButton()
        {
            Button button = _button;
            GameObject root = _buttonRoot;
            // Fields are cleared before anything is destroyed, so code that runs during teardown
            // sees no button. Unity's null checks skip objects that are already destroyed.
            _window = null;
            _buttonRoot = null;
            _button = null;
            _label = null;
            _icon = null;
            _iconOnly = false;
            if (button != null)
            {
                button.onClick.RemoveListener(OnClick);
            }
            if (root != null)
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
