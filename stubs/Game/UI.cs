// Stand-in for the game's UI (plain, global namespace): the sorter window, message boxes, the dialog group,
// the UI root and its realtime tips. Nothing is drawn: dialogs and tips are printed to the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIInserterWindow : MonoBehaviour {
    public bool active;
    public PlanetFactory factory;
    public FactorySystem factorySystem;
    public RectTransform windowTrans;
    public Text titleText, filterText;
    int shownInserterId;

    /// <summary>The inserter component the window shows.</summary>
    public int inserterId {
        get => shownInserterId;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => shownInserterId = value;
    }

    public void _OnOpen() {
        active = true;
        gameObject.SetActive(true);
    }

    /// <summary>The game redraws the window's rows every frame; the stand-in has nothing to draw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose() {
        active = false;
        gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnDestroy() {
        active = false;
    }
}

public class UIMessageBox : MonoBehaviour {
    public delegate void Response();
    /// <summary>Open boxes, newest last.</summary>
    public static List<UIMessageBox> messageStack = new List<UIMessageBox>();
    Response response1, response2;

    public static UIMessageBox Show(string title, string message, string btn1, string btn2, int type, Response resp1, Response resp2) {
        UIMessageBox box = new GameObject("Message Box").AddComponent<UIMessageBox>();
        box.response1 = resp1;
        box.response2 = resp2;
        messageStack.Add(box);
        Console.WriteLine("[dialog] " + title + "\n" + message + "\n[ " + btn1 + " ]  [ " + btn2 + " ]");
        return box;
    }

    public void OnButton1Click() => Answer(response1);
    public void OnButton2Click() => Answer(response2);

    void Answer(Response response) {
        messageStack.Remove(this);
        response?.Invoke();
    }
}

public class UIDialogGroup : MonoBehaviour {
    public static UIDialogGroup Instance;
}

public class UIRealtimeTip : MonoBehaviour {
    public static UIRealtimeTip Popup(string text, bool sound, int type) {
        Console.WriteLine("[tip] " + text);
        return new GameObject("Realtime Tip").AddComponent<UIRealtimeTip>();
    }
}

public class UIGeneralTips : MonoBehaviour {
    public bool inited, active;
    public RectTransform tipPanelRect;
    public UIRealtimeTip realtimeTipPrefab;
}

public class UIGame : MonoBehaviour {
    public bool active;
    public UIGeneralTips generalTips;
}

public class UIRoot : MonoBehaviour {
    public static UIRoot instance;
    public UIGame uiGame;
}
