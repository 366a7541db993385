/*
 * Keeps one persistent canvas and one panel instance per panel type. Each panel is keyed by its
 * class name, which is also its prefab path under Resources/UI. ShowUI either reuses the stored
 * panel or instantiates and registers it, then plays an opening sound. HideUI destroys the panel
 * and drops its entry, either at once or after a fade-out. GetPanel only looks up panels that are
 * already registered.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Collections.Generic;

/// <summary>面板管理器：负责 UI 面板的显示/隐藏，以及通过泛型 T（面板类型）获取面板脚本。画布在首次使用时加载，并在切换场景时保留。</summary>
//【使用】直接调用显示和隐藏方法 UIMgr.Instance.ShowUI<>() / UIMgr.Instance.HideUI<>()
public class UIMgr
{
    //获取的画布，方便场景切换后，加载的面板依附到同一画布上
    private Transform canvasTransform;

    //单例模式
    private static UIMgr instance = new UIMgr();
    /// <summary>
    /// The static initializer has already created the instance, so the null fallback only runs if
    /// the field is ever null.
    /// </summary>
    public static UIMgr Instance => instance ?? (instance = new UIMgr());


    //面板容器
    //键：面板类型名称 ，值：面板脚本
    private Dictionary<string, BasePanel> pannelDic = new Dictionary<string, BasePanel>();

    //------------------------------------------------------------

    //构造函数的形式加载画布   只会加载一次
    private UIMgr()
    {
        //加载显示画布
        GameObject canvas = GameObject.Instantiate(Resources.Load<GameObject>("UI/Canvas"));

        // Cached so that every panel created later, including after scene loads, is parented to
        // this same canvas.
        canvasTransform = canvas.transform;

        //设置过场景不移除
        Object.DontDestroyOnLoad(canvas);
    }

    //---------------------------------------------------------------

    /// <summary>将 panel 显示到 Canvas 上，首次显示时从 Resources 加载创建</summary>
    /// <typeparam name="T">panel 类型</typeparam>
    /// <returns>返回 panel </returns>
    public T ShowUI<T>() where T : BasePanel       //加载面板   T 继承 BasePanel
    {
        //获得面板的类型名称
        string panelName = typeof(T).Name;

        //1.当存在该面板时
        if (pannelDic.ContainsKey(panelName))
        {
            //取出已存在的面板
            //然后调用 ShowMe() 显示
            //返回
            T panel = pannelDic[panelName] as T;
            // A reused panel still gets ShowMe and the sound on every call, even if it is already
            // visible.
            panel.ShowMe();
            TryPlayPanelOpenSound(panelName);
            return panel;
        }
        //2.当首次显示时则创建对象
        else
        {
            //通过 面板类型名称 创建相关面板对象
            GameObject panel = GameObject.Instantiate(Resources.Load<GameObject>("UI/" + panelName));

            //将加载出来的面板，放到 Canvas 下
            panel.transform.SetParent(canvasTransform,false);

            //获取 panel 上的面板脚本，类型通过泛型传入进来
            T pannelScript = panel.GetComponent<T>();

            //在容器中存值，记录当前已有该面板
            pannelDic.Add(panelName, pannelScript);

            //创建时就显示它
            pannelScript.ShowMe();
            TryPlayPanelOpenSound(panelName);

            return pannelScript;
        }
    }


    //隐藏
    public void HideUI<T>(bool isFade = true) where T : BasePanel
    {
        string pannelName = typeof(T).Name;
        if (!pannelDic.ContainsKey(pannelName))
            return;

        //淡出隐藏，淡出结束后执行移除
        if (isFade==true)
        {
            // The dictionary entry stays until HideMe invokes this callback, so GetPanel and
            // ShowUI still find the panel while it fades out.
            pannelDic[pannelName].HideMe(() =>
            {
                GameObject.Destroy(pannelDic[pannelName].gameObject);
                pannelDic.Remove(pannelName);        //移除场景上的面板物体和容器里的信息
            });
        } 
        //否则直接销毁
        else
        {
            // Destroy is deferred to the end of the frame, but the entry is removed immediately.
            GameObject.Destroy(pannelDic[pannelName].gameObject);
            pannelDic.Remove(pannelName);        //移除场景上的面板物体和容器里的信息
        }
    }

    //得到面板    不创建面板
    public T GetPanel<T>() where T : BasePanel
    {
        string panelName = typeof(T).Name;
        if (pannelDic.ContainsKey(panelName))
            return pannelDic[panelName] as T;
        // Returns null if the panel was never shown or has already been removed by HideUI.
        return null;
    }

    //面板打开时播放 UI 音效（不修改面板本身）
    private void TryPlayPanelOpenSound(string panelName)
    {
        // Matches on the class name string, so only the seven listed panels play a sound; any
        // other panel opens silently.
        switch (panelName)
        {
            case "LocalModeSelectPanel":
            case "SetPanel":
            case "PPPanel":
                Music.Play(GameSfxId.MenuOpen);
                break;
            case "BeginPanel":
            case "LevelPanel":
            case "ChoosePanel":
            case "TutorialPanel":
                Music.Play(GameSfxId.PageOpen);
                break;
        }
    }
}
