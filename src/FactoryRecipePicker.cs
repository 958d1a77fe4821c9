using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SprayFactory
{
    internal static class FactoryRecipePicker
    {
        /// <summary>
        /// The picker instance this class has currently taken over, or null when none is held;
        /// Release compares against it before restoring anything.
        /// </summary>
        private static UIRecipePicker owned;
        private static UIWindowDrag drag;
        private static Text title;
        /// <summary>
        /// The title's original size and raycast flag, saved on each Open so Release can put them
        /// back.
        /// </summary>
        private static Vector2 titleSize;
        private static bool titleRaycast;

        internal static void Open(RectTransform origin, System.Action<RecipeProto> onReturn)
        {
            UIRecipePicker picker = UIRoot.instance.uiGame.recipePicker;
            // An already open picker is closed only if this class owns it, so a second Open call
            // toggles; a picker opened by other code is left untouched.
            if (picker.active) { if (owned == picker) Close(); return; }
            if (!picker.inited) return;
            title = picker.transform.Find("title-text").GetComponent<Text>();
            titleSize = title.rectTransform.sizeDelta; titleRaycast = title.raycastTarget;
            // The drag component is added once and reused on later opens, copying its bounds and
            // feel from the assembler window's drag.
            if (drag == null)
            {
                drag = picker.gameObject.AddComponent<UIWindowDrag>();
                drag.enabled = false; drag.dragTrigger = title.gameObject.AddComponent<EventTrigger>();
                drag.dragTrans = drag.refTrans = picker.pickerTrans;
                var assemblerDrag = UIRoot.instance.uiGame.assemblerWindow.GetComponent<UIWindowDrag>();
                drag.screenRect = assemblerDrag.screenRect; drag.dragThreshold = assemblerDrag.dragThreshold;
                drag.damping = assemblerDrag.damping; drag.spring = assemblerDrag.spring; drag.hasPopupAudio = false;
            }
            // The title is stretched to the panel's width minus its x offset and 50, for example
            // 400 - 20 - 50 = 330, so it serves as the drag handle.
            title.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                picker.pickerTrans.rect.width - title.rectTransform.anchoredPosition.x - 50f);
            title.raycastTarget = true; owned = picker; drag.enabled = true;
            UIRecipePicker.Popup(Vector2.zero, onReturn, ERecipeType.None);
            Align(picker.pickerTrans, origin, drag.screenRect);
        }

        private static void Align(RectTransform target, RectTransform origin, RectTransform screen)
        {
            // This moves the target so its top-left corner sits on the origin's top-left corner.
            target.position += origin.TransformPoint(new Vector3(origin.rect.xMin, origin.rect.yMax)) -
                target.TransformPoint(new Vector3(target.rect.xMin, target.rect.yMax));
            var corners = new Vector3[4]; target.GetWorldCorners(corners);
            Vector3 screenMin = screen.InverseTransformPoint(corners[0]), screenMax = screen.InverseTransformPoint(corners[2]);
            // A left-edge overflow wins; otherwise it shifts left by any right-edge overflow, for
            // example a right edge at 1030 against 1000 gives -30.
            float shiftX = screenMin.x < screen.rect.xMin ? screen.rect.xMin - screenMin.x :
                Mathf.Min(0f, screen.rect.xMax - screenMax.x);
            float shiftY = screenMax.y > screen.rect.yMax ? screen.rect.yMax - screenMax.y :
                Mathf.Max(0f, screen.rect.yMin - screenMin.y);
            target.position += screen.TransformVector(new Vector3(shiftX, shiftY));
        }

        /// <summary>
        /// An open picker is closed through the game, and a closed one is released here directly.
        /// </summary>
        internal static void Close() { if (owned != null) { if (owned.active) UIRecipePicker.Close(); else Release(owned); } }
        internal static void Release(UIRecipePicker picker)
        {
            // Pickers not owned here are ignored, so other closes restore nothing.
            if (owned != picker) return;
            drag.enabled = false; title.rectTransform.sizeDelta = titleSize; title.raycastTarget = titleRaycast; owned = null;
        }
    }

    [HarmonyPatch(typeof(UIRecipePicker), "_OnClose")]
    internal static class RecipePickerClosePatch
    {
        /// <summary>
        /// Runs after each _OnClose, undoing the title and drag changes.
        /// </summary>
        static void Postfix(UIRecipePicker __instance) => FactoryRecipePicker.Release(__instance);
    }
}
