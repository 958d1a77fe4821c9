// Stand-in for the game's UI: UIRoot.instance on a 1920 x 1080 screen, with the build menu, the recipe
// picker, the spray-coater window and the assembler window (every part that the game's window code
// reads, in its hierarchy); storage grids that show a StorageComponent; the power line's number
// writer. Plain: parts are placed, nothing is drawn; the host opens windows, clicks buttons, picks
// recipes, puts items and drags windows through the members below.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    public static void Create()
    {
        instance = Part<UIRoot>(null, "UI Root", 0, 0, 1920, 1080);
        var screen = instance.transform;
        var game = instance.uiGame = Part<UIGame>(screen, "Game UI", 0, 0, 1920, 1080);
        game.buildMenu = Part<UIBuildMenu>(screen, "Build Menu", 0, -500, 800, 80);
        game.buildMenu.childButtons = Enumerable.Range(0, 11)
            .Select(i => i == 0 ? null : NewButton(game.buildMenu.transform, "button-" + i, 64 * i - 350, 0, 60)).ToArray();
        var picker = game.recipePicker = Part<UIRecipePicker>(screen, "Recipe Picker", 0, 0, 420, 340);
        picker.pickerTrans = (RectTransform)picker.transform;
        var title = Part<Text>(picker.transform, "title-text", 20, -10, 120, 24).rectTransform;
        title.anchorMin = title.anchorMax = title.pivot = new Vector2(0f, 1f);
        picker.inited = true;
        picker.gameObject.SetActive(false);
        var coater = game.spraycoaterWindow = Part<UISpraycoaterWindow>(screen, "Spraycoater Window", 0, 0, 360, 240);
        Part<RectTransform>(coater.transform, "panel-bg", 0, 0, 360, 240);
        coater.stateText = Part<Text>(coater.transform, "state-text", 0, 0, 200, 20);
        coater.gameObject.SetActive(false);
        game.assemblerWindow = AssemblerWindow(screen);
    }

    static UIAssemblerWindow AssemblerWindow(Transform screen)
    {
        var w = Part<UIAssemblerWindow>(screen, "Assembler Window", 0, 0, 580, 400);
        w.windowTrans = (RectTransform)w.transform;
        var background = Part<RectTransform>(w.transform, "panel-bg", 0, 0, 0, 0);
        background.anchorMin = Vector2.zero;
        background.anchorMax = Vector2.one;
        Part<Button>(Part<RectTransform>(background, "btn-box", 260, 180, 60, 30), "close-wnd-btn", 15, 0, 24, 24);
        var drag = w.gameObject.AddComponent<UIWindowDrag>();
        drag.dragTrans = drag.refTrans = w.windowTrans;
        drag.screenRect = (RectTransform)screen;
        drag.dragThreshold = 5f; drag.damping = .2f; drag.spring = .8f; drag.hasPopupAudio = true;
        w.titleText = Part<Text>(w.transform, "title", 0, 180, 200, 24);
        w.copyButton = NewButton(w.transform, "copy-button", 160, 180, 24);
        w.pasteButton = NewButton(w.transform, "paste-button", 190, 180, 24);
        w.menuButton = NewButton(w.transform, "menu-button", 220, 180, 24);
        w.alarmSwitchButton = NewButton(w.transform, "alarm-switch", -250, 180, 24);
        w.alarmSwitchText = Part<Text>(w.transform, "alarm-text", -200, 180, 60, 20);
        w.recipeGroup = Part<RectTransform>(w.transform, "recipe-group", 0, 60, 300, 100);
        w.recipeButton = NewButton(w.recipeGroup, "recipe-button", 0, 0, 64);
        w.produceGroup = Part<RectTransform>(w.transform, "produce", 0, 60, 540, 120);
        Part<RectTransform>(w.produceGroup, "lithography", 220, 40, 64, 32);
        w.productGroup = Part<RectTransform>(w.produceGroup, "products", -200, 0, 128, 64);
        (UIButton, Image, Text, Image, Image) Product(int i)
        {
            var button = NewButton(w.productGroup, "product-" + i, 64 * i - 32, 0, 64);
            return (button, Part<Image>(button.transform, "icon", 0, 0, 40, 40), Part<Text>(button.transform, "count", 0, -20, 60, 20),
                Part<Image>(w.productGroup, "progress-" + i, 64 * i - 32, -36, 60, 6), Part<Image>(w.productGroup, "extra-progress-" + i, 64 * i - 32, -44, 60, 6));
        }
        (w.productButton0, w.productIcon0, w.productCountText0, w.productProgress0, w.extraProductProgress0) = Product(0);
        (w.productButton1, w.productIcon1, w.productCountText1, w.productProgress1, w.extraProductProgress1) = Product(1);
        w.resetButton = NewButton(w.produceGroup, "reset-button", -120, 40, 24);
        w.speedGroup = Part<RectTransform>(w.produceGroup, "speed", -40, 0, 120, 40);
        w.speedText = Part<Text>(w.speedGroup, "speed-text", 0, 10, 120, 20);
        w.speedArrows = Enumerable.Range(0, 3).Select(i => Part<Image>(w.speedGroup, "arrow-" + i, 20 * i - 20, -10, 16, 16)).ToArray();
        w.servingGroup = Part<RectTransform>(w.produceGroup, "serving", 120, 0, 160, 100);
        w.servingBox = Grid(w.servingGroup, "serving-box");
        w.incInfoGroup = Part<RectTransform>(w.transform, "inc-info", 0, -50, 540, 60);
        w.incSwitchButton = Part<Button>(w.incInfoGroup, "inc-switch", -220, 0, 40, 20);
        w.incSwitchButtonImage = w.incSwitchButton.gameObject.AddComponent<Image>();
        w.incSwitchButtonThumb = Part<Image>(w.incSwitchButton.transform, "thumb", -10, 0, 20, 20);
        w.incEffectTypeText = Part<Text>(w.incInfoGroup, "effect-type", -120, 0, 100, 20);
        w.incEffectValueText = Part<Text>(w.incInfoGroup, "effect-value", 0, 0, 80, 20);
        w.incEffectValueText2 = Part<Text>(w.incInfoGroup, "effect-value-2", 80, 0, 80, 20);
        w.transferTipText = Part<Text>(w.transform, "transfer-tip", 0, -90, 400, 20);
        w.playerInventoryGroup = Part<RectTransform>(w.transform, "player-inventory", 0, -220, 540, 200);
        w.playerInventory = Grid(w.playerInventoryGroup, "inventory");
        w.powerIcon = Part<Image>(w.transform, "power-icon", -250, -180, 20, 20);
        w.powerText = Part<Text>(w.transform, "power-text", -180, -180, 120, 20);
        w.stateText = Part<Text>(w.transform, "state-text", 150, -180, 160, 20);
        w.powerNormalColor = w.powerNormalIconColor = new Color(.6f, .9f, 1f);
        w.powerLowColor = w.powerLowIconColor = new Color(1f, .7f, .3f);
        w.powerOffColor = new Color(1f, .3f, .3f);
        w.workNormalColor = w.incTextColor2 = w.marqueeOnColor = new Color(.4f, 1f, .5f);
        w.workStoppedColor = new Color(1f, .5f, .3f);
        w.incButtonColor1 = w.marqueeOffColor = new Color(.3f, .3f, .3f);
        w.incButtonColor2 = new Color(.3f, .7f, 1f);
        w.incTextColor1 = new Color(.6f, .8f, 1f);
        w.gameObject.SetActive(false);
        return w;
    }

    static UIStorageGrid Grid(Transform parent, string name)
    {
        var grid = Part<UIStorageGrid>(parent, name, 0, 0, 500, 200);
        grid.rectTrans = (RectTransform)grid.transform;
        grid.prefabNumText = Part<Text>(grid.transform, "num", 0, 0, 40, 16);
        grid.prefabNumText.gameObject.SetActive(false);
        return grid;
    }

    static UIButton NewButton(Transform parent, string name, float x, float y, float size)
    {
        var button = Part<UIButton>(parent, name, x, y, size, size);
        button.button = button.gameObject.AddComponent<Button>();
        return button;
    }

    static T Part<T>(Transform parent, string name, float x, float y, float width, float height) where T : Component
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect.GetComponent<T>() ?? rect.gameObject.AddComponent<T>();
    }
}

public class UIGame : MonoBehaviour
{
    public UIBuildMenu buildMenu;
    public UIRecipePicker recipePicker;
    public UIAssemblerWindow assemblerWindow;
    public UISpraycoaterWindow spraycoaterWindow;

    // The player opens a spray coater; the host then sends the window _OnUpdate each frame.
    public void OpenSpraycoaterWindow(PlanetFactory factory, int spraycoaterId)
    {
        spraycoaterWindow.factory = factory;
        spraycoaterWindow.traffic = factory.cargoTraffic;
        spraycoaterWindow.spraycoaterId = spraycoaterId;
        spraycoaterWindow.gameObject.SetActive(true);
    }

    public void ShutSpraycoaterWindow()
    {
        if (!spraycoaterWindow.gameObject.activeSelf) return;
        spraycoaterWindow._OnClose();
        spraycoaterWindow.gameObject.SetActive(false);
    }
}

public class UIBuildMenu : MonoBehaviour
{
    public static ItemProto[,] protos;
    public UIButton[] childButtons;

    internal static void StaticLoad()
    {
        protos = new ItemProto[10, 11];
        foreach (var item in LDB.items.dataArray.Where(i => i.BuildIndex > 0 && i.BuildIndex % 100 <= 10))
            protos[item.BuildIndex / 100, item.BuildIndex % 100] = item;
    }
}

public class UISpraycoaterWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public CargoTraffic traffic;
    public int spraycoaterId;
    public Text stateText;

    // The game's own view: the sprays that the coater holds.
    public void _OnUpdate() { stateText.text = traffic.spraycoaterPool[spraycoaterId].incCount.ToString(); }
    public void _OnClose() { factory = null; traffic = null; spraycoaterId = 0; }
}

public class UIAssemblerWindow : MonoBehaviour
{
    public RectTransform windowTrans, recipeGroup, produceGroup, productGroup, incInfoGroup, speedGroup, servingGroup, playerInventoryGroup;
    public Text titleText, transferTipText, stateText, powerText, speedText, incEffectTypeText, incEffectValueText, incEffectValueText2,
        productCountText0, productCountText1, alarmSwitchText;
    public Image powerIcon, productIcon0, productIcon1, productProgress0, productProgress1, extraProductProgress0, extraProductProgress1,
        incSwitchButtonImage, incSwitchButtonThumb;
    public Image[] speedArrows;
    public UIButton recipeButton, resetButton, productButton0, productButton1, copyButton, pasteButton, menuButton, alarmSwitchButton;
    public Button incSwitchButton;
    public UIStorageGrid servingBox, playerInventory;
    public Color powerOffColor, powerNormalColor, powerLowColor, powerNormalIconColor, powerLowIconColor, workNormalColor, workStoppedColor,
        incButtonColor1, incButtonColor2, incTextColor1, incTextColor2, marqueeOnColor, marqueeOffColor;
}

public class UIRecipePicker : MonoBehaviour
{
    public bool active, inited;
    public RectTransform pickerTrans;
    Action<RecipeProto> onReturn;

    /// <summary>
    /// The filter argument is ignored in this stub, and nothing is listed, since the host answers
    /// through Pick; the game's picker shows only recipes of the filter's type.
    /// </summary>
    public static void Popup(Vector2 pos, Action<RecipeProto> _onReturn, ERecipeType filter)
    {
        var picker = UIRoot.instance.uiGame.recipePicker;
        picker.onReturn = _onReturn;
        picker.pickerTrans.anchoredPosition = pos;
        picker.active = true;
        picker.gameObject.SetActive(true);
    }

    public static void Close()
    {
        var picker = UIRoot.instance.uiGame.recipePicker;
        if (!picker.active) return;
        picker.active = false;
        picker._OnClose();
        picker.gameObject.SetActive(false);
    }

    public void _OnClose() { onReturn = null; }

    // The player clicks a recipe: the picker closes and answers its caller.
    public void Pick(RecipeProto recipe)
    {
        var answer = onReturn;
        Close();
        answer?.Invoke(recipe);
    }
}

public class UIWindowDrag : MonoBehaviour
{
    public EventTrigger dragTrigger;
    public RectTransform dragTrans, refTrans, screenRect;
    public float dragThreshold, damping, spring;
    public bool hasPopupAudio;

    // The player drags the window by its trigger.
    public void Drag(Vector2 delta) { if (enabled) dragTrans.anchoredPosition += delta; }
}

public class UIStorageGrid : MonoBehaviour
{
    public Text prefabNumText;
    public RectTransform rectTrans;
    public int colCount = 10, rowCount, lackParam;
    public bool inited, active;
    public StorageComponent storage;
    public event Action beforeManualChange;
    Text[] numTexts = new Text[0];

    public void _Create() { numTexts = new Text[0]; }
    public void _Init(StorageComponent storage)
    {
        this.storage = storage;
        rowCount = (storage.grids.Length + colCount - 1) / colCount;
        inited = true;
    }

    public void _Open()
    {
        numTexts = storage.grids.Select((grid, i) =>
        {
            var text = Instantiate(prefabNumText, rectTrans, false);
            text.rectTransform.anchoredPosition = new Vector2(i % colCount * 50, -(i / colCount) * 50);
            text.gameObject.SetActive(true);
            return text;
        }).ToArray();
        active = true;
        _Update();
    }

    public void _Update() { OnStorageContentChanged(); }
    public void OnStorageContentChanged()
    {
        for (int i = 0; i < numTexts.Length; i++) numTexts[i].text = storage.grids[i].count > 0 ? storage.grids[i].count.ToString() : "";
    }

    public void _Free()
    {
        foreach (var text in numTexts) Destroy(text.gameObject);
        numTexts = new Text[0];
        storage = null;
        inited = active = false;
    }

    public void _Destroy() { _Free(); }

    // The player puts items from the hand into the grid; returns how many went in.
    public int Put(int itemId, int count, int inc)
    {
        beforeManualChange?.Invoke();
        return storage.AddItem(itemId, count, inc);
    }
}

public class UIButton : MonoBehaviour
{
    public enum ItemTipType { Other }
    public struct TipSettings
    {
        public int itemId, corner;
        public ItemTipType type;
        public float delay;
    }
    public Button button;
    public TipSettings tips;
}

public class Localizer : MonoBehaviour { }

public static class StringBuilderUtility
{
    // The value with its k, M or G prefix, right-aligned in the places up to last: "  300.0 k".
    public static void WriteKMG(StringBuilder sb, int last, long value)
    {
        double scaled = value;
        int prefix = 0;
        while (scaled >= 1000 && prefix < 3) { scaled /= 1000; prefix++; }
        Write(sb, 0, last + 1, scaled.ToString("0.0", CultureInfo.InvariantCulture) + " " + " kMG"[prefix]);
    }

    public static void WriteUInt(StringBuilder sb, int start, int width, uint value, int minDigits) =>
        Write(sb, start, width, value.ToString(new string('0', minDigits)));

    static void Write(StringBuilder sb, int start, int width, string text)
    {
        text = text.PadLeft(width);
        for (int i = 0; i < width; i++) sb[start + i] = text[text.Length - width + i];
    }
}
