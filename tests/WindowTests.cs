/*
 * Drives the game's spraycoater window when it is opened on a spray factory. A panel named
 * "spray-factory-panel" is attached to the window and replaces its normal background. Tests check
 * the panel's title, serving box, product buttons, recipe picker, reset, mode switch, speed and
 * power texts, and how the window is sized and placed. They also check that a plain coater gets
 * the game's own window back. Show opens the window and runs one _OnUpdate, and Run ticks and
 * updates on every tick, so text and values are read after the same update the game would run.
 */
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SprayFactory.Tests
{
    public class WindowTests
    {
        static UIGame Game => UIRoot.instance.uiGame;
        static UISpraycoaterWindow W => Game.spraycoaterWindow;
        static readonly Vector3 Pos = new Vector3(0f, 200f, 0f), Pos2 = new Vector3(10f, 200f, 0f);

        static Site New(int recipe, int piler = 4)
        {
            Host.Start();
            // The argument to NewGame is passed through unchanged.
            Host.NewGame(piler);
            return Host.Build(Pos, recipe);
        }

        static UIAssemblerWindow Open(Site s)
        {
            // Shutting first makes Open start from a closed window; Show alone switches a window
            // that is already open.
            Game.ShutSpraycoaterWindow();
            return Show(s);
        }

        static UIAssemblerWindow Show(Site s)
        {
            Game.OpenSpraycoaterWindow(s.Factory, s.Coater);
            W._OnUpdate();
            // Gives null when no panel is attached, as for a plain coater.
            return W.transform.Find("spray-factory-panel")?.GetComponent<UIAssemblerWindow>();
        }

        static void Run(Site s, int ticks)
        {
            for (int i = 0; i < ticks; i++) { s.Traffic.SpraycoaterGameTick(); W._OnUpdate(); }
        }

        static bool Active(Component c) => c.gameObject.activeSelf;
        /// <summary>
        /// Top-left corner of the rect in world space, used to compare window and picker positions.
        /// </summary>
        static Vector2 TopLeft(RectTransform r) => r.TransformPoint(new Vector3(r.rect.xMin, r.rect.yMax));

        [Fact]
        public void WindowOnFactory()
        {
            var s = New(1);
            var v = Open(s);
            Assert.Equal("喷涂工厂", v.titleText.text);
            Assert.False(Active(W.transform.Find("panel-bg")));
            // The box accepts 50 of the 60 offered. After 130 ticks 47 are left and two products
            // are ready.
            Assert.Equal(50, v.servingBox.Put(1001, 60, 0));
            Run(s, 130);
            Assert.Equal((47, "2"), (v.servingBox.storage.grids[0].count, v.productCountText0.text));
            v.productButton0.button.onClick.Invoke();
            Assert.Equal((1101, 2), (GameMain.mainPlayer.package.grids[0].itemId, GameMain.mainPlayer.package.grids[0].count));
            // Closing must hide the window, destroy the panel and show the game's background
            // again.
            v.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>().onClick.Invoke();
            Assert.False(Active(W));
            Assert.Null(W.transform.Find("spray-factory-panel"));
            Assert.True(Active(W.transform.Find("panel-bg")));
        }

        [Fact]
        public void GameWindowKeptAndPlacement()
        {
            var s = New(0);
            var coater = Host.Build(Pos2, 0, null, 2313);
            var rect = (RectTransform)W.transform;
            // The state text is hidden beforehand, to check that switching to a plain coater
            // brings back this hidden state.
            W.stateText.gameObject.SetActive(false);
            var v = Open(s);
            // A factory makes the window 580 by 270; a plain coater brings back 360 by 240 at
            // anchored position (0, 0).
            Assert.Equal((580f, 270f), (rect.sizeDelta.x, rect.sizeDelta.y));
            v.GetComponent<UIWindowDrag>().Drag(new Vector2(-100f, 50f));
            var left = TopLeft(rect);
            Assert.Null(Show(coater));
            Assert.Equal(("0", false, true), (W.stateText.text, Active(W.stateText), Active(W.transform.Find("panel-bg"))));
            Assert.Equal((360f, 240f, 0f, 0f), (rect.sizeDelta.x, rect.sizeDelta.y, rect.anchoredPosition.x, rect.anchoredPosition.y));
            W.stateText.gameObject.SetActive(true);
            v = Show(s);
            // Coming back to the factory restores the dragged position, not the coater's.
            Assert.True(left == TopLeft(rect));
            v.GetComponent<UIWindowDrag>().Drag(new Vector2(5000f, 5000f));
            Open(s);
            // After a drag far outside, reopening keeps the window's right edge at 948 and its top
            // at 528.
            Assert.True(new Vector2(948f - 580f, 528f) == TopLeft(rect));
            Game.ShutSpraycoaterWindow();
        }

        [Fact]
        public void RecipePicker()
        {
            var s = New(0);
            var other = Host.Build(Pos2, 0);
            var p = Game.recipePicker;
            var title = p.transform.Find("title-text").GetComponent<Text>().rectTransform;
            var v = Open(s);
            var click = v.recipeButton.button.onClick;
            // The picker opens aligned with the window's top-left. Its title is widened to 350 and
            // serves as the drag handle, so a drag of 10 moves it by 10.
            click.Invoke();
            Assert.True(p.active);
            Assert.True(TopLeft((RectTransform)W.transform) == TopLeft(p.pickerTrans));
            Assert.Equal(350f, title.sizeDelta.x);
            var drag = p.GetComponent<UIWindowDrag>();
            Assert.Same(title.gameObject, drag.dragTrigger.gameObject);
            var x = p.pickerTrans.anchoredPosition.x;
            drag.Drag(new Vector2(10f, 0f));
            Assert.Equal(x + 10f, p.pickerTrans.anchoredPosition.x);
            click.Invoke();
            // A second click closes the picker, turns off the drag and puts the title width back
            // to 120.
            Assert.Equal((false, false, 120f), (p.active, drag.enabled, title.sizeDelta.x));
            click.Invoke();
            p.Pick(LDB.recipes.Select(5));
            var sign = s.Factory.entitySignPool[s.Entity];
            Assert.Equal((5, 5u, 2u, 120f), (s.State.RecipeId, sign.iconId0, sign.iconType, title.sizeDelta.x));
            click.Invoke();
            Show(other);
            p.Pick(LDB.recipes.Select(1));
            // The picker was opened for one factory and the window then moved to another, so the
            // pick changes neither recipe.
            Assert.Equal((5, 0), (s.State.RecipeId, other.State.RecipeId));
            click.Invoke();
            Game.ShutSpraycoaterWindow();
            Assert.Equal((false, 120f), (p.active, title.sizeDelta.x));
        }

        [Fact]
        public void ManualInputsAndProducts()
        {
            var s = New(60, 10);
            var v = Open(s);
            var box = v.servingBox;
            // The box accepts 40 of the 50 offered, and Input mirrors the box contents.
            Assert.Equal(40, box.Put(1001, 50, 0));
            box.Put(1002, 4, 0);
            Assert.Equal((40, 4), (s.State.Input[1001].Count, s.State.Input[1002].Count));
            Assert.Same(GameMain.mainPlayer.package, v.playerInventory.storage);
            Assert.True(Active(v.playerInventoryGroup));
            Run(s, 120);
            // After 120 ticks, 2 of 1001 and 2 of 1002 have been used.
            Assert.Equal((38, 2), (box.storage.grids[0].count, box.storage.grids[1].count));
            s.Traffic.SpraycoaterGameTick();
            // Once the last 1002 is used, only 4 more of 1001 fit, bringing it back to 40.
            Assert.Equal(4, box.Put(1001, 5, 0));
            Assert.Equal((40, 0), (s.State.Input[1001].Count, s.State.Input[1002].Count));
            var slot = v.produceGroup.Find("product-slot-2");
            var count = slot.Find("product-0/count").GetComponent<Text>();
            // The recipe has a third product, shown in a slot added as product-slot-2.
            Assert.Equal((true, "1"), (Active(slot), count.text));
            v.productButton1.button.onClick.Invoke();
            slot.Find("product-0").GetComponent<Button>().onClick.Invoke();
            W._OnUpdate();
            Assert.Equal(new[] { 1104, 1201 }, GameMain.mainPlayer.package.grids.Where(g => g.count == 1).Select(g => g.itemId));
            Assert.Equal(("1", "0", "0"), (v.productCountText0.text, v.productCountText1.text, count.text));
            v.recipeButton.button.onClick.Invoke();
            // Recipe 16 has no third product, so that slot is hidden.
            Game.recipePicker.Pick(LDB.recipes.Select(16));
            W._OnUpdate();
            Assert.False(Active(slot));
            v.resetButton.button.onClick.Invoke();
            W._OnUpdate();
            var sign = s.Factory.entitySignPool[s.Entity];
            // Reset clears the recipe and the sign icon, sets sign type 4 and shrinks the window
            // back to 270. Only the recipe group stays visible.
            Assert.Equal((0, 0u, 4u, 270f), (s.State.RecipeId, sign.iconId0, sign.signType, ((RectTransform)W.transform).sizeDelta.y));
            Assert.Equal((true, false, false), (Active(v.recipeGroup), Active(v.produceGroup), Active(v.playerInventoryGroup)));
            Game.ShutSpraycoaterWindow();
        }

        [Fact]
        public void ModeSpeedAndPower()
        {
            var s = New(5);
            var v = Open(s);
            string[] Texts() => new[] { v.incEffectTypeText.text, v.incEffectValueText.text, v.speedText.text, v.stateText.text, v.powerText.text };
            // Inc 80 over 20 items gives 4 points each. With a 60-per-minute base, extra-output
            // mode shows +25 %, which is 75 per minute.
            v.servingBox.Put(1101, 20, 80);
            W._OnUpdate();
            Assert.Equal(new[] { "额外产出", "+25.0 %", "75.0每分钟" }, Texts().Take(3));
            v.incSwitchButton.onClick.Invoke();
            Run(s, 10);
            Assert.True(s.State.ForceAccMode);
            // Forced acceleration doubles speed to 120 per minute; 300 kW is 5000 per tick × 60
            // ticks.
            Assert.Equal(new[] { "加速生产", "+100.0 %", "120.0每分钟", "生产中", "  300.0 kW  100%" }, Texts());
            Assert.Equal((10f, v.workNormalColor, v.powerNormalColor), (v.incSwitchButtonThumb.rectTransform.anchoredPosition.x, v.stateText.color, v.powerText.color));
            // Acceleration halves the cycle to 30 ticks, so 10 ticks fill a third of the bar.
            Assert.Equal(10f / 30f, v.productProgress0.fillAmount);
            s.Factory.powerSystem.netPool[s.Network].consumerRatio = .5;
            Run(s, 1);
            // Power text and colour follow the network's ratio: 0.5 shows 150 kW at 50 %, and 0
            // shows the no-power text.
            Assert.Equal(("供电不足", "  150.0 kW   50%", v.powerLowColor), (v.stateText.text, v.powerText.text, v.powerText.color));
            s.Factory.powerSystem.netPool[s.Network].consumerRatio = 0;
            Run(s, 1);
            Assert.Equal(("未供电", "未供电", v.powerOffColor, v.workStoppedColor), (v.stateText.text, v.powerText.text, v.powerText.color, v.stateText.color));
            v = Open(Host.Build(Pos2, 16));
            // Recipe 16 cannot change mode, so the switch is disabled and stays on acceleration.
            Assert.Equal((false, "加速生产"), (v.incSwitchButton.interactable, v.incEffectTypeText.text));
            Assert.Null(v.produceGroup.Find("product-slot-2"));
            Game.ShutSpraycoaterWindow();
        }
    }
}
