/*
 * Tests the game end to end: each test builds the example scene with seed 7, advances the engine
 * frame by frame, and checks states, HUD values, Global and LocalDB fields, scene objects and
 * lines written to the console. Console output is captured per test so Logged can count
 * notifications and ad calls, and Dispose puts the console back. The tests share static singletons
 * and Global state, so the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using IceEngine.Patterns;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test lays out the example's scene and plays it frame by frame, as the example does.
public class GameTests : IDisposable {
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly Game game;
    readonly GameUI ui;

    public GameTests() {
        // This is set before Build so lines written while the scene is built, such as the banner
        // ad, are captured too.
        Console.SetOut(log);
        game = ExampleScene.Build(7);
        ui = GameUI.Instance;
    }

    public void Dispose() {
        Console.SetOut(console);
    }

    void Frames(int count) {
        for (int i = 0; i < count; i++) {
            Engine.Frame();
        }
    }

    // Into the race, with no items on the road unless a test puts them there.
    void Race() {
        Engine.Frame();
        // This is set only after the first frame, because the start frame sets the item rate
        // itself (the road test sees the new-player rate there), so an earlier zero would be
        // replaced.
        Global.GENERATE_ITEM_RATE = 0;
        RunUntil(Game.ST_RUN);
    }

    void RunUntil(int state, int maxFrames = 300) {
        for (int i = 0; i < maxFrames && game.state != state; i++) {
            Engine.Frame();
        }
        Assert.Equal(state, game.state);
    }

    int Logged(string line) {
        // Lines are compared whole after trimming trailing whitespace, which also drops a \r left
        // by Windows line ends.
        return log.ToString().Split('\n').Count(l => l.TrimEnd() == line);
    }

    Transform MyCar { get { return game.mycarTrans; } }

    Item PlaceItem(int type, float x, float dz) {
        Item item = Object.Instantiate(GameScene.Instance.itemPrefabs[type]);
        item.transform.position = new Vector3(x, 0.5f, MyCar.position.z + dz);
        // Listing the item makes the game treat it as if GameScene had spawned it.
        GameScene.Instance.list_items.Add(item);
        return item;
    }

    void PlaceCar(float x, float dz) {
        GameObject npc = Object.Instantiate(game.npcCarPrefabs[1]);
        npc.transform.position = new Vector3(x, 0, MyCar.position.z + dz);
        Car.activeCars.Add(npc.GetComponent<Car>());
    }

    // The start, the drive-in and the race, driving, pause, the pool's GC, the mouse on the road.

    [Fact]
    public void StartPlacesTheCarAndBeginsTheCountdown() {
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Equal(1, Logged("ad: banner 4"));
        Assert.Single(game.weather, w => w.gameObject.activeSelf);
        Engine.Frame();
        Assert.Equal("mycar", MyCar.gameObject.name);
        Assert.Equal(Game.ST_COUNTDOWN, game.state);
        Assert.Equal(1, Logged("notification 0"));
        Assert.Equal(100, GameScene.Instance.roads[1].position.z);
        Assert.Equal(3, ui.life);
        Assert.True(ui.hud.activeSelf && ui.countdown.activeSelf);
    }

    [Fact]
    public void CountdownDrivesInThenRaces() {
        RunUntil(Game.ST_DEMO);
        Assert.Equal(0, Logged("notification 4"));
        Assert.True(MyCar.position.z >= game.transform.position.z + game.cameraSet.normalDistance);
        RunUntil(Game.ST_RUN);
        Assert.Equal(Game.ST_RUN, game.state);
        // One start frame plus three one-second countdown ticks at 30 frames per second gives
        // frame 91.
        Assert.Equal(91, Time.frameCount);
        Assert.Equal(1, Logged("notification 4"));
        Assert.False(ui.countdown.activeSelf);
    }

    [Fact]
    public void SteeringMovesAndLeansTheCarUntilTheEdge() {
        RunUntil(Game.ST_RUN);
        // Tilt steers right; holding A then steers left, leaning the car to a positive z angle
        // while the camera follows in x.
        Input.acceleration = new Vector3(0.2f, 0, 0);
        Frames(5);
        Input.acceleration = Vector3.zero;
        Assert.True(MyCar.position.x > 0.5f);
        Input.SetKey(KeyCode.A, true);
        Frames(20);
        Input.SetKey(KeyCode.A, false);
        Assert.True(MyCar.position.x < -1f);
        Assert.True(MyCar.localEulerAngles.z > 1f);
        Assert.True(game.transform.position.x < -1f);
        // Held longer, the car nears the road edge: the blood warning shows with its alpha while
        // the race goes on, and within 20 frames the edge costs a life.
        Input.SetKey(KeyCode.A, true);
        Frames(22);
        Assert.True(ui.blood.activeSelf && ui.bloodAlpha > 0);
        Assert.Equal(Game.ST_RUN, game.state);
        RunUntil(Game.ST_AFTER_COLLIDE, 20);
        Assert.Equal(2, ui.life);
        Input.SetKey(KeyCode.A, false);
        // The warning's 0.3 s tween lasts 9 frames, so 12 frames are enough to hide it.
        Frames(12);
        Assert.False(ui.blood.activeSelf);
    }

    [Fact]
    public void EscapePausesUntilResumed() {
        RunUntil(Game.ST_RUN);
        Input.SetKey(KeyCode.Escape, true);
        Frames(1);
        float z = MyCar.position.z;
        // Escape stays held for all these frames, yet the pause notification and pause ad are
        // counted once, and clearing the pause flag resumes play without a second notification.
        Frames(10);
        Assert.True(Global.m_gamePause);
        Assert.Equal(z, MyCar.position.z);
        Assert.Equal(1, Logged("notification 18"));
        Assert.Equal(1, Logged("ad: pause"));
        Global.m_gamePause = false;
        Frames(1);
        Assert.True(MyCar.position.z > z);
        Assert.Equal(1, Logged("notification 18"));
    }

    [Fact]
    public void PoolIsCollectedEveryThirtySecondsAfterFifty() {
        // Fifty seconds at 30 frames per second is 1500 frames with no collection; frame 1501
        // collects, and the next collection comes 900 frames later.
        Frames(50 * 30);
        Assert.Equal(0, Logged("CALL GC"));
        Frames(1);
        Assert.Equal(1, Logged("CALL GC"));
        Frames(30 * 30);
        Assert.Equal(2, Logged("CALL GC"));
    }

    [Fact]
    public void MouseFindsTheRoadPoint() {
        RunUntil(Game.ST_RUN);
        Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
        Vector3 point = game.GetPhyWorldPoint();
        Vector3 camera = game.transform.position;
        Assert.Equal(0, point.y, 3);
        // The camera looks down 15°, so the ray through the screen centre meets the road top at y
        // 0 a horizontal distance of height / tan 15° ahead, about 3.73 times the camera height.
        Assert.Equal(camera.z + camera.y / Math.Tan(15 * Math.PI / 180), point.z, 2);
        Bounds box = new Bounds(Vector3.zero, new Vector3(4, 1, 4));
        // The y of 9 is ignored: only x and z are checked against the 4 × 4 footprint, so z 2.1
        // lies outside its half-size of 2.
        Assert.True(game.IsPointInBounds(box, new Vector3(1.9f, 9, -1.9f)));
        Assert.False(game.IsPointInBounds(box, new Vector3(1, 0, 2.1f)));
    }

    // The road and its items.

    [Fact]
    public void RoadGoesOnAndItemsComeAheadAndGoBehind() {
        Engine.Frame();
        Assert.Equal(Global.NEW_PLAYER_GENERATE_ITEM_RATE, Global.GENERATE_ITEM_RATE);
        // A rate of 1 fills every slot from 60 to 280 ahead, twelve items in all.
        Global.GENERATE_ITEM_RATE = 1;
        RunUntil(Game.ST_RUN);
        Frames(5);
        GameScene scene = GameScene.Instance;
        float[] slots = scene.list_items.Select(i => i.transform.position.z - MyCar.position.z).OrderBy(z => z).ToArray();
        Assert.Equal(12, slots.Length);
        // The car has moved a little since the items spawned, so the nearest lies 55 to 65 ahead.
        Assert.InRange(slots[0], 55, 65);
        // Zip pairs each sorted offset with the one before it, so every gap must be 20.
        Assert.All(slots.Skip(1).Zip(slots), pair => Assert.Equal(20, pair.First - pair.Second, 3));
        Global.GENERATE_ITEM_RATE = 0;
        // After 20 s with no new items every passed item is gone, and the roads have leapfrogged,
        // leaving one under the car and one more than two lengths ahead.
        Frames(20 * 30);
        Assert.Empty(scene.list_items);
        Assert.Contains(scene.roads, r => Math.Abs(r.position.z - MyCar.position.z) <= scene.roadLength / 2);
        Assert.Contains(scene.roads, r => r.position.z > MyCar.position.z + 2 * scene.roadLength);
    }

    [Fact]
    public void CoinAddsGoldWithItsEffectAndSound() {
        Race();
        Item coin = PlaceItem(Item.GOLD, 0, 0);
        Frames(1);
        Assert.True(coin == null);
        // A coin is worth 5 gold, counted both on the HUD and in LocalDB.
        Assert.Equal(5, ui.gold);
        Assert.Equal(5, LocalDB.gold);
        Assert.Equal(1, Logged("notification 1 coins"));
        GameObject effect = MyCar.Find("CarEffect").Find("Gold").gameObject;
        Assert.True(effect.activeSelf);
        Frames(16);
        Assert.False(effect.activeSelf);
    }

    [Fact]
    public void MagnetPullsNearCoinsForThirteenSeconds() {
        Race();
        PlaceItem(Item.MAGNET, 0, 0);
        Frames(1);
        Assert.True(Global.isShowMagnet && ui.magnetIcon.activeSelf);
        // Both coins sit in lane 6; 25 ahead is within the magnet's pull and 60 ahead is not.
        Item near = PlaceItem(Item.GOLD, 6, 25);
        Item far = PlaceItem(Item.GOLD, 6, 60);
        Frames(1);
        Assert.True(near.isMoving);
        Assert.False(far.isMoving);
        Frames(5);
        Assert.True(near == null);
        Assert.Equal(5, ui.gold);
        // The pickup was 6 frames earlier, so the magnet is still on at frame 386 and off by 391,
        // matching a 13-second span of 390 frames.
        Frames(13 * 30 - 10);
        Assert.True(Global.isShowMagnet);
        Frames(5);
        Assert.False(Global.isShowMagnet || ui.magnetIcon.activeSelf);
    }

    [Fact]
    public void GodGhostsTheCarThroughCrashesForTenSeconds() {
        Race();
        PlaceItem(Item.GOD, 0, 0);
        Frames(1);
        Material body = MyCar.Find("Meshes").GetComponent<Renderer>().material;
        Assert.Equal("iPhone/AlphaBlend_Color", body.shader.name);
        Assert.True(Global.isShowGod && ui.godIcon.activeSelf);
        // A truck and a road block straight ahead would each cost a life without god.
        PlaceCar(0, 3);
        PlaceItem(Item.KILL, 0, 6);
        Frames(7 * 30);
        Assert.Equal(Game.ST_RUN, game.state);
        Assert.Equal(3, ui.life);
        // God is still on 291 frames after pickup and off by 321, with the solid shader back,
        // matching a ten-second span of 300 frames.
        Frames(80);
        Assert.True(Global.isShowGod);
        Frames(30);
        Assert.False(Global.isShowGod || ui.godIcon.activeSelf);
        Assert.Equal("iPhone/SolidTexture", body.shader.name);
    }

    [Fact]
    public void ExtraLifeStopsAtTheCarsLives() {
        Race();
        PlaceItem(Item.LIFE, 0, 0);
        Frames(1);
        Assert.Equal(3, ui.life);
        // With game.carLife lowered to 1, the item lifts the shown lives to 2, whereas full lives
        // stayed at 3.
        game.carLife = 1;
        Item life = PlaceItem(Item.LIFE, 0, 0);
        Frames(1);
        Assert.Equal(2, ui.life);
        Assert.True(life == null);
    }

    [Fact]
    public void RoadBlockCrashesAndTheRoadIsClearedAfter() {
        Race();
        PlaceItem(Item.KILL, 0, 2);
        // A coin off to the side is never collected: the crash disables every item's collider, and
        // the road is cleared before the next start.
        Item coin = PlaceItem(Item.GOLD, 6, 20);
        Frames(1);
        Assert.Equal(Game.ST_AFTER_COLLIDE, game.state);
        Assert.Equal(2, ui.life);
        Assert.All(GameScene.Instance.list_items, i => Assert.False(i.GetComponent<Collider>().enabled));
        RunUntil(Game.ST_START, 60);
        Assert.True(coin == null);
        Assert.Empty(GameScene.Instance.list_items);
        Assert.Equal(0, ui.gold);
    }

    // Traffic, crashes, game over and revival, the police car.

    [Fact]
    public void TrafficComesAheadInLanesAndGoesBehind() {
        Race();
        // This moves to just past a multiple of 10 frames; from frame 93 it advances 8 frames to
        // 101.
        Frames(10 - Time.frameCount % 10 + 1);
        float[] z = Car.activeCars.Select(c => c.transform.position.z).ToArray();
        Assert.Equal(20, z.Length);
        // Cars come in ascending z, the first at least 140 ahead and each later one a new-player
        // spacing further, every one in a lane.
        Assert.True(z[0] >= MyCar.position.z + 140);
        Assert.All(z.Skip(1).Zip(z), pair => Assert.Equal(Global.NEW_PLAYER_NPC_CAR_SPACE, pair.First - pair.Second, 3));
        Assert.All(Car.activeCars, c => Assert.Contains(c.transform.position.x, GameScene.LANES));
        // A large distance raises the traffic cap to 40 within ten frames.
        Global.m_distance = 30000;
        Frames(10);
        Assert.Equal(40, Global.maxNpcCarNum);
        Assert.Equal(40, Car.activeCars.Count);
        Frames(30 * 30);
        // After 30 s no car is left more than 30 behind the camera.
        Assert.All(Car.activeCars, c => Assert.True(c.transform.position.z >= game.transform.position.z - 30));
    }

    [Fact]
    public void OvertakingScoresTenOnce() {
        Race();
        // A truck at x 2 is beside the car's path, so it is passed, not hit, and the +10 text is
        // placed at its x.
        PlaceCar(2, 1);
        float score = Global.m_score;
        Frames(5);
        Assert.Equal(1, Logged("notification 1 passcar"));
        Assert.True(ui.addScoreTxt.activeSelf);
        Assert.Equal(2, ui.addScoreTxt.transform.localPosition.x);
        Assert.True(Global.m_score >= score + 10);
        Frames(20);
        // There is still one notification 20 frames later, since each car scores only once.
        Assert.Equal(1, Logged("notification 1 passcar"));
        Assert.False(ui.addScoreTxt.activeSelf);
    }

    [Fact]
    public void CrashCostsALifeThenTheCarDrivesInAgain() {
        Race();
        PlaceCar(0, 4);
        RunUntil(Game.ST_AFTER_COLLIDE, 5);
        Assert.Equal(1, Logged("notification 1 collision"));
        Assert.Equal(2, ui.life);
        Assert.True(ui.dieEffect.activeSelf);
        Assert.False(LocalDB.newPlayerFirstEnter);
        // The first crash ends the new-player settings, switching the item rate and traffic
        // spacing to their normal values.
        Assert.Equal(Global.NORMAL_GENERATE_ITEM_RATE, Global.GENERATE_ITEM_RATE);
        Assert.Equal(Global.NORMAL_NPC_CAR_SPACE, Global.NPC_CAR_SPACE);
        RunUntil(Game.ST_RESET, 5);
        float z = MyCar.position.z;
        RunUntil(Game.ST_START, 60);
        // From reset to the next start the car stays where it crashed while the camera reaches it
        // or goes past it.
        Assert.Equal(z, MyCar.position.z);
        Assert.True(game.transform.position.z >= z);
        Assert.False(ui.dieEffect.activeSelf);
        RunUntil(Game.ST_RUN, 60);
        Assert.All(Car.activeCars, c => Assert.True(c.transform.position.z > z + 100));
        // At x -8.5 with a truck alongside, the crash comes in one frame and takes a second life.
        MyCar.position = new Vector3(-8.5f, MyCar.position.y, MyCar.position.z);
        PlaceCar(-8.5f, 0);
        Frames(1);
        Assert.Equal(2, Logged("notification 1 collision"));
        Assert.Equal(1, ui.life);
    }

    [Fact]
    public void GameOverThenRevivalAdResumeAndRestart() {
        Race();
        game.carLife = 1;
        PlaceItem(Item.KILL, 0, 2);
        RunUntil(Game.ST_OVER, 10);
        Assert.Equal(1, Logged("notification 19"));
        // Revival restores three lives and goes straight back to racing; WatchAdResume gives one
        // life and a fresh countdown, which sends notification 4 again.
        game.Revival();
        Assert.Equal(3, ui.life);
        RunUntil(Game.ST_RUN, 60);
        game.carLife = 1;
        PlaceItem(Item.KILL, 0, 2);
        RunUntil(Game.ST_OVER, 10);
        game.WatchAdResume();
        Assert.Equal(1, ui.life);
        Assert.Equal(Game.ST_COUNTDOWN, game.state);
        RunUntil(Game.ST_RUN, 120);
        Assert.Equal(2, Logged("notification 4"));
        game.WatchAdEnd();
        Assert.False(game.isWatchAdResume);
        Assert.Equal(Game.ST_START, game.state);
        Transform old = MyCar;
        // Restart replaces the car with a new one at z 0 and zeroes score, distance and time.
        game.RestartGame();
        Assert.True(old == null);
        Assert.Equal(0, MyCar.position.z);
        Assert.Equal(0, Global.m_score + Global.m_distance + ui.time);
        Assert.Equal(3, ui.life);
        Assert.Equal(Game.ST_COUNTDOWN, game.state);
    }

    [Fact]
    public void PoliceChasesWithItsSiren() {
        Race();
        Frames(10 - Time.frameCount % 10 + 1);
        AudioSource siren = game.policeCar.GetComponent<AudioSource>();
        Assert.True(siren.isPlaying && !siren.mute);
        // The police car is expected 6.2 (written as 5 + 1.2) behind the player's car.
        Assert.Equal(5 + 1.2f, MyCar.position.z - game.policeCar.position.z, 2);
        // SoundOff mutes and unmutes the siren at once, with no frame in between.
        game.SoundOff = true;
        Assert.True(siren.mute);
        game.SoundOff = false;
        Assert.False(siren.mute);
    }

    // The HUD, speed-ups and nitro.

    [Fact]
    public void HudShowsTheRaceAndScoreGrowsWithTheMultiplier() {
        Race();
        Frames(60);
        // Time is in milliseconds, so 60 frames at 30 per second is about 2000.
        Assert.InRange(ui.time, 1960, 2040);
        Assert.True(ui.score > 0);
        Assert.Equal((int)Global.m_score, ui.score);
        game.updateSpeedUpState(true);
        Frames(90);
        // Boost brings speed to 100 within 90 frames and the multiplier to 4, after which five
        // frames add 4 × 100 / 30 ≈ 13.33 to the score.
        Assert.Equal(100, ui.speed);
        Assert.Equal(4, ui.scoreTimes);
        float score = Global.m_score;
        Frames(5);
        Assert.Equal(score + 4 * 100 / 30f, Global.m_score, 2);
    }

    [Fact]
    public void SpeedRisesEveryTwentySecondsFiveTimes() {
        Race();
        while (ui.time < 20000) {
            Engine.Frame();
        }
        Frames(1);
        Assert.Equal(65, game.baseCarSpeed.z);
        // Twenty seconds in, base speed goes from 60 to 65 and top speed to 105, and the speed-up
        // sprite shows for 1.5 s, or 45 frames.
        Assert.Equal(105, Game.maxSpeed);
        Assert.True(ui.speedUpSprite.activeSelf);
        Frames(30);
        Assert.Equal(65, game.baseCarSpeed.z);
        Frames(20);
        Assert.False(ui.speedUpSprite.activeSelf);
        while (ui.time < 121000) {
            Engine.Frame();
        }
        // By 121 s base speed is 85, which is 60 plus five rises of 5; no rise comes at 120 s.
        Assert.Equal(85, game.baseCarSpeed.z);
        Assert.InRange(Game.moveSpeed.z, 84, 86);
    }

    [Fact]
    public void NitroBoostsUntilTheBarIsEmptyThenRefills() {
        Engine.Frame();
        GameObject nos = MyCar.Find("Gas").Find("Nos").gameObject;
        GameObject exhaust = MyCar.Find("Gas").Find("ExhaustFire").gameObject;
        game.updateSpeedUpState(true);
        // A boost asked for before the race is ignored.
        Assert.False(nos.activeSelf);
        RunUntil(Game.ST_RUN);
        game.updateSpeedUpState(true);
        Assert.True(nos.activeSelf && !exhaust.activeSelf);
        Assert.Equal(1, Logged("notification 3 run"));
        Frames(90);
        Assert.Equal(100, Game.moveSpeed.z);
        // At full boost the car runs 8 ahead of the camera and the field of view widens past 74.
        Assert.Equal(8, MyCar.position.z - game.transform.position.z, 1);
        Assert.True(game.GetComponent<Camera>().fieldOfView > 74);
        // The bar drains 7 per second, so three seconds leave 79 and twelve more empty it.
        Assert.Equal(100 - 7 * 3f, ui.nitroValue, 0);
        Frames(12 * 30);
        Assert.Equal(0, ui.nitroValue);
        game.updateSpeedUpState(false);
        Assert.True(exhaust.activeSelf && !nos.activeSelf);
        Assert.Equal(1, Logged("notification 2 run"));
        Frames(90);
        // After boost, speed falls back to 60 within 90 frames, and the bar becomes usable again
        // 15 frames later.
        Assert.Equal(60, Game.moveSpeed.z);
        Assert.False(ui.nitroUsable);
        Frames(15);
        Assert.True(ui.nitroUsable);
        PlaceItem(Item.KILL, 0, 2);
        Frames(1);
        // A boost asked for right after a crash is ignored.
        game.updateSpeedUpState(true);
        Assert.False(nos.activeSelf);
    }
}
