/*
 * Holds static tuning values and the run state that other classes read and write, such as score,
 * distance, pause and the score multiplier.
 */
using UnityEngine;

public static class Global {
    // 每辆车一项, 与 Game.myCarPrefabs 对应
    public static float[] MY_CAR_MASS = { 1000f, 1200f };
    public static float[] MY_CAR_DRAG = { 0.5f, 0.4f };
    public static float[] MAX_CAR_SPEED = { 100f, 110f };
    public static float[] SCORE_MULTI_STEP = { 10f, 12f };
    public static int[] CAR_LIFE = { 3, 4 };
    public static Vector3[] CAR_ACCS = { new Vector3(0, 0, 20), new Vector3(0, 0, 25) };
    public static Vector3 START_CAR_SPEED = new Vector3(0, 0, 60);

    public static int SPEED_UP_DELAY_TIME = 20;	// 秒
    public static int SPEED_UP_NUM = 5;
    public static float SPEED_UP_ADD = 5f;

    public static float NEW_PLAYER_GENERATE_ITEM_RATE = 0.6f;
    public static float NORMAL_GENERATE_ITEM_RATE = 0.4f;
    /// <summary>
    /// GENERATE_ITEM_RATE and NPC_CAR_SPACE are the values in use, and they start at the normal
    /// ones, not the new-player ones.
    /// </summary>
    public static float GENERATE_ITEM_RATE = NORMAL_GENERATE_ITEM_RATE;
    public static float NEW_PLAYER_NPC_CAR_SPACE = 60f;
    public static float NORMAL_NPC_CAR_SPACE = 40f;
    /// <summary>
    /// NpcCar puts each new car at least this far in z past the last car in the list.
    /// </summary>
    public static float NPC_CAR_SPACE = NORMAL_NPC_CAR_SPACE;

    public static bool m_gamePause = false;
    public static bool isShowMagnet = false;
    public static bool isShowGod = false;
    public static float m_score = 0;
    public static float m_distance = 0;
    public static int m_scoreMultiFactor = 1;
    /// <summary>
    /// NpcCar keeps spawning until the active car list holds this many.
    /// </summary>
    public static int maxNpcCarNum = 20;

    public enum AU_GAME {
        coins,
        passcar,
        run,
        collision
    }
}
