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
        return log.ToString().Split('\n').Count(l => l.TrimEnd() == line);
    }

    Transform MyCar { get { return game.mycarTrans; } }

    Item PlaceItem(int type, float x, float dz) {
        Item item = Object.Instantiate(GameScene.Instance.itemPrefabs[type]);
        item.transform.position = new Vector3(x, 0.5f, MyCar.position.z + dz);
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
        Assert.Equal(91, Time.frameCount);
        Assert.Equal(1, Logged("notification 4"));
        Assert.False(ui.countdown.activeSelf);
    }

    [Fact]
    public void SteeringMovesAndLeansTheCarUntilTheEdge() {
        RunUntil(Game.ST_RUN);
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
        Input.SetKey(KeyCode.A, true);
        Frames(22);
        Assert.True(ui.blood.activeSelf && ui.bloodAlpha > 0);
        Assert.Equal(Game.ST_RUN, game.state);
        RunUntil(Game.ST_AFTER_COLLIDE, 20);
        Assert.Equal(2, ui.life);
        Input.SetKey(KeyCode.A, false);
        Frames(12);
        Assert.False(ui.blood.activeSelf);
    }

    [Fact]
    public void EscapePausesUntilResumed() {
        RunUntil(Game.ST_RUN);
        Input.SetKey(KeyCode.Escape, true);
        Frames(1);
        float z = MyCar.position.z;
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
        Assert.Equal(camera.z + camera.y / Math.Tan(15 * Math.PI / 180), point.z, 2);
        Bounds box = new Bounds(Vector3.zero, new Vector3(4, 1, 4));
        Assert.True(game.IsPointInBounds(box, new Vector3(1.9f, 9, -1.9f)));
        Assert.False(game.IsPointInBounds(box, new Vector3(1, 0, 2.1f)));
    }

    // The road and its items.

    [Fact]
    public void RoadGoesOnAndItemsComeAheadAndGoBehind() {
        Engine.Frame();
        Assert.Equal(Global.NEW_PLAYER_GENERATE_ITEM_RATE, Global.GENERATE_ITEM_RATE);
        Global.GENERATE_ITEM_RATE = 1;
        RunUntil(Game.ST_RUN);
        Frames(5);
        GameScene scene = GameScene.Instance;
        float[] slots = scene.list_items.Select(i => i.transform.position.z - MyCar.position.z).OrderBy(z => z).ToArray();
        Assert.Equal(12, slots.Length);
        Assert.InRange(slots[0], 55, 65);
        Assert.All(slots.Skip(1).Zip(slots), pair => Assert.Equal(20, pair.First - pair.Second, 3));
        Global.GENERATE_ITEM_RATE = 0;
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
        PlaceItem(Item.SHINE, 0, 0);
        Frames(1);
        Assert.True(Global.isShowMagnet && ui.magnetIcon.activeSelf);
        Item near = PlaceItem(Item.GOLD, 6, 25);
        Item far = PlaceItem(Item.GOLD, 6, 60);
        Frames(1);
        Assert.True(near.isMoving);
        Assert.False(far.isMoving);
        Frames(5);
        Assert.True(near == null);
        Assert.Equal(5, ui.gold);
        Frames(13 * 30 - 10);
        Assert.True(Global.isShowMagnet);
        Frames(5);
        Assert.False(Global.isShowMagnet || ui.magnetIcon.activeSelf);
    }

    [Fact]
    public void GodGhostsTheCarThroughCrashesForTenSeconds() {
        Race();
        PlaceItem(Item.WATCH, 0, 0);
        Frames(1);
        Material body = MyCar.Find("Meshes").GetComponent<Renderer>().material;
        Assert.Equal("iPhone/AlphaBlend_Color", body.shader.name);
        Assert.True(Global.isShowGod && ui.godIcon.activeSelf);
        PlaceCar(0, 3);
        PlaceItem(Item.KILL, 0, 6);
        Frames(7 * 30);
        Assert.Equal(Game.ST_RUN, game.state);
        Assert.Equal(3, ui.life);
        Frames(80);
        Assert.True(Global.isShowGod);
        Frames(30);
        Assert.False(Global.isShowGod || ui.godIcon.activeSelf);
        Assert.Equal("iPhone/SolidTexture", body.shader.name);
    }

    [Fact]
    public void ExtraLifeStopsAtTheCarsLives() {
        Race();
        PlaceItem(Item.UNGLASS, 0, 0);
        Frames(1);
        Assert.Equal(3, ui.life);
        game.carLife = 1;
        Item life = PlaceItem(Item.UNGLASS, 0, 0);
        Frames(1);
        Assert.Equal(2, ui.life);
        Assert.True(life == null);
    }

    [Fact]
    public void RoadBlockCrashesAndTheRoadIsClearedAfter() {
        Race();
        PlaceItem(Item.KILL, 0, 2);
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
}
