/*
 * Holds the HUD's displayed values and shows or hides its pieces. Notification 0 starts a
 * three-second countdown that then starts the race. It also runs timed flashes of the warning,
 * score, speed-up and crash elements, and shows the magnet and god icons, whose state is mirrored
 * in Global flags. Invoke times the countdown; everything else is timed by GoKit tweens with an
 * empty config, used only for their completion.
 */
using System;
using UnityEngine;
using IceEngine.Patterns;

public class GameUI : MonoBehaviour {
    public static GameUI Instance;
    public GameObject hud;
    public GameObject countdown;
    public GameObject blood;	// 路边警告
    public GameObject addScoreTxt;
    public GameObject speedUpSprite;
    public GameObject dieEffect;
    public GameObject magnetIcon;
    public GameObject godIcon;

    [HideInInspector]
    public int score, time, scoreTimes = 1, life, gold, countdownNum;
    [HideInInspector]
    public float speed, bloodAlpha, nitroValue;
    [HideInInspector]
    public bool nitroUsable;
    private float godEndTime;
    private Action godCallback;

    void Awake() {
        Instance = this;
        Facade.Instance.RegisterObserver(0, CountDown);
    }

    void CountDown(object body) {
        countdownNum = 3;
        countdown.SetActive(true);
        Invoke("CountDownTick", 1);
    }

    void CountDownTick() {
        // Ticks at 1, 2 and 3 seconds take the count from 3 to 2, 1 and 0; only the third tick
        // hides the countdown and starts the game.
        countdownNum--;
        if (countdownNum > 0) {
            Invoke("CountDownTick", 1);
            return;
        }
        countdown.SetActive(false);
        Game.Instance.StartGame();
    }

    public void ShowBlood(float alpha) {
        bloodAlpha = alpha;
        ShowForAWhile(blood, 0.3f);
    }

    public void ShowAddScoreTxt(float x) {
        addScoreTxt.transform.localPosition = new Vector3(x, 0, 0);
        ShowForAWhile(addScoreTxt, 0.5f);
    }

    public void ShowSpeedUpSprite() {
        ShowForAWhile(speedUpSprite, 1.5f);
    }

    public void showDieEffect() {
        ShowForAWhile(dieEffect, 0.5f);
    }

    void ShowForAWhile(GameObject element, float seconds) {
        // Dropping earlier tweens on the element makes a repeat call restart the timer instead of
        // letting an older tween hide it early.
        Go.killAllTweensWithTarget(element);
        element.SetActive(true);
        Go.to(element, seconds, new GoTweenConfig()).setOnCompleteHandler((x) => {
            element.SetActive(false);
        });
    }

    public void ShowMagnet() {
        magnetIcon.SetActive(true);
        Global.isShowMagnet = true;
    }

    public void HideMagnet() {
        magnetIcon.SetActive(false);
        Global.isShowMagnet = false;
    }

    public void ShowGod() {
        // Killing tweens on the icon cuts off a blink chain started by HideGod, so a ShowGod call
        // during the blink leaves the icon shown and that callback unrun.
        Go.killAllTweensWithTarget(godIcon);
        godIcon.SetActive(true);
        Global.isShowGod = true;
    }

    public void HideGod(float seconds, Action callback) {
        godEndTime = Time.time + seconds;
        godCallback = callback;
        BlinkGod(null);
    }

    // 闪烁到结束, 然后取消金钟
    void BlinkGod(GoTween tween) {
        // The icon toggles every 0.25 s until godEndTime, the first toggle at once, so a 2-second
        // HideGod flips it eight times; after that it hides the icon, clears the flag and runs the
        // callback once.
        if (Time.time < godEndTime) {
            godIcon.SetActive(!godIcon.activeSelf);
            Go.to(godIcon, 0.25f, new GoTweenConfig()).setOnCompleteHandler(BlinkGod);
            return;
        }
        godIcon.SetActive(false);
        Global.isShowGod = false;
        godCallback();
    }

    public void updateNitroBarState(bool state) {
        nitroUsable = state;
    }

    public void updateNitroBarValue(float value) {
        nitroValue = value;
    }

    public void Reset(bool restart = false) {
        // The HUD and countdown are left alone; killing these tweens also stops any god blink, so
        // its callback does not run.
        foreach (GameObject element in new[] { blood, addScoreTxt, speedUpSprite, dieEffect, magnetIcon, godIcon }) {
            Go.killAllTweensWithTarget(element);
            element.SetActive(false);
        }
        bloodAlpha = 0;
        Global.isShowMagnet = false;
        Global.isShowGod = false;
        // Lives and the countdown number stay as they are, even on restart.
        if (restart) {
            score = time = gold = 0;
            speed = 0;
            scoreTimes = 1;
        }
    }

    public void StartGame() {
        hud.SetActive(true);
    }
}
