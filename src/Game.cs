/*
 * Runs one driving session from the camera object: it spawns the chosen player car, steers it from
 * the accelerometer or the A/D keys, moves car and camera forward each frame, and reacts to
 * traffic, the road edge and pickups. An integer state, written through the `state` property,
 * picks the branch Update runs; the setter also resets speed, costs lives and sends notifications,
 * so transitions go through it rather than `_curState`. Forward speed lives in static
 * `_moveSpeed`, and the `moveSpeed` setter clamps it and updates the UI speed and score
 * multiplier. FirstStart caches the camera, UI and scene, then InitGame loads the car and enters
 * the countdown; a crash goes AFTER_COLLIDE, then RESET or OVER, then START and RUN.
 */
using UnityEngine;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using IceEngine.Patterns;

public class Game : MonoBehaviour {
    /// <summary>
    /// State codes held in _curState. Update has a branch for RUN, MAGNETIC and GOD (shared),
    /// AFTER_COLLIDE, START, COUNTDOWN, DEMO and RESET; in the other states only scene.UpdateItems
    /// runs each frame.
    /// </summary>
    public const int 	ST_START				= 0;	// 开始
    public const int 	ST_RUN				= 1;	// 游戏中
    public const int 	ST_OVER				= 2;	// 游戏结束
    public const int 	ST_ANIMATION			= 4;	// 动画,停止游戏
    public const int 	ST_AFTER_COLLIDE		= 5;	// 碰撞成功，等待结束
    public const int	ST_PAUSE				= 6;	//暂停
    public const int	ST_RESET				= 7;	//重置游戏
    public const int    ST_MAGNETIC             = 8;    //磁铁效果
    public const int    ST_GOD                  = 9;    //金钟效果
    public const int    ST_COUNTDOWN            = 10;   //倒计时
    public const int    ST_DEMO                 = 11;   //演示阶段

    private const int FORWARD	= 0;
    private const int LEFT 	= 1;
    private const int RIGHT 	= 2;
    /// <summary>
    /// Seconds of play added up by UpdateTime; it is cleared only in RestartGame, so a reset after
    /// a crash keeps the clock running.
    /// </summary>
    private float gameTime = 0.0f;
    //是否处于观看广告复活过程中
    public bool isWatchAdResume = false;
    /// <summary>
    /// Per-car acceleration, filled from Global.CAR_ACCS in InitGame and again by the moveAcc
    /// getter whenever its z is not positive.
    /// </summary>
    private static Vector3 _moveAcc;
    /// <summary>
    /// Current velocity; static so the static moveSpeed property can clamp it. Car and camera both
    /// advance by _moveSpeed * deltaTime * 0.6 per frame.
    /// </summary>
    private static Vector3 _moveSpeed;

    [System.Serializable]
    public class CameraSet {
        public bool followX = true;
        public Vector3 angle = Vector3.zero;
        public float height = 5;
        public float normalDistance = 7;
        public float nitroDistance = 8;
        public float followSpeed = 4;
        public float normalFOV = 60;
        public float nitroFOV = 75;
    }
    public CameraSet cameraSet;
    public GameObject[] myCarPrefabs;
    public GameObject[] npcCarPrefabs;
    public Transform policeCar;
    public PoliceCar police;
    /// <summary>
    /// Awake turns on exactly one randomly chosen entry and turns off the rest.
    /// </summary>
    public Transform[] weather;
    /// <summary>
    /// Cruising speed that the NORMAL speed state converges to; InitGame sets it from
    /// Global.START_CAR_SPEED and UpdateCarSpeed raises its z over time.
    /// </summary>
    public Vector3 baseCarSpeed;
    public static Vector3 cameraInitialPos;

    /// <summary>
    /// Upper clamp used by the moveSpeed setter; LoadMyCar sets it per car and UpdateCarSpeed
    /// raises it together with baseCarSpeed.
    /// </summary>
    public static float maxSpeed;
    public static float acc_DirX;	// 感应x 方向加速度

    [HideInInspector]
    public Transform mycarTrans;
    /// <summary>
    /// Set in FirstStart and cleared in OnDestroy; the static moveSpeed setter and GetCoin reach
    /// the UI and scene through it.
    /// </summary>
    private static Game _instance;
    private GameObject mycar;
    private static Vector3 mycarInitialPos;
    private static Vector3 mycarInitAngle;
    private static Quaternion mycarInitRotation;
    private Collider mycarCollider;
    private Transform cameraTrans;
    private static Vector3 cameraMove;
    private static Vector3 cameraInitOffset;
    /// <summary>
    /// Z gap between the car's spawn position and the camera's starting position, measured in
    /// LoadMyCar.
    /// </summary>
    public static float cameraCarInitDistance = 0;
    /// <summary>
    /// Amount taken off the forward speed on every frame spent in AFTER_COLLIDE.
    /// </summary>
    private float speed_after_collide				= 0;
    /// <summary>
    /// Time.time of the last magnet pickup. Setting it to float.MaxValue after expiry makes
    /// Time.time minus it negative, so the 13 s timeout fires once per pickup.
    /// </summary>
    private float last_magnetic_time				= 0.0f;
    private float last_god_time						= 0.0f;

    private List<Material> mycar_solidShader_materials = new List<Material>();
    private List<Material> mycar_alphaShader_materials = new List<Material>();

    /// <summary>
    /// Parallel lists filled by checkCarMaterial: index i of the shaders list holds the original
    /// shader of material i, which SetCarUnHiding uses to restore it.
    /// </summary>
    List<Material> mycarAllMaterials = new List<Material>();
    List<Shader> mycarOriginShaders = new List<Shader>();
    /// <summary>
    /// -1 until the first state is assigned.
    /// </summary>
    int	_curState 								= -1;
    // 游戏状态
    private Shader alphaColor_shader;
    private Shader solid_shader;
    private Shader alpha_shader;
    private static int selectCar;
    private GameUI ui;
    private GameScene scene;
    private SPEED_STATE _curSpeedState;
    // 小车速度状态
    private Car myCarIns;
    private Camera mainCam;
    /// <summary>
    /// InitGame puts the car at z 0 and the camera at z 30, so the car begins behind the camera and
    /// drives into view during the countdown.
    /// </summary>
    private float camStartZ			= 30;
    // 镜头开始z坐标
    private float last_sense_time	= 0;
    // 上一次传感器时间
    private float last_sense_x		= 0;
    // 上一次传感器的x左边方向
    private bool isUpdateCarSpeed				= false;	//防止多次重复加速
    /// <summary>
    /// Distance behind the car actually in use; it eases toward the normal or nitro distance so
    /// switching modes does not jump the camera.
    /// </summary>
    private float curCamDis						= 0;//当前camDis


    private GameObject nitroEffect;
    private GameObject stopNitroEffect;
    private Transform carEffects;
    private ParticleSystem goldEffect;
    private ParticleSystem toolEffect;

    /// <summary>
    /// Nitro charge, clamped to 0..100 in UpdateMyCarByGravitySense.
    /// </summary>
    private float curNitro = 0f;//氮气进度

    public enum SPEED_STATE {
        NORMAL,
        SPEED_UP,
        SLOW_DOWN,
        BRAKE
    }


    /// <summary>
    /// Falls back to a scene search when no instance has been stored yet.
    /// </summary>
    public static Game Instance {
        get {
            if (_instance == null) {
                _instance = FindObjectOfType(typeof(Game)) as Game;
            }
            return _instance;
        }
    }

    /// <summary>
    /// Only forwards to the police car; with no police car the value is dropped.
    /// </summary>
    public bool SoundOff {
        set {
            if (police != null) {
                police.soundOff = value;
            }
        }
    }

    /// <summary>
    /// Locks the frame rate at 30 and keeps the screen from sleeping (-1 means never sleep), then
    /// enables one random weather object.
    /// </summary>
    void Awake() {
        Application.targetFrameRate = 30;
        Screen.sleepTimeout = -1;
        Application.runInBackground = false;
        ShowBanner();
        if (weather != null) {
            // The integer Random.Range excludes its upper bound, so n is always a valid index;
            // with an empty array the loop below does nothing.
            int n = UnityEngine.Random.Range(0, weather.Length);
            for (int i = 0; i < weather.Length; i++) {
                if (i == n) {
                    weather[i].gameObject.SetActive(true);
                } else {
                    weather[i].gameObject.SetActive(false);
                }
            }
        }
    }

    void Start() {
        FirstStart();
    }

    void Update() {
        // Escape pauses only when not already paused, and returns so nothing else moves on that
        // frame.
        if (!Global.m_gamePause && Input.GetKeyDown(KeyCode.Escape)) {
            Global.m_gamePause = true;
            Facade.Instance.SendNotification(18);
            RiseSdk.Instance.ShowAd("pause");
            return;
        }
        // Nothing runs before FirstStart has cached the scene, and a pause freezes item updates as
        // well as the state machine.
        if (scene == null || Global.m_gamePause) {
            return;
        }

        scene.UpdateItems();

        switch (_curState) {
            case ST_RUN:
            case ST_MAGNETIC:
            case ST_GOD: {
                    // The magnet lasts 13 s from its pickup; ui.HideMagnet presumably clears
                    // Global.isShowMagnet, which the magnet pull in DetectCollisionWithItems
                    // checks.
                    if (Global.isShowMagnet && (Time.time - last_magnetic_time) > 13) {
                        last_magnetic_time = float.MaxValue;
                        ui.HideMagnet();
                    }
                    // Invulnerability lasts 7 s; SetCarUnHiding is handed to the UI as a callback
                    // so the car turns opaque again when the hide completes.
                    if (Global.isShowGod && (Time.time - last_god_time) > 7) {
                        last_god_time = float.MaxValue;
                        ui.HideGod(3, SetCarUnHiding);
                    }
                    UpdateCar();
                    UpdateMyCarByGravitySense();
                    UpdateDetectCollisionWithCars();
                    CheckMyCarOvertake();
                    UpdateCarSpeed();
                    // Item generation and scoring run on every fifth frame, about six times a
                    // second at the 30 fps set in Awake.
                    if (Time.frameCount % 5 == 0) {
                        scene.GenerateAllItems();
                        UpdateScore();
                    }
                    UpdateTime();
                    // Moves the car last, after collisions and speed have been updated, so the
                    // camera follow below tracks this frame's position.
                    mycarTrans.position += _moveSpeed * Time.deltaTime * 0.6f;
                    if (_curSpeedState == SPEED_STATE.SPEED_UP) {
                        camNitroFollow();
                    } else {
                        camNormalFollow();
                    }
                    DetectCollisionWithItems();
                    scene.UpdateGround();
                    break;
                }
            // After a hit, a Rigidbody is added once and pushed with a random spin each frame
            // while the forward speed drains.
            case ST_AFTER_COLLIDE: {
                    ShowCarGas(false);
                    Rigidbody rb = mycar.GetComponent<Rigidbody>();
                    if (rb == null) {
                        rb = mycar.AddComponent<Rigidbody>();
                    }
                    rb.mass = Global.MY_CAR_MASS[selectCar];
                    rb.drag = Global.MY_CAR_DRAG[selectCar];
                    rb.AddRelativeForce(new Vector3(0, 0, 10));
                    rb.AddTorque(new Vector3(0, UnityEngine.Random.Range(0, 360), 0));
                    // Example with baseCarSpeed.z of 60: the setter drops speed to 30, then this
                    // line gives 10 on the first frame and -10 on the second, which is clamped to
                    // 0 and ends the crash.
                    _moveSpeed.z -= speed_after_collide;
                    // The car keeps sliding only while it is less than 50 units ahead of the
                    // camera.
                    if (mycarTrans.position.z < (cameraTrans.position.z + 50)) {
                        mycarTrans.position += _moveSpeed * Time.deltaTime * 0.6f;
                    }
                    if (_moveSpeed.z <= 0) {
                        _moveSpeed.z = 0;
                        // The life was already taken off when the state setter entered
                        // AFTER_COLLIDE, so no lives left means game over and otherwise a reset.
                        if (carLife <= 0) {
                            state = ST_OVER;
                        } else {
                            state = ST_RESET;
                        }
                    }
                    break;
                }
            case ST_START: {
                    // The car drives up from behind until it is normalDistance ahead of the
                    // camera, then play begins.
                    if (mycarTrans.position.z >= cameraTrans.position.z + cameraSet.normalDistance) {
                        state = ST_RUN;
                    } else {
                        ShowMyCar();
                        scene.GenerateAllItems();
                        UpdateTime();
                        UpdateScore();
                        UpdateCar();
                    }
                    break;
                }
            case ST_COUNTDOWN: {
                    // Same catch-up as START, but it leads to DEMO instead of RUN.
                    if (mycarTrans.position.z >= cameraTrans.position.z + cameraSet.normalDistance) {
                        state = ST_DEMO;
                    } else {
                        ShowMyCar();
                    }
                    break;
                }
            case ST_DEMO: {
                    // DEMO only drives forward with the follow camera: no steering, traffic,
                    // pickups or scoring.
                    mycarTrans.position += _moveSpeed * Time.deltaTime * 0.6f;
                    camNormalFollow();
                    scene.UpdateGround();
                    break;
                }
            case ST_RESET: {
                    // The car is left where it stopped while the camera drives on; once the camera
                    // has passed it, the car is reset and START brings it up from behind.
                    if (mycarTrans.position.z <= cameraTrans.position.z) {
                        Reset();
                        state = ST_START;
                    } else {
                        camMoveForwardSelf();
                        UpdateCar();
                        scene.UpdateGround();	// 刷新地面
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Restores the original shaders so the car is not left translucent when the object goes away.
    /// </summary>
    void OnDestroy() {
        SetCarUnHiding();
        _instance = null;
    }

    //重力感应控制小车左右移动
    void UpdateMyCarByGravitySense() {
        if (Global.m_gamePause) {
            return;
        }
        // The tilt is scaled by deltaTime * 60; at 30 fps a tilt of 0.3 moves the car 0.3 * (1/30)
        // * 60 = 0.6 units this frame.
        float x = Input.acceleration.x * Time.deltaTime * 60;
        //Android 模拟器 左右加速度
        if (Input.GetKey(KeyCode.A)) {
            x = -0.2f;
        }
        if (Input.GetKey(KeyCode.D)) {
            x = 0.2f;
        }
        if (Mathf.Abs(x) >= 0.1f) {
            if (last_sense_time != 0 && Time.time - last_sense_time <= 0.1f &&
                Mathf.Abs(x - last_sense_x) >= 0.02f) {
                last_sense_time = Time.time;
                last_sense_x = x;
            }
        }
        acc_DirX = x;
        //按偏移区域校正
        float x1 = x;
        // Pulls the value 0.01 toward zero for the tilt animation only; the position uses the raw
        // x. For example 0.2 becomes 0.19, and values under 0.01 are left as they are.
        float n = 0.01f;
        if (Mathf.Abs(x1) >= n) {
            if (x1 > 0) {
                x1 -= n;
                if (x1 < 0) {
                    x1 = 0;
                }
            } else if (x1 <= 0) {
                x1 += n;
                if (x1 > 0) {
                    x1 = 0;
                }
            }
        }

        // Yaw aims at x1 * 10 degrees and roll at -x1 * 60, easing 10% of the way each frame; for
        // x1 = 0.19 that is 1.9 degrees of yaw and -11.4 of roll.
        float y = Mathf.LerpAngle(mycarTrans.eulerAngles.y, x1 * 10, 5.0f * 0.02f);
        float z = Mathf.LerpAngle(mycarTrans.eulerAngles.z, -x1 * 60, 5.0f * 0.02f);
        mycarTrans.localEulerAngles = new Vector3(mycarInitAngle.x, mycarInitAngle.y + y, z);
        mycarTrans.position += new Vector3(x, 0, 0);

        last_sense_time = Time.time;
        last_sense_x = x;

        Vector3 pos = mycarTrans.position;
        // The road edge is at x = ±8, so this is the distance left to the nearer edge.
        float distance2RoadBounds = 8f - (pos.x > 0 ?   pos.x :  -pos.x);
        //离路边只有2f的时候开始显示
        if (distance2RoadBounds <= 2) {
            // The warning runs from 0.2 at two units from the edge up to 1.2 at the edge itself.
            ui.ShowBlood(1.2f - distance2RoadBounds / 2f);
            if (distance2RoadBounds <= 0) {
                // Touching the edge counts as a crash, and the return skips the speed and nitro
                // updates for this frame.
                state = ST_AFTER_COLLIDE;
                speed_after_collide = 20f;
                return;
            }
        }
        switch (_curSpeedState) {
            case SPEED_STATE.NORMAL: {
                    // A band of one frame's acceleration around the base speed stops NORMAL from
                    // overshooting back and forth; inside it the speed snaps to the base.
                    if (_moveSpeed.z < baseCarSpeed.z - moveAcc.z * Time.deltaTime) {
                        moveSpeed += moveAcc * Time.deltaTime * 3;
                    } else if (_moveSpeed.z > baseCarSpeed.z + moveAcc.z * Time.deltaTime) {
                        moveSpeed -= moveAcc * Time.deltaTime * 3;
                    } else {
                        moveSpeed = baseCarSpeed;
                    }
                    break;
                }
            case SPEED_STATE.SPEED_UP: {
                    // The moveSpeed setter also clamps at maxSpeed; this branch stops accelerating
                    // once the cap is reached.
                    if (_moveSpeed.z >= maxSpeed) {
                        _moveSpeed.z = maxSpeed;
                    } else {
                        moveSpeed += moveAcc * Time.deltaTime;
                    }
                    break;
                }
            case SPEED_STATE.SLOW_DOWN: {
                    // Brakes at twice the acceleration until under the base speed, then snaps to
                    // it and returns to NORMAL.
                    if (_moveSpeed.z < baseCarSpeed.z) {
                        moveSpeed = baseCarSpeed;
                        curSpeedState = SPEED_STATE.NORMAL;
                    } else {
                        moveSpeed -= moveAcc * Time.deltaTime * 2;
                    }
                    break;
                }
            case SPEED_STATE.BRAKE: {
                    // Below 30% of the base speed, ResetSpeed is scheduled 3.5 s later to go back
                    // to NORMAL.
                    if (_moveSpeed.z < baseCarSpeed.z * 0.3) {
                        Invoke("ResetSpeed", 3.5f);
                    } else {
                        moveSpeed -= moveAcc * Time.deltaTime * 4;
                    }
                    break;
                }
        }
        //氮气条的增长
        if (_curSpeedState == SPEED_STATE.SPEED_UP) {
            curNitro -= 7f * Time.deltaTime;
        } else {
            curNitro += 3f * Time.deltaTime;
            GameUI.Instance.updateNitroBarState(curNitro > 10f);
        }
        if (curNitro > 100f) {
            curNitro = 100;
        } else if (curNitro < 0f) {
            curNitro = 0;
        }
        GameUI.Instance.updateNitroBarValue(curNitro);
    }

    /// <summary>
    /// A boost request is ignored during the countdown, demo, crash, game over and pause; a release
    /// always switches to SLOW_DOWN and normal exhaust.
    /// </summary>
    public void updateSpeedUpState(bool speedUp) {
        if (speedUp) {
            if (_curState == Game.ST_COUNTDOWN || _curState == Game.ST_DEMO) {
                return;
            }
            if (_curState == Game.ST_AFTER_COLLIDE || _curState == Game.ST_OVER) {
                return;
            }
            if (_curState == Game.ST_PAUSE) {
                return;
            }
            curSpeedState = SPEED_STATE.SPEED_UP;
            ShowCarGas(true);
        }
        else {
            curSpeedState = SPEED_STATE.SLOW_DOWN;
            ShowCarGas(false);
        }
    }


    /// <summary>
    /// 相机normal跟随小车移动
    /// </summary>
    void camNormalFollow() {
        // The camera sits height above and curCamDis behind the car. With followX, the lerp factor
        // deltaTime * 50 is about 1.67 at 30 fps, which Lerp clamps to 1, so the camera matches
        // the car's x.
        curCamDis = Mathf.Lerp(curCamDis, cameraSet.normalDistance, Time.deltaTime * cameraSet.followSpeed);
        cameraMove = mycarTrans.position;
        if (cameraSet.followX) {
            cameraMove.x = Mathf.Lerp(cameraTrans.position.x, cameraMove.x, Time.deltaTime * 50);
        } else {
            cameraMove.x = Mathf.Lerp(cameraTrans.position.x, 0, Time.deltaTime * cameraSet.followSpeed);
        }
        cameraMove.y += cameraSet.height;
        cameraMove.z -= curCamDis;
        cameraTrans.position = cameraMove;
        cameraTrans.eulerAngles = cameraSet.angle;
        mainCam.fieldOfView = Mathf.Lerp(mainCam.fieldOfView, cameraSet.normalFOV, Time.deltaTime);
    }
    /// <summary>
    /// 相机nitro跟随小车移动
    /// </summary>
    void camNitroFollow() {
        // Identical to camNormalFollow except that it eases toward the nitro distance and field of
        // view, so the view pulls back and widens while boosting.
        curCamDis = Mathf.Lerp(curCamDis, cameraSet.nitroDistance, Time.deltaTime * cameraSet.followSpeed);
        cameraMove = mycarTrans.position;
        if (cameraSet.followX) {
            cameraMove.x = Mathf.Lerp(cameraTrans.position.x, cameraMove.x, Time.deltaTime * 50);
        } else {
            cameraMove.x = Mathf.Lerp(cameraTrans.position.x, 0, Time.deltaTime * cameraSet.followSpeed);
        }
        cameraMove.y += cameraSet.height;
        cameraMove.z -= curCamDis;
        cameraTrans.position = cameraMove;
        cameraTrans.eulerAngles = cameraSet.angle;
        mainCam.fieldOfView = Mathf.Lerp(mainCam.fieldOfView, cameraSet.nitroFOV, Time.deltaTime);
        
    }
    /// <summary>
    /// 以速度方向前进
    /// </summary>
    void camMoveForwardSelf() {
        // Moves the camera forward at the car's speed without tracking the car's z, re-centring x
        // toward 0; START, COUNTDOWN and RESET use it so the car can approach from behind.
        cameraMove = cameraTrans.position;
        cameraMove.x = Mathf.Lerp(cameraMove.x, 0, Time.deltaTime * cameraSet.followSpeed);
        cameraMove.y = mycarTrans.position.y + cameraSet.height;
        cameraMove.z += _moveSpeed.z * Time.deltaTime * 0.6f;

        cameraTrans.position = cameraMove;
        cameraTrans.eulerAngles = cameraSet.angle;
        mainCam.fieldOfView = Mathf.Lerp(mainCam.fieldOfView, cameraSet.normalFOV, Time.deltaTime * cameraSet.followSpeed);
    }
    /// <summary>
    /// 开始游戏时小车慢慢出现
    /// </summary>
    void ShowMyCar() {
        // Adds 10 to the forward speed per frame until it reaches the base speed, writing
        // _moveSpeed directly past the setter, and moves the car 1.5 times faster than the camera
        // so it catches up.
        if (_moveSpeed.z < baseCarSpeed.z) {
            _moveSpeed.z += 10;
        }
        mycarTrans.position += _moveSpeed * Time.deltaTime * 0.6f * 1.5f;
        camMoveForwardSelf();
        scene.UpdateGround();	// 刷新地面
    }
    /// <summary>
    /// 矫正镜头X轴的偏差
    /// </summary>
    /// <param name="pos">Position.</param>
    void ReviseCameraX(Vector3 pos) {
        // Moves cameraMove.x by at most 0.06 per call toward pos.x; for example, a gap of 0.2
        // shrinks to 0.14 and a gap of 0.05 closes at once.
        float tmp = cameraMove.x - pos.x;
        if (tmp > 0.06f) {
            cameraMove.x -= 0.06f;
        } else if (tmp < -0.06f) {
            cameraMove.x += 0.06f;
        } else {
            cameraMove.x = pos.x;
        }
    }

    //复活
    public void Revival() {
        // Refills lives to the car's maximum and re-enters START, which halves the speed for the
        // catch-up.
        carLife = Global.CAR_LIFE[selectCar];
        state = ST_START;
    }

    /// <summary>
    /// 更新时间
    /// </summary>
    public void UpdateTime() {
        // ui.time is in whole milliseconds; UpdateCarSpeed reads it back to count seconds.
        gameTime += Time.deltaTime;
        ui.time = (int)(gameTime * 1000);
    }

    /// <summary>
    /// 检测是否碰撞到特殊道具
    /// </summary>
    public void DetectCollisionWithItems() {
        // Handles at most one pickup per frame and also disposes of items left behind the camera.
        if (scene.list_items.Count == 0) {
            return;
        }
        // 磁铁效果
        if (Global.isShowMagnet) {
            // With the magnet active, each coin within 30 units that is not already moving starts
            // flying to the car.
            List<Item> coins = scene.GetItem(Item.GOLD);
            Vector3 pos = mycarTrans.position;
            foreach (Item coin in coins) {
                if (!coin.isMoving && Vector3.Distance(pos, coin.transform.position) < 30) {
                    coin.MoveTo(mycarTrans);
                }
            }
        }
        Item item;
        // Walks backwards because items are removed from the list inside the loop.
        for (int i = scene.list_items.Count - 1; i >= 0; i--) {
            item = scene.list_items[i];
            if (item == null) {
                continue;
            }
            if (item.HitTest(mycarCollider.bounds)) {
                switch (item.Type) {
                    // GetCoin removes the coin from the list itself, so the shared removal below
                    // skips GOLD.
                    case Item.GOLD: {
                            GetCoin(item, true);
                            // Cancelling earlier tweens lets a quick second pickup restart the
                            // effect; the 0.5 s tween only hides it again afterwards.
                            Go.killAllTweensWithTarget(goldEffect);
                            goldEffect.time = 0;
                            goldEffect.Play();
                            goldEffect.gameObject.SetActive(true);
                            Go.to(goldEffect, 0.5f, new GoTweenConfig()).setOnCompleteHandler((x) => {
                                if (goldEffect != null) {
                                    goldEffect.gameObject.SetActive(false);
                                }
                            });
                            break;
                        }
                    case Item.MAGNET: {
                            last_magnetic_time = Time.time;
                            ui.ShowMagnet();
                            Go.killAllTweensWithTarget(toolEffect);
                            toolEffect.time = 0;
                            toolEffect.Play();
                            toolEffect.gameObject.SetActive(true);
                            Go.to(toolEffect, 0.5f, new GoTweenConfig()).setOnCompleteHandler((x) => {
                                if (toolEffect != null) {
                                    toolEffect.gameObject.SetActive(false);
                                }
                            });
                            break;
                        }
                    case Item.GOD: {
                            last_god_time = Time.time;
                            SetCarHiding();
                            ui.ShowGod();
                            Go.killAllTweensWithTarget(toolEffect);
                            toolEffect.gameObject.SetActive(true);
                            toolEffect.time = 0;
                            toolEffect.Play();
                            Go.to(toolEffect, 0.5f, new GoTweenConfig()).setOnCompleteHandler((x) => {
                                if (toolEffect != null) {
                                    toolEffect.gameObject.SetActive(false);
                                }
                            });
                            break;
                        }
                    case Item.LIFE: {
                            // The carLife setter caps this at the car's maximum, so extra lives at
                            // full health are lost.
                            carLife++;
                            break;
                        }
                    case Item.KILL: {
                            // A hazard has no effect during invulnerability, and it stays in the
                            // list after a hit.
                            if (!Global.isShowGod) {
                                state = ST_AFTER_COLLIDE;
                            }
                            break;
                        }
                }
                if (item.Type != Item.GOLD && item.Type != Item.KILL) {
                    item.Dispose();
                    scene.list_items.Remove(item);
                }
                // The coin sound plays for every pickup type, and the break limits the loop to one
                // pickup per frame.
                Facade.Instance.SendNotification(1, Global.AU_GAME.coins);
                break;
            }
            //从小车后面溜掉的道具
            if (item.transform.position.z <= (cameraTrans.position.z - 30)) {
                item.Dispose();
                scene.list_items.Remove(item);
            }
        }
    }

    /// <summary>
    /// Swaps every car material to the alpha shader with a white tint at 0.2 alpha, which makes the
    /// car translucent during invulnerability.
    /// </summary>
    public void SetCarHiding() {
        for (int i = mycarAllMaterials.Count - 1; i >= 0; i--) {
            if (mycarAllMaterials[i] != null) {
                mycarAllMaterials[i].shader = alphaColor_shader;
                mycarAllMaterials[i].SetColor("_TintColor", new Color(1, 1, 1, 0.2f));
            }
        }
    }

    /// <summary>
    /// Relies on both lists having been filled together in checkCarMaterial, so that index i
    /// restores the shader of material i.
    /// </summary>
    public void SetCarUnHiding() {
        for (int i = mycarAllMaterials.Count - 1; i >= 0; i--) {
            if (mycarAllMaterials[i] != null) {
                mycarAllMaterials[i].shader = mycarOriginShaders[i];
            }
        }
    }

    /// <summary>
    /// 矩形检测是否碰到其他车
    /// </summary>
    void UpdateDetectCollisionWithCars() {
        // Invulnerability skips the traffic check completely.
        if (Global.isShowGod) {
            return;
        }
        if (Car.HitTestWithActiveCars(mycarCollider)) {
            state = ST_AFTER_COLLIDE;
        }
    }

    /// <summary>
    /// Each overtaken car gives a flat 10 points plus a sound and a floating score label at that
    /// car's x.
    /// </summary>
    void CheckMyCarOvertake() {
        Transform overtakeCarTrans = Car.IsOvertake(mycar.transform);

        if (overtakeCarTrans != null) {
            Facade.Instance.SendNotification(1, Global.AU_GAME.passcar);
            ui.ShowAddScoreTxt(overtakeCarTrans.position.x);
            Global.m_score += 10;
            ui.score = (int)Global.m_score;
        }
    }

    void UpdateCarSpeed() {
        // If SPEED_UP_DELAY_TIME were 30, the increase applies during second 30, 60, 90 and so on,
        // up to SPEED_UP_NUM times; the flag stops it from repeating across the roughly 30 frames
        // of that second and is cleared in the following second.
        int seconds = ui.time / 1000;
        int multiple = seconds / Global.SPEED_UP_DELAY_TIME;
        if (multiple != 0 && seconds % Global.SPEED_UP_DELAY_TIME == 0) {
            if (multiple <= Global.SPEED_UP_NUM) {
                if (!isUpdateCarSpeed) {
                    baseCarSpeed.z += Global.SPEED_UP_ADD;
                    maxSpeed += Global.SPEED_UP_ADD;
                    ui.ShowSpeedUpSprite();
                    isUpdateCarSpeed = true;
                }
            } else {
                isUpdateCarSpeed = false;
            }
        } else {
            isUpdateCarSpeed = false;
        }
    }

    /// <summary>
    /// 更新总分
    /// </summary>
    void UpdateScore() {
        // Distance is speed times this frame's deltaTime, and the traffic cap grows by one car per
        // 300 units from 20; for example 3000 units gives 30, and 6000 or more is held at 40.
        float distance = Time.deltaTime * _moveSpeed.z;
        Global.m_distance += distance;
        Global.maxNpcCarNum = 20 + (int)(Global.m_distance * (1f / 300f));
        if (Global.maxNpcCarNum > 40) {
            Global.maxNpcCarNum = 40;
        }
        // Score grows with distance times the speed-based multiplier set in the moveSpeed setter.
        Global.m_score += Global.m_scoreMultiFactor * distance;
        ui.score = (int)Global.m_score;
    }

    void UpdateCar() {
        // Cars more than 30 units behind the camera are the ones cut off; the police car and new
        // traffic are updated only on every tenth frame.
        Car.UpdateActiveCars(cameraTrans.position.z - 30f);
        if (Time.frameCount % 10 == 0) {
            police.Active();
            NpcCar.GenerateNpcCars();
        }
    }

    //得到屏幕的物理坐标
    public Vector3 GetPhyWorldPoint() {
        // Returns Vector3.zero when the ray from the pointer hits nothing within 10000 units.
        Vector3 point = Vector3.zero;
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);

        RaycastHit hitInfo;
        if (Physics.Raycast(ray, out hitInfo, 10000)) {
            point = hitInfo.point;
        }
        return point;
    }
    /// <summary>
    /// 判断点是否在范围内,y为Z轴（因为是从home头顶看下来，所以使用y）
    /// </summary>
    /// <param name="_bounds"></param>
    /// <param name="_point"></param>
    /// <returns></returns>
    public bool IsPointInBounds(Bounds _bounds, Vector3 _point) {
        // Only x and z are compared; y is ignored, so the test is a top-down rectangle.
        bool result = false;
        Vector3 min = _bounds.min;
        Vector3 max = _bounds.max;

        if (_point.x >= min.x && _point.x <= max.x &&
            _point.z >= min.z && _point.z <= max.z) {
            result = true;
        }
        return result;
    }

    //根据世界坐标得到物理屏幕坐标
    private Vector3 GetScreenPoint(Vector3 worldPoint) {
        Vector3 screenPoint = Camera.main.WorldToScreenPoint(worldPoint);
        return screenPoint;
    }

    /// <summary>
    /// A new value with the same z returns early even if x or y changed. Otherwise z is clamped to
    /// 0..maxSpeed; above the start speed the multiplier is (speed - start) / step, rounded down
    /// and at least 1. For example, start 40, step 10 and speed 65 give 2. The setter goes through
    /// _instance, so FirstStart must have run.
    /// </summary>
    public static Vector3 moveSpeed {
        get { return _moveSpeed; }
        set {
            if (_moveSpeed.z == value.z) {
                return;
            }
            value.z = (value.z > maxSpeed) ? maxSpeed : ((value.z < 0) ? 0 : value.z);
            _moveSpeed = value;
            float speed = _moveSpeed.z;
            _instance.ui.speed = speed;
            float minSpeed = Global.START_CAR_SPEED.z;
            if (speed > minSpeed) {
                int times = (int)((speed - minSpeed) / Global.SCORE_MULTI_STEP[selectCar]);
                if (times < 1) {
                    times = 1;
                }
                if (times != Global.m_scoreMultiFactor) {
                    _instance.ui.scoreTimes = times;
                    Global.m_scoreMultiFactor = times;
                }
            }
        }
    }

    /// <summary>
    /// Lives live in the UI, and every write is clamped to 0..CAR_LIFE for the selected car.
    /// </summary>
    public int carLife {
        get { return ui.life; }
        set {
            value = (value > Global.CAR_LIFE[selectCar]) ? Global.CAR_LIFE[selectCar] : ((value < 0) ? 0 : value);
            ui.life = value;
        }
    }
    /// <summary>
    /// Adds 5 gold both to the on-screen counter and to the saved total, then reparents the coin to
    /// the camera before disposing of it and removing it from the list.
    /// </summary>
    private static void GetCoin(Item item, bool destroyFlag = true) {
        _instance.ui.gold += 5;
        LocalDB.gold = LocalDB.gold + 5;
        item.transform.parent = Camera.main.transform;
        item.Dispose();
        _instance.scene.list_items.Remove(item);
    }

    /// <summary>
    /// Falls back to the selected car's acceleration whenever the stored z is not positive.
    /// </summary>
    public Vector3 moveAcc {
        get {
            if (_moveAcc.z <= 0) {
                _moveAcc = Global.CAR_ACCS[selectCar];
            }
            return _moveAcc;
        }
        set {
            _moveAcc = value;
        }
    }

    void ResetSpeed() {
        curSpeedState = SPEED_STATE.NORMAL;
    }

    /// <summary>
    /// Write-only; an unchanged value does nothing, so the engine sound notification (3 for boost,
    /// 2 otherwise) is sent once per change.
    /// </summary>
    public SPEED_STATE curSpeedState {
        set {
            if (_curSpeedState == value) {
                return;
            }
            _curSpeedState = value;
            if (value == SPEED_STATE.SPEED_UP) {
                Facade.Instance.SendNotification(3, Global.AU_GAME.run);
            } else {
                Facade.Instance.SendNotification(2, Global.AU_GAME.run);
            }
        }
    }


    delegate void Callback();
    /// <summary>
    /// FirstStart schedules this every 30 s, starting 50 s in, to run the object pool's cleanup.
    /// </summary>
    void GC() {
        Debug.Log("CALL GC");
        IceEngine.Utils.SafeObjPool<GameObject>.GC();
    }

    /// <summary>
    /// Shows the nitro flame or the normal exhaust; one of the two is always active.
    /// </summary>
    void ShowCarGas(bool state) {
        nitroEffect.SetActive(state);
        stopNitroEffect.SetActive(!state);
    }

    /// <summary>
    /// Expects the car prefab to have children named Meshes and Gas, with Nos and ExhaustFire under
    /// Gas, and loads the CarEffect prefab from Resources; the spawn position and rotation come
    /// from the prefab itself.
    /// </summary>
    void LoadMyCar() {
        if (mycar != null) {
            Destroy(mycar);
        }
        selectCar = LocalDB.selectCar;
        maxSpeed = Global.MAX_CAR_SPEED[selectCar];
        mycar = Instantiate(myCarPrefabs[selectCar]);
        mycar.name = "mycar";
        mycarTrans = mycar.transform;
        // The collider on Meshes is the one used for the traffic and item hit tests.
        mycarCollider = mycarTrans.Find("Meshes").GetComponent<Collider>();
        mycarInitialPos = mycarTrans.position;
        mycarInitAngle = mycarTrans.localEulerAngles;
        mycarInitRotation = mycarTrans.rotation;
        cameraCarInitDistance = mycarInitialPos.z - cameraInitialPos.z;
        cameraInitOffset = new Vector3(cameraInitialPos.x, cameraInitialPos.y, -cameraCarInitDistance);
        cameraMove = Vector3.zero;

        Transform gasTrans = mycarTrans.Find("Gas");
        nitroEffect = gasTrans.Find("Nos").gameObject;
        stopNitroEffect = gasTrans.Find("ExhaustFire").gameObject;
        carEffects = Instantiate(Resources.Load<Transform>("Effects/CarEffect"));
        carEffects.parent = mycarTrans;
        carEffects.localPosition = mycarTrans.Find("Meshes").localPosition;
        carEffects.localEulerAngles = Vector3.zero;
        carEffects.localScale = Vector3.one;
        goldEffect = carEffects.Find("Gold").GetComponent<ParticleSystem>();
        goldEffect.gameObject.SetActive(false);
        toolEffect = carEffects.Find("Item").GetComponent<ParticleSystem>();
        toolEffect.gameObject.SetActive(false);

        // The lists are cleared before refilling so the indexes of materials and shaders stay in
        // step for the new car.
        mycarAllMaterials.Clear();
        mycarOriginShaders.Clear();
        // Both the Whells and the Wheels names are tried; checkCarMaterial returns at once for the
        // one that is not found.
        checkCarMaterial(mycarTrans.Find("Meshes"));
        checkCarMaterial(mycarTrans.Find("Whells"));
        checkCarMaterial(mycarTrans.Find("Wheels"));

        SetCarUnHiding();
    }

    /// <summary>
    /// Walks the hierarchy depth-first, children in reverse order. Renderer.material gives each
    /// renderer its own material instance, so the shader swaps affect only this car.
    /// </summary>
    void checkCarMaterial(Transform obj) {
        if (obj == null) {
            return;
        }
        Renderer render = obj.GetComponent<Renderer>();
        if (render != null) {
            Material material = render.material;
            mycarAllMaterials.Add(material);
            mycarOriginShaders.Add(material.shader);
        }
        for (int i = obj.childCount - 1; i >= 0; i--) {
            checkCarMaterial(obj.GetChild(i));
        }
    }

    public void InitGame() {
        // New-player tuning for item rate and car spacing stays until the first crash switches it
        // back in the state setter.
        if (LocalDB.newPlayerFirstEnter) {
            Global.maxNpcCarNum = 60;
            Global.GENERATE_ITEM_RATE = Global.NEW_PLAYER_GENERATE_ITEM_RATE;
            Global.NPC_CAR_SPACE = Global.NEW_PLAYER_NPC_CAR_SPACE;
        }
        baseCarSpeed = Global.START_CAR_SPEED;
        cameraMove = Vector3.zero;

        LoadMyCar();
        // The car starts at z 0 at its spawn x and y, and the camera starts at camStartZ, ahead of
        // it.
        Vector3 pos = mycarInitialPos;
        pos.z = 0;
        mycarTrans.position = pos;
        cameraMove = Vector3.zero;
        cameraMove.y = pos.y + cameraSet.height;
        cameraMove.z = camStartZ;
        cameraTrans.position = cameraMove;
        cameraTrans.eulerAngles = cameraSet.angle;
        ShowCarGas(false);
        curSpeedState = SPEED_STATE.NORMAL;
        ui.Reset(true);
        ui.StartGame();
        Global.m_gamePause = false;
        Global.maxNpcCarNum = 20;
        Global.m_score = 0;
        Global.m_distance = 0;

        scene.InitScene();

        // Set directly so a car change does not keep the previous car's acceleration.
        _moveAcc = Global.CAR_ACCS[selectCar];
        carLife = Global.CAR_LIFE[selectCar];

        // The countdown halves the base speed and lets the car drive in from behind the camera,
        // with the nitro bar starting full.
        StartCountDown();
        curNitro = 100;
        GameUI.Instance.updateNitroBarValue(curNitro);
    }

    /// <summary>
    /// Has to run before anything else touches the game: it caches the camera, UI and scene that
    /// Update and the static members use, looks up the shaders by name and starts the periodic pool
    /// cleanup.
    /// </summary>
    public void FirstStart() {
        _instance = this;
        curCamDis = cameraSet.normalDistance;
        cameraTrans = transform;
        mainCam = cameraTrans.GetComponent<Camera>();
        cameraInitialPos = cameraTrans.position;
        ui = GameUI.Instance;
        scene = GameScene.Instance;
        InvokeRepeating("GC", 50, 30);

        alphaColor_shader = Shader.Find("iPhone/AlphaBlend_Color");
        alpha_shader =  Shader.Find("iPhone/AlphaBlend");
        solid_shader = Shader.Find("iPhone/SolidTexture");

        police = new PoliceCar(policeCar);
        InitGame();
    }

    /// <summary>
    /// Also restores the car's shaders in case a reset left it translucent.
    /// </summary>
    public void StartCountDown() {
        state = ST_COUNTDOWN;
        SetCarUnHiding();
        Facade.Instance.SendNotification(0);
    }

    /// <summary>
    /// Tears down the scene and active traffic before rebuilding everything in InitGame; the play
    /// clock is cleared here only.
    /// </summary>
    public void RestartGame() {
        gameTime = 0.0f;
        Dispose();
        InitGame();
    }

    public void Dispose() {
        scene.DestroyGameScene();
        Car.ClearActiveCars();
    }
    /// <summary>
    /// 撞毁场景的重置
    /// </summary>
    public void Reset() {
        Global.m_gamePause = false;
        curSpeedState = SPEED_STATE.NORMAL;
        ui.Reset();
        ShowCarGas(false);
        SetCarUnHiding();
        Car.ClearActiveCars();
        scene.ClearRoadItem();

        Rigidbody rb = mycar.GetComponent<Rigidbody>();
        if (rb != null) {
            Destroy(rb);
        }
        mycarTrans.position = new Vector3(mycarInitialPos.x, mycarInitialPos.y, mycarTrans.position.z);
        mycarTrans.rotation = mycarInitRotation;
    }

    /// <summary>
    /// 复活后
    /// </summary>
    public void StartGame() {
        state = ST_RUN;
        ui.StartGame();
        Facade.Instance.SendNotification(4);
    }

    /// <summary>
    /// Grants one life, resets the car where it stopped and starts a new countdown.
    /// </summary>
    public void WatchAdResume() {
        carLife += 1;
        this.isWatchAdResume = true;
        Reset();
        StartCountDown();
    }

    /// <summary>
    /// Leaves ad mode by entering START, which halves the speed and drives the car up to the
    /// camera.
    /// </summary>
    public void WatchAdEnd() {
        this.isWatchAdResume = false;
        this.state = ST_START;
    }


    public int state {
        get { return _curState; }
        // The side effects below run before _curState changes, which lets the AFTER_COLLIDE case
        // see the previous state.
        set {
            switch (value) {
                case ST_RUN: {
                        cameraMove = Vector3.zero;
                        break;
                    }
                case ST_START:
                case ST_COUNTDOWN: {
                        // START, COUNTDOWN and RESET all run at half the base speed while the car
                        // and camera close up.
                        _moveSpeed = baseCarSpeed * 0.5f;
                        break;
                    }
                case ST_DEMO: {
                        _moveSpeed = baseCarSpeed;
                        cameraMove = Vector3.zero;
                        break;
                    }
                case ST_RESET: {
                        Global.m_gamePause = false;
                        _moveSpeed = baseCarSpeed * 0.5f;
                        break;
                    }
                case ST_OVER: {
                        Global.m_gamePause = false;
                        curSpeedState = SPEED_STATE.NORMAL;
                        _curState = -1;
                        Facade.Instance.SendNotification(19);
                        break;
                    }
                case ST_AFTER_COLLIDE: {
                        // Repeated hits while already crashing are ignored, so one crash costs
                        // exactly one life and plays the sound once.
                        if (_curState == ST_AFTER_COLLIDE) {
                            break;
                        }
                        Facade.Instance.SendNotification(1, Global.AU_GAME.collision);
                        speed_after_collide = 20;
                        scene.RemoveItemCollider();
                        _moveSpeed = baseCarSpeed * 0.5f;
                        carLife -= 1;
                        GameUI.Instance.showDieEffect();
                        //新手第一次时后将gen item
                        if (LocalDB.newPlayerFirstEnter) {
                            LocalDB.updateNewPlayerFirstEnter(false);
                            Global.maxNpcCarNum = 20;
                            Global.GENERATE_ITEM_RATE = Global.NORMAL_GENERATE_ITEM_RATE;
                            Global.NPC_CAR_SPACE = Global.NORMAL_NPC_CAR_SPACE;
                        }

                        break;
                    }
            }
            _curState = value;
        }
    }

    /// <summary>
    /// Called from Awake, so the banner shows as soon as the object loads.
    /// </summary>
    public void ShowBanner() {
        RiseSdk.Instance.ShowBanner(4);
    }
}
