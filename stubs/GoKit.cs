// Stand-in for GoKit's tweens: nothing is tweened (the config is empty); a tween only waits its duration
// of game time, moved on by the frame loop, then runs its complete handler once.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GoTweenConfig { }

public class GoTween {
    public object target;
    internal float endTime;
    internal Action<GoTween> onComplete;

    public GoTween setOnCompleteHandler(Action<GoTween> onComplete) {
        this.onComplete = onComplete;
        return this;
    }
}

public class Go : MonoBehaviour {
    private static Go instance;
    private readonly List<GoTween> tweens = new List<GoTween>();

    public static GoTween to(object target, float duration, GoTweenConfig config) {
        if (!instance) {
            instance = new GameObject("GoKit").AddComponent<Go>();
        }
        GoTween tween = new GoTween { target = target, endTime = Time.time + duration };
        instance.tweens.Add(tween);
        return tween;
    }

    public static void killAllTweensWithTarget(object target) {
        if (instance) {
            instance.tweens.RemoveAll(t => t.target == target);
        }
    }

    void Update() {
        foreach (GoTween tween in tweens.FindAll(t => t.endTime <= Time.time + 1e-3f)) {
            if (tweens.Remove(tween)) {
                tween.onComplete?.Invoke(tween);
            }
        }
    }
}
