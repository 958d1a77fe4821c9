/*
 * Takes over the game's spraycoater window whenever the selected spraycoater entity counts as a
 * factory, showing a cloned assembler panel in its place, and puts the original contents back when
 * it does not. The Harmony prefixes at the end drive it: each window update calls Refresh, which
 * builds the panel once through Show and then reads and edits the entity's FactoryState under its
 * lock through WithState. A temporary StorageComponent mirrors manual input: changes to it are
 * copied into the state's input buffers. Output buttons move buffered results into the player's
 * package. Every field is static, so only one window is served at a time, and Hide must run before
 * another window takes over.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SprayFactory
{
	internal static class FactoryWindow
	{
		/// <summary>
		/// The spraycoater window currently taken over, or null when none is.
		/// </summary>
		private static UISpraycoaterWindow owner;
		private static UIAssemblerWindow view;
		/// <summary>
		/// Holds each original child of the owner and its activeSelf before Show switched it off,
		/// so Hide restores children that were already inactive as inactive.
		/// </summary>
		private static readonly Dictionary<GameObject, bool> hidden = new Dictionary<GameObject, bool>();
		private static readonly Vector3[] windowCorners = new Vector3[4];
		private static Vector2 originalSize;
		private static Vector2 originalPosition;
		/// <summary>
		/// The screen rect size at the last layout; if it changes, ResizeWindow lays the window out
		/// again even when the window size has not changed.
		/// </summary>
		private static Vector2 screenSize;
		/// <summary>
		/// The window's top-left corner in the drag screen rect's local space, saved by Hide and
		/// never cleared, so the next first layout reopens the window at the same spot.
		/// </summary>
		private static Vector2? savedTopLeft;
		private static bool initialLayout;
		private static UIWindowDrag windowDrag;
		/// <summary>
		/// Temporary storage behind the serving grid; servingRecipe is the recipe id it was built
		/// for, or 0 when there is none, and acts as the guard against stale edits.
		/// </summary>
		private static StorageComponent serving;
		private static int servingRecipe;
		/// <summary>
		/// Baselines taken from the fresh clone; Refresh shifts these elements down from them for
		/// each extra row of slots.
		/// </summary>
		private static Vector2 originalIncPosition;
		private static Vector2 originalTipPosition;
		private static Vector2 originalSpeedPosition;
		private static Vector2 originalServingPosition;
		/// <summary>
		/// Slots for results beyond the first two; entry i serves result i + 2.
		/// </summary>
		private static readonly List<ProductSlot> extraProducts = new List<ProductSlot>();
		/// <summary>
		/// Fixed-width template that RefreshPower overwrites in place with the power figure and the
		/// percentage, then turns into the label text.
		/// </summary>
		private static readonly StringBuilder powerServed = new StringBuilder("         W     %", 20);

		/// <summary>
		/// Handles to the controls inside one cloned product group, looked up by CloneProductField.
		/// </summary>
		private sealed class ProductSlot
		{
			internal RectTransform Root;
			internal UIButton Button;
			internal Image Icon;
			internal Image Progress;
			internal Image ExtraProgress;
			internal Text Count;
		}

		internal static bool Matches(UISpraycoaterWindow window)
		{
			// The checks run in this order so the pool lookup never happens with null traffic or a
			// zero id.
			return window.factory != null && window.traffic != null && window.spraycoaterId > 0 &&
				FactoryRuntime.IsFactory(window.factory, window.traffic.spraycoaterPool[window.spraycoaterId].entityId);
		}

		internal static void Show(UISpraycoaterWindow window)
		{
			// Refresh calls Show every frame, so the same window with a live panel is a no-op; any
			// other window first has the previous takeover torn down.
			if (owner == window && view != null) return;
			Hide();
			owner = window;
			// Captured before any resizing so that Hide can return the window to its original size
			// and position.
			originalSize = ((RectTransform)owner.transform).sizeDelta;
			originalPosition = ((RectTransform)owner.transform).anchoredPosition;
			initialLayout = true;
			// The original children are hidden rather than destroyed, so Hide can bring them back
			// once the entity stops matching.
			foreach (Transform child in owner.transform)
			{
				hidden[child.gameObject] = child.gameObject.activeSelf;
				child.gameObject.SetActive(false);
			}

			// Clones the game's assembler window under the owner. The clone's own component is
			// disabled, and from then on its controls are set only by Refresh and the handlers
			// bound below.
			view = UnityEngine.Object.Instantiate(UIRoot.instance.uiGame.assemblerWindow, owner.transform, false);
			view.name = "spray-factory-panel";
			view.enabled = false;
			view.produceGroup.Find("lithography")?.gameObject.SetActive(false);
			originalIncPosition = view.incInfoGroup.anchoredPosition;
			originalTipPosition = view.transferTipText.rectTransform.anchoredPosition;
			originalSpeedPosition = view.speedGroup.anchoredPosition;
			originalServingPosition = view.servingGroup.anchoredPosition;
			RectTransform rect = (RectTransform)view.transform;
			// Anchoring at the pivot with a zero position puts the clone on the owner's pivot,
			// whatever the prefab's anchoring was.
			rect.anchorMin = rect.anchorMax = rect.pivot;
			rect.anchoredPosition = Vector2.zero;
			rect.localScale = Vector3.one;
			// Replacing each onClick event drops every listener wired in the prefab, persistent
			// ones included, before the handlers below are bound.
			foreach (Button button in view.GetComponentsInChildren<Button>(true)) button.onClick = new Button.ButtonClickedEvent();
			SetText(view.titleText, "喷涂工厂");
			Bind(view.recipeButton.button, SelectRecipe);
			// Choosing recipe 0 returns to the no-recipe state, in which Refresh shows the recipe
			// group instead of production.
			Bind(view.resetButton.button, () => { WithState(state => state.ChangeRecipe(0)); });
			Bind(view.productButton0.button, () => { TakeOutput(0); });
			Bind(view.productButton1.button, () => { TakeOutput(1); });
			Bind(view.incSwitchButton, () => { WithState(state => state.ForceAccMode = !state.ForceAccMode); });
			view.copyButton.gameObject.SetActive(false);
			view.pasteButton.gameObject.SetActive(false);
			// The close button is found by its path in the hierarchy, so renaming anything along
			// that path breaks this lookup.
			Bind(view.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>(), () => UIRoot.instance.uiGame.ShutSpraycoaterWindow());
			view.menuButton.gameObject.SetActive(false);
			view.alarmSwitchButton.gameObject.SetActive(false);
			view.alarmSwitchText.gameObject.SetActive(false);
			InitializeGrid(view.playerInventory);
			InitializeGrid(view.servingBox);
			// Before a manual change to the serving grid, SyncInputs copies the current state
			// buffers into it.
			view.servingBox.beforeManualChange += SyncInputs;
			windowDrag = view.GetComponent<UIWindowDrag>();
			// Dragging moves the owner's transform, so the whole window moves together with the
			// clone inside it.
			windowDrag.dragTrans = (RectTransform)owner.transform;
			windowDrag.refTrans = windowDrag.dragTrans;
			view.gameObject.SetActive(true);
		}

		private static Vector3 TopLeft(RectTransform rect)
		{
			// Maps the rect's local top-left point to world space.
			return rect.TransformPoint(new Vector3(rect.rect.xMin, rect.rect.yMax));
		}

		/// <summary>
		/// Sets the owner's size and the clone frame's size, then moves the window so it stays
		/// inside the screen rect with a 12 unit margin. It returns early when neither the size nor
		/// the screen has changed, so a steady window is not moved every frame.
		/// </summary>
		private static void ResizeWindow(Vector2 size)
		{
			RectTransform rect = (RectTransform)owner.transform;
			RectTransform screen = windowDrag.screenRect;
			if (!initialLayout && rect.sizeDelta == size && screenSize == screen.rect.size) return;
			// Taken before the size changes, so a later resize keeps this corner fixed and the
			// window grows down and to the right.
			Vector3 topLeft = TopLeft(rect);
			view.windowTrans.sizeDelta = size;
			rect.sizeDelta = size;
			// First layout with no saved corner: centre on the screen. First layout with a saved
			// corner: put the top-left there. Later layouts: keep the previous top-left.
			if (initialLayout && !savedTopLeft.HasValue)
			{
				rect.position += screen.TransformPoint(screen.rect.center) - rect.TransformPoint(rect.rect.center);
			}
			else
			{
				rect.position += (initialLayout ? screen.TransformPoint(savedTopLeft.Value) : topLeft) - TopLeft(rect);
			}
			initialLayout = false;
			screenSize = screen.rect.size;
			rect.GetWorldCorners(windowCorners);
			// GetWorldCorners returns bottom-left at index 0 and top-right at index 2; both are
			// converted into the screen's local space so they can be compared with its rect.
			Vector3 min = screen.InverseTransformPoint(windowCorners[0]);
			Vector3 max = screen.InverseTransformPoint(windowCorners[2]);
			const float margin = 12f;
			float minX = screen.rect.xMin + margin;
			float maxX = screen.rect.xMax - margin;
			float minY = screen.rect.yMin + margin;
			float maxY = screen.rect.yMax - margin;
			// A window wider than the band is left-aligned to minX. Otherwise it is pushed right
			// if it sticks out on the left, or left if it sticks out on the right. Example: band
			// 12..1908 with the window at 1800..2000 gives Min(0, 1908 - 2000) = -92.
			float pushX = max.x - min.x > maxX - minX ? minX - min.x : min.x < minX ? minX - min.x : Mathf.Min(0f, maxX - max.x);
			// Same rule on y, but a window taller than the band keeps its top edge at maxY.
			float pushY = max.y - min.y > maxY - minY ? maxY - max.y : max.y > maxY ? maxY - max.y : Mathf.Max(0f, minY - min.y);
			// The push is in the screen's local units, so it is converted to a world vector before
			// it is applied.
			rect.position += screen.TransformVector(pushX, pushY, 0f);
		}

		private static void SetText(Text label, string text)
		{
			// Disables any Localizer on the label before the text is assigned, so the label keeps
			// the text given here.
			Localizer localizer = label.GetComponent<Localizer>();
			if (localizer != null) localizer.enabled = false;
			label.text = text;
		}

		private static void InitializeGrid(UIStorageGrid grid)
		{
			// Children copied from the prefab's grid, meaning cancel-filter tips (matched by type
			// name) and cloned number texts, are removed with DestroyImmediate so they are gone
			// before _Create runs.
			foreach (Component child in grid.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "UICancelFilterTip"))
			{
				UnityEngine.Object.DestroyImmediate(child.gameObject);
			}
			foreach (Text child in grid.GetComponentsInChildren<Text>(true))
			{
				if (child != grid.prefabNumText && child.transform.parent == grid.rectTrans && child.name == grid.prefabNumText.name + "(Clone)")
				{
					UnityEngine.Object.DestroyImmediate(child.gameObject);
				}
			}
			grid._Create();
			// Any cancel-filter tips present after _Create are switched off.
			foreach (Component child in grid.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "UICancelFilterTip"))
			{
				child.gameObject.SetActive(false);
			}
		}

		private static void RefreshPower()
		{
			SpraycoaterComponent sprayer = owner.traffic.spraycoaterPool[owner.spraycoaterId];
			PowerSystem power = owner.factory.powerSystem;
			float ratio = FactoryPower.Ratio(power, sprayer.pcId);
			view.powerIcon.gameObject.SetActive(true);
			// Below 10 percent satisfaction the panel shows the unpowered text and a clear icon
			// instead of a figure.
			if (ratio < 0.1f)
			{
				view.powerText.text = Localization.Translate("未供电");
				view.powerIcon.color = Color.clear;
				view.powerText.color = view.powerOffColor;
				return;
			}
			// Example: requiredEnergy 1000 and ratio 0.5 give 1000 * 60 * 0.5 + 0.5 = 30000.5,
			// truncated to 30000. The percentage below also truncates, so 0.999 shows as 99.
			long served = (long)(power.consumerPool[sprayer.pcId].requiredEnergy * 60L * ratio + 0.5);
			StringBuilderUtility.WriteKMG(powerServed, 8, served);
			StringBuilderUtility.WriteUInt(powerServed, 12, 3, (uint)(ratio * 100), 1);
			view.powerText.text = powerServed.ToString();
			view.powerIcon.color = ratio >= 0.999f ? view.powerNormalIconColor : view.powerLowIconColor;
			view.powerText.color = ratio >= 0.999f ? view.powerNormalColor : view.powerLowColor;
		}

		private static void Bind(Button button, Action action)
		{
			// A fresh event means each Bind replaces any earlier handler instead of adding to it;
			// clearing the UIButton tips removes the tooltips inherited from the assembler.
			button.onClick = new Button.ButtonClickedEvent();
			button.onClick.AddListener(() => action());
			UIButton uiButton = button.GetComponent<UIButton>();
			if (uiButton != null) uiButton.tips = default(UIButton.TipSettings);
		}

		private static T CloneProductField<T>(RectTransform root, T original) where T : Component
		{
			// Collects the names from original up to view.productGroup and looks up the same
			// relative path under the clone. Example: productGroup/a/b becomes "a/b". original
			// must lie under view.productGroup.
			List<string> path = new List<string>();
			Transform item = original.transform;
			while (item != view.productGroup)
			{
				path.Add(item.name);
				item = item.parent;
			}
			path.Reverse();
			return root.Find(string.Join("/", path)).GetComponent<T>();
		}

		/// <summary>
		/// Result slots 0 and 1 are the template's own; each further slot is a full copy of
		/// productGroup whose second-slot parts are hidden. Slots are only hidden, never destroyed,
		/// when count drops.
		/// </summary>
		private static void EnsureProductSlots(int count)
		{
			while (extraProducts.Count < Math.Max(0, count - 2))
			{
				int index = extraProducts.Count + 2;
				RectTransform root = UnityEngine.Object.Instantiate(view.productGroup, view.productGroup.parent, false);
				root.name = "product-slot-" + index;
				root.sizeDelta = new Vector2(64f, 64f);
				// Three columns of 64: index 2 sits at (128, 0), index 3 at (0, -64), index 4 at
				// (64, -64).
				root.anchoredPosition = view.productGroup.anchoredPosition + new Vector2(64 * (index % 3), -64 * (index / 3));
				CloneProductField(root, view.productButton1).gameObject.SetActive(false);
				CloneProductField(root, view.productCountText1).gameObject.SetActive(false);
				CloneProductField(root, view.productProgress1).gameObject.SetActive(false);
				CloneProductField(root, view.extraProductProgress1).gameObject.SetActive(false);
				if (view.resetButton.transform.IsChildOf(view.productGroup)) CloneProductField(root, view.resetButton).gameObject.SetActive(false);
				ProductSlot slot = new ProductSlot
				{
					Root = root,
					Button = CloneProductField(root, view.productButton0),
					Icon = CloneProductField(root, view.productIcon0),
					Count = CloneProductField(root, view.productCountText0),
					Progress = CloneProductField(root, view.productProgress0),
					ExtraProgress = CloneProductField(root, view.extraProductProgress0)
				};
				// index is declared inside the loop body, so each lambda captures its own slot
				// number.
				Bind(slot.Button.button, () => TakeOutput(index));
				extraProducts.Add(slot);
			}
			for (int i = 0; i < extraProducts.Count; i++) extraProducts[i].Root.gameObject.SetActive(i + 2 < count);
		}

		private static void WithState(Action<FactoryState> action)
		{
			// The owner is checked again because handlers and the picker callback can run after
			// the window has changed.
			if (owner == null || !Matches(owner)) return;
			int entity = owner.traffic.spraycoaterPool[owner.spraycoaterId].entityId;
			FactoryState state = FactoryStore.Get(owner.factory.planetId, entity);
			lock (state.Sync)
			{
				int oldRecipe = state.RecipeId;
				action(state);
				// The sign is updated only when the action actually changed the recipe.
				if (oldRecipe != state.RecipeId) FactoryRuntime.UpdateSign(owner.factory, entity, LDB.recipes.Select(state.RecipeId), false);
			}
		}

		private static void SelectRecipe()
		{
			if (owner == null) return;
			int planet = owner.factory.planetId;
			int entity = owner.traffic.spraycoaterPool[owner.spraycoaterId].entityId;
			// The picker result is applied only if the window still shows the same planet and
			// entity it was opened for.
			FactoryRecipePicker.Open((RectTransform)owner.transform, recipe =>
			{
				if (recipe == null || owner == null || !Matches(owner) || owner.factory.planetId != planet ||
					owner.traffic.spraycoaterPool[owner.spraycoaterId].entityId != entity) return;
				WithState(state => state.ChangeRecipe(recipe.ID));
			});
		}

		private static void TakeOutput(int index)
		{
			WithState(state =>
			{
				RecipeProto recipe = LDB.recipes.Select(state.RecipeId);
				if (GameMain.mainPlayer == null || recipe == null || index >= recipe.Results.Length) return;
				int item = recipe.Results[index];
				// Offers the whole buffer for this result to the player's package, then zeroes its
				// count and inc.
				ItemBuffer buffer = FactoryState.Buffer(state.Output, item);
				GameMain.mainPlayer.TryAddItemToPackage(item, buffer.Count, buffer.Inc, true, owner.traffic.spraycoaterPool[owner.spraycoaterId].entityId);
				buffer.Count = buffer.Inc = 0;
			});
		}

		private static void FreeServing()
		{
			if (serving == null) return;
			// Unsubscribing first keeps ApplyInputs out of the teardown; the grid is freed before
			// the storage it views.
			serving.onStorageChange -= ApplyInputs;
			view.servingBox._Free();
			serving.Free();
			serving = null;
			servingRecipe = 0;
		}

		/// <summary>
		/// Copies the serving storage into the state: the input buffer of each grid's filter item
		/// is overwritten with that grid's count and inc. Nothing is copied once the recipe differs
		/// from the one the storage was built for.
		/// </summary>
		private static void ApplyInputs()
		{
			WithState(state =>
			{
				if (serving == null || state.RecipeId != servingRecipe) return;
				foreach (StorageComponent.GRID grid in serving.grids)
				{
					ItemBuffer buffer = FactoryState.Buffer(state.Input, grid.filter);
					buffer.Count = grid.count;
					buffer.Inc = grid.inc;
				}
			});
		}

		/// <summary>
		/// The reverse of ApplyInputs: grid i gets the buffer for recipe.Items[i], the same order
		/// Refresh uses for the grid filters, and then the grid is told its content changed.
		/// </summary>
		private static void SyncInputs()
		{
			WithState(state =>
			{
				RecipeProto recipe = LDB.recipes.Select(state.RecipeId);
				if (serving == null || recipe == null || state.RecipeId != servingRecipe) return;
				for (int i = 0; i < recipe.Items.Length; i++)
				{
					ItemBuffer buffer = FactoryState.Buffer(state.Input, recipe.Items[i]);
					serving.grids[i].count = buffer.Count;
					serving.grids[i].inc = buffer.Inc;
				}
				view.servingBox.OnStorageContentChanged();
			});
		}

		internal static void Refresh(UISpraycoaterWindow window)
		{
			Show(window);
			WithState(state =>
			{
				RecipeProto recipe = LDB.recipes.Select(state.RecipeId);
				bool hasRecipe = recipe != null;
				// Acceleration is the mode whenever the recipe is not productive, or when the
				// player forces it.
				bool accelerate = hasRecipe && (!recipe.productive || state.ForceAccMode);
				// Each row holds three slots, so extra counts the rows past the first. Example: 4
				// inputs and 2 results give Max(1, 0) = 1, and the elements below move down by 64.
				int extra = hasRecipe ? Math.Max((recipe.Items.Length - 1) / 3, (recipe.Results.Length - 1) / 3) : 0;
				view.incInfoGroup.anchoredPosition = originalIncPosition - Vector2.up * extra * 64;
				// The tip is moved only when it is not inside a group that is already being
				// shifted, which would shift it twice.
				if (!view.transferTipText.transform.IsChildOf(view.incInfoGroup) && !view.transferTipText.transform.IsChildOf(view.playerInventoryGroup))
				{
					view.transferTipText.rectTransform.anchoredPosition = originalTipPosition - Vector2.up * extra * 64;
				}
				view.recipeGroup.gameObject.SetActive(!hasRecipe);
				view.produceGroup.gameObject.SetActive(hasRecipe);
				view.incInfoGroup.gameObject.SetActive(hasRecipe);
				RefreshPower();
				view.stateText.text = state.Status;
				view.stateText.color = state.Status == "生产中" ? view.workNormalColor : view.workStoppedColor;
				view.resetButton.button.interactable = hasRecipe;
				view.incSwitchButton.interactable = hasRecipe && recipe.productive;
				view.incSwitchButtonImage.color = accelerate ? view.incButtonColor2 : view.incButtonColor1;
				view.incSwitchButtonThumb.rectTransform.anchoredPosition = new Vector2(accelerate ? 10 : -10, 0);
				view.incEffectTypeText.text = accelerate ? "加速生产" : "额外产出";
				view.incEffectTypeText.color = accelerate ? view.incTextColor2 : view.incTextColor1;
				view.incEffectValueText2.text = "+0.0 %";
				SetText(view.transferTipText, "自动进料：2 轮    满 " + FactoryRuntime.OutputStackLimit() + " 层输出");
				// The serving storage is rebuilt only when the recipe changes: one grid per input,
				// filtered to that item, with a manual limit from FactoryState.
				if (servingRecipe != state.RecipeId)
				{
					FreeServing();
					if (hasRecipe && recipe.Items.Length > 0)
					{
						serving = new StorageComponent(recipe.Items.Length) { type = EStorageType.AssemblerSolid };
						servingRecipe = state.RecipeId;
						for (int i = 0; i < recipe.Items.Length; i++) serving.SetFilterDirect(i, recipe.Items[i], FactoryState.ManualInputLimit(recipe.ItemCounts[i], recipe.Type));
						serving.onStorageChange += ApplyInputs;
						view.servingBox.colCount = Math.Min(3, recipe.Items.Length);
						view.servingBox.lackParam = FactoryState.ManualInputRounds(recipe.Type);
						view.servingBox._Init(serving);
						view.servingBox._Open();
					}
				}
				view.servingGroup.gameObject.SetActive(serving != null);
				// Runs every frame so that the machine's consumption shows in the serving grid.
				SyncInputs();
				if (hasRecipe)
				{
					FactoryRates.Calculate(state, recipe, out float cycles, out float multiplier);
					// Example: 30 cycles, a first result count of 2 and multiplier 1.25 show 75.0
					// per minute.
					view.speedText.text = (cycles * recipe.ResultCounts[0] * multiplier).ToString("0.0") + Localization.Translate("每分钟");
					// In acceleration mode the bonus is cycles * TimeSpend / 3600 - 1, floored at
					// 0; for example 36 * 120 / 3600 - 1 = 0.2, shown as +20.0 %. Otherwise it is
					// multiplier - 1.
					view.incEffectValueText.text = "+" + ((accelerate ? Math.Max(0f, cycles * recipe.TimeSpend / 3600f - 1f) : multiplier - 1f) * 100).ToString("0.0") + " %";
					view.incEffectValueText.color = view.incEffectTypeText.color;
					// A zero Duration shows no progress instead of dividing by zero.
					float progress = state.Duration > 0 ? (float)state.Progress / state.Duration : 0f;
					view.productProgress1.fillAmount = view.productProgress0.fillAmount = progress;
					// Unless BatchAccMode is set, the batch bonus grows with the current progress;
					// the sum is clamped to 0..1.
					float extraProgress = Mathf.Clamp01((float)(state.ExtraProgress + (state.BatchAccMode ? 0 : state.BatchBonus * progress)));
					view.extraProductProgress1.fillAmount = view.extraProductProgress0.fillAmount = extraProgress;
					EnsureProductSlots(recipe.Results.Length);
					// Runs at least twice so the template's second slot is hidden when there is
					// only one result.
					for (int index = 0; index < Math.Max(2, recipe.Results.Length); index++)
					{
						bool active = index < recipe.Results.Length;
						UIButton button = index == 0 ? view.productButton0 : index == 1 ? view.productButton1 : extraProducts[index - 2].Button;
						Image icon = index == 0 ? view.productIcon0 : index == 1 ? view.productIcon1 : extraProducts[index - 2].Icon;
						Text count = index == 0 ? view.productCountText0 : index == 1 ? view.productCountText1 : extraProducts[index - 2].Count;
						Image progressImage = index == 0 ? view.productProgress0 : index == 1 ? view.productProgress1 : extraProducts[index - 2].Progress;
						Image extraProgressImage = index == 0 ? view.extraProductProgress0 : index == 1 ? view.extraProductProgress1 : extraProducts[index - 2].ExtraProgress;
						button.gameObject.SetActive(active);
						icon.gameObject.SetActive(active);
						count.gameObject.SetActive(active);
						progressImage.gameObject.SetActive(active);
						extraProgressImage.gameObject.SetActive(active);
						progressImage.fillAmount = progress;
						extraProgressImage.fillAmount = extraProgress;
						if (active)
						{
							int item = recipe.Results[index];
							ItemBuffer buffer = FactoryState.Buffer(state.Output, item);
							icon.sprite = LDB.items.Select(item)?.iconSprite;
							count.text = buffer.Count.ToString();
							button.button.interactable = buffer.Count > 0;
							button.tips.itemId = item;
							button.tips.type = UIButton.ItemTipType.Other;
							button.tips.corner = 2;
							button.tips.delay = 0.2f;
						}
					}
					int groupWidth = Math.Min(3, recipe.Results.Length) * 64;
					// The built-in group is capped at two slots (128), while groupWidth, up to
					// three columns, places the speed and serving groups.
					view.productGroup.sizeDelta = new Vector2(Math.Min(groupWidth, 128), 64);
					view.speedGroup.anchoredPosition = new Vector2(groupWidth + 16, originalSpeedPosition.y - extra * 32);
					view.servingGroup.anchoredPosition = new Vector2(groupWidth + 96, originalServingPosition.y);
					// Lights one arrow chosen by progress; the modulo keeps progress 1.0 in range.
					// Example: 4 arrows at 0.6 light arrow 2.
					int arrow = (int)(progress * view.speedArrows.Length) % view.speedArrows.Length;
					for (int i = 0; i < view.speedArrows.Length; i++) view.speedArrows[i].color = state.Status == "生产中" && i == arrow ? view.marqueeOnColor : view.marqueeOffColor;
				}
				Player player = GameMain.mainPlayer;
				// The package grid is bound once while a recipe is set and freed when the recipe
				// is cleared.
				if (hasRecipe && player != null && !view.playerInventory.inited)
				{
					view.playerInventory.colCount = player.GetPackageColumnCount();
					view.playerInventory._Init(player.package);
					view.playerInventory._Open();
				}
				if (!hasRecipe && view.playerInventory.inited) view.playerInventory._Free();
				view.playerInventoryGroup.gameObject.SetActive(hasRecipe && player != null);
				view.playerInventoryGroup.anchoredPosition = new Vector2(0, -220 - extra * 64);
				float width = player != null ? 80 + player.GetPackageColumnCount() * 50 : ((RectTransform)UIRoot.instance.uiGame.assemblerWindow.transform).sizeDelta.x;
				// Example: 5 package rows, a recipe and no extra rows give 5 * 50 + 220 + 40 =
				// 510.
				ResizeWindow(new Vector2(width, (view.playerInventory.active ? view.playerInventory.rowCount * 50 + 220 : 270) + (hasRecipe ? 40 : 0) + extra * 64));
			});
			// The grid updates run after WithState, outside the state lock.
			if (GameMain.mainPlayer != null)
			{
				if (view.servingBox.active) view.servingBox._Update();
				if (view.playerInventory.active) view.playerInventory._Update();
			}
		}

		/// <summary>
		/// Each step checks for null first, so with nothing shown Hide only closes the picker and
		/// clears the map.
		/// </summary>
		internal static void Hide()
		{
			FactoryRecipePicker.Close();
			if (view != null)
			{
				// Stored in screen-local space so ResizeWindow can map it back through the screen
				// transform.
				savedTopLeft = windowDrag.screenRect.InverseTransformPoint(TopLeft((RectTransform)owner.transform));
				FreeServing();
				view.servingBox._Destroy();
				view.playerInventory._Destroy();
				// Deactivated right away because Destroy only takes effect at the end of the
				// frame.
				view.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(view.gameObject);
				view = null;
				windowDrag = null;
				// The extra slots were children of the destroyed panel, so only their handles
				// remain to be cleared.
				extraProducts.Clear();
			}
			if (owner != null)
			{
				RectTransform rect = (RectTransform)owner.transform;
				rect.sizeDelta = originalSize;
				rect.anchoredPosition = originalPosition;
			}
			foreach (KeyValuePair<GameObject, bool> item in hidden)
			{
				if (item.Key != null) item.Key.SetActive(item.Value);
			}
			hidden.Clear();
			owner = null;
		}
	}

	/// <summary>
	/// For factory entities the prefix returns false, which skips the game's own update; for any
	/// other entity it undoes the takeover and lets the original run.
	/// </summary>
	[HarmonyPatch(typeof(UISpraycoaterWindow), "_OnUpdate")]
	internal static class WindowUpdatePatch
	{
		private static bool Prefix(UISpraycoaterWindow __instance)
		{
			if (FactoryWindow.Matches(__instance))
			{
				FactoryWindow.Refresh(__instance);
				return false;
			}
			FactoryWindow.Hide();
			return true;
		}
	}

	/// <summary>
	/// Closing the window always ends the takeover and closes the recipe picker.
	/// </summary>
	[HarmonyPatch(typeof(UISpraycoaterWindow), "_OnClose")]
	internal static class WindowClosePatch
	{
		private static void Prefix()
		{
			FactoryWindow.Hide();
		}
	}
}
