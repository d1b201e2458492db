// Stand-in for the RiseSdk ad service: no ad is served; it writes what was asked.
using UnityEngine;

public class RiseSdk {
    public static readonly RiseSdk Instance = new RiseSdk();

    public void ShowBanner(int position) {
        Debug.Log("ad: banner " + position);
    }

    public void ShowAd(string tag) {
        Debug.Log("ad: " + tag);
    }
}
