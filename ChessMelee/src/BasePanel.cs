/*
 * Panels fade in and out by driving a CanvasGroup's alpha from Update. ShowMe and HideMe only
 * reset alpha and flip isShow, and Update then steps alpha toward 1 or 0 each frame. Awake makes
 * sure the CanvasGroup exists and deactivates the object unless isShow was already set. Start runs
 * the subclass's Init and then attaches a default click sound to every child Button and Toggle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// UI Panel 的基类
/// </summary>
public abstract class BasePanel : MonoBehaviour
{
    /// <summary>
    /// Alpha change per second. At 10, a full fade takes about 0.1 s; at 60 fps each frame moves
    /// alpha by about 0.167, so a fade lasts roughly six frames.
    /// </summary>
    private float alphaSpeed = 10f;

    private CanvasGroup canvasGroup;
    /// <summary>
    /// Remembers which controls already have the sound listener, so registering a control twice
    /// never plays the sound twice per click.
    /// </summary>
    private readonly HashSet<Button> wiredButtons = new HashSet<Button>();
    private readonly HashSet<Toggle> wiredToggles = new HashSet<Toggle>();

    //由于淡入淡出而隐藏后调用的委托
    private UnityEngine.Events.UnityAction hideCallBack;

    //标识面板是否展示了 在展示了的情况下是否需要淡入淡出
    public bool isShow = false;

    public abstract void Init();

    /// <summary>
    /// Init runs before sound registration, so buttons wired in Init keep their own listeners and
    /// also get the default sound. Awake may deactivate the object, and in that case Start, and so
    /// Init, waits until the panel is first activated.
    /// </summary>
    protected virtual void Start()
    {
        Init();
        RegisterDefaultUiSounds();
    }


    protected virtual void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
        //判断是否想要一开始显示
        if (!isShow)
            gameObject.SetActive(false);
    }

    //淡入效果
    public virtual void ShowMe()
    {
        //每次一开始都是0 淡入
        canvasGroup.alpha = 0;
        isShow = true;
        gameObject.SetActive(true);
    }

    //淡出效果
    public virtual void HideMe(UnityAction callBack)
    {
        //是从1淡出
        canvasGroup.alpha = 1;
        isShow = false;
        // The panel stays active after it fades out. The callback runs once, when alpha reaches 0.
        // It is never cleared, so a later HideMe simply replaces it.
        hideCallBack = callBack;
    }

    protected void RegisterDefaultUiSounds()
    {
        var buttons = GetComponentsInChildren<Button>(true);
        foreach (var button in buttons)
        {
            RegisterButtonSound(button);
        }

        var toggles = GetComponentsInChildren<Toggle>(true);
        foreach (var toggle in toggles)
        {
            RegisterToggleSound(toggle);
        }
    }

    protected void RegisterButtonSound(Button button)
    {
        if (button == null || !wiredButtons.Add(button))
        {
            return;
        }

        button.onClick.AddListener(PlayDefaultUiClickSound);
    }

    protected void RegisterToggleSound(Toggle toggle)
    {
        if (toggle == null || !wiredToggles.Add(toggle))
        {
            return;
        }

        toggle.onValueChanged.AddListener(PlayDefaultUiToggleSound);
    }

    private void PlayDefaultUiClickSound()
    {
        Music.Play(GameSfxId.UiClick, 1f);
    }

    private void PlayDefaultUiToggleSound(bool value)
    {
        Music.Play(GameSfxId.UiClick, 0.85f);
    }

    //真正的淡入淡出效果实现
    private void Update()
    {
        //此时应该显示出来
        if (isShow && canvasGroup.alpha != 1)
        {
            //逐渐提高它的透明度
            canvasGroup.alpha += Time.deltaTime * alphaSpeed;
            if (canvasGroup.alpha >= 1)
            {
                canvasGroup.alpha = 1;
            }
        }
        else if (!isShow && canvasGroup.alpha != 0) //此时应该隐藏
        {
            //逐渐降低它的透明度
            canvasGroup.alpha -= Time.deltaTime * alphaSpeed;
            if (canvasGroup.alpha <= 0)
            {
                canvasGroup.alpha = 0;
                // 如果在淡出过程中有注册回调函数的话，那么淡出结束后就去调用这个函数
                hideCallBack?.Invoke();
            }
        }
    }
}
