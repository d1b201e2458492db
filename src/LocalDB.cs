/*
 * Stores player data in PlayerPrefs under fixed keys. newPlayerFirstEnter reads true until it is
 * stored as false, since its key defaults to 1, and selectCar reads 0 when unset.
 */
using UnityEngine;

public static class LocalDB {
    public static int gold {
        get { return PlayerPrefs.GetInt("gold"); }
        set { PlayerPrefs.SetInt("gold", value); }
    }

    public static int selectCar {
        get { return PlayerPrefs.GetInt("selectCar"); }
    }

    public static bool newPlayerFirstEnter {
        get { return PlayerPrefs.GetInt("newPlayerFirstEnter", 1) == 1; }
    }

    public static void updateNewPlayerFirstEnter(bool value) {
        PlayerPrefs.SetInt("newPlayerFirstEnter", value ? 1 : 0);
    }
}
