/*
 * Builds, under a fixed random seed, the bare scene the game code reads. It makes a HUD object
 * whose GameUI fields point at inactive children, a GameScene with four road boxes and one
 * template per item type, and a car effect registered as a resource. It then makes a camera
 * carrying Game, with its player cars, traffic, police car and weather objects. Templates sit
 * under an inactive Assets parent. The camera stays inactive until every Game field is filled, and
 * Build then switches it on and returns its Game.
 */
using UnityEngine;

// The placeholder scene that Unity would load: no art, only the objects and values the game reads.
public static class ExampleScene {
    public static Game Build(int seed) {
        Engine.Clear();
        // Seeding first makes every later Random draw repeat for the same seed; the tests pass 7.
        Random.InitState(seed);
        Transform assets = new GameObject("Assets").transform;
        // Templates hang under this inactive parent so they take no part in play, while clones
        // that Instantiate makes at the root are active.
        assets.gameObject.SetActive(false);

        GameObject uiObject = new GameObject("GameUI");
        GameUI ui = uiObject.AddComponent<GameUI>();
        ui.hud = Child(uiObject.transform, "Hud", false);
        ui.countdown = Child(uiObject.transform, "Countdown", false);
        ui.blood = Child(uiObject.transform, "Blood", false);
        ui.addScoreTxt = Child(uiObject.transform, "+10", false);
        ui.speedUpSprite = Child(uiObject.transform, "SpeedUp", false);
        ui.dieEffect = Child(uiObject.transform, "DieEffect", false);
        ui.magnetIcon = Child(uiObject.transform, "Magnet", false);
        ui.godIcon = Child(uiObject.transform, "God", false);

        GameScene scene = new GameObject("GameScene").AddComponent<GameScene>();
        scene.roads = new Transform[4];
        for (int i = 0; i < scene.roads.Length; i++) {
            scene.roads[i] = Child(null, "Road" + i, true).transform;
            // Each box is 16 wide, so it spans x from -8 to 8 around the four lanes, and its
            // centre 0.5 below gives the road a top face at y 0.
            AddBox(scene.roads[i].gameObject, new Vector3(0, -0.5f, 0), new Vector3(16, 1, scene.roadLength));
        }
        string[] itemNames = { "Gold", "Magnet", "God", "Life", "Block" };
        scene.itemPrefabs = new Item[itemNames.Length];
        // Array index, name and Type all follow the Item constants GOLD 0 to KILL 4, which
        // GameScene relies on when it looks up a template by type.
        for (int type = 0; type < itemNames.Length; type++) {
            GameObject prefab = Child(assets, itemNames[type], true);
            AddBox(prefab, Vector3.zero, Vector3.one);
            scene.itemPrefabs[type] = prefab.AddComponent<Item>();
            scene.itemPrefabs[type].Type = type;
        }

        Transform effects = Child(assets, "CarEffect", true).transform;
        Child(effects, "Gold", true).AddComponent<ParticleSystem>();
        Child(effects, "Item", true).AddComponent<ParticleSystem>();
        Resources.Add("Effects/CarEffect", effects);

        GameObject cameraObject = new GameObject("Main Camera");
        // Unity delays Awake of components added to an inactive object until the object is
        // activated, so Game starts only after all its fields below are set.
        cameraObject.SetActive(false);
        cameraObject.AddComponent<Camera>();
        Game game = cameraObject.AddComponent<Game>();
        game.cameraSet = new Game.CameraSet { angle = new Vector3(15, 0, 0) };
        game.myCarPrefabs = new[] { MyCar(assets, "Sedan"), MyCar(assets, "Coupe") };
        // Template 1, the Truck at speed 20, is the car the tests place by hand.
        game.npcCarPrefabs = new[] { NpcCar(assets, "Taxi", 40), NpcCar(assets, "Truck", 20), NpcCar(assets, "Bus", 30) };
        game.policeCar = Child(null, "PoliceCar", true).transform;
        game.policeCar.gameObject.AddComponent<AudioSource>();
        game.weather = new[] { Child(null, "Sunny", true).transform, Child(null, "Rain", true).transform, Child(null, "Snow", true).transform };
        cameraObject.SetActive(true);
        return game;
    }

    static GameObject Child(Transform parent, string name, bool active) {
        GameObject child = new GameObject(name);
        child.transform.parent = parent;
        child.SetActive(active);
        return child;
    }

    static void AddBox(GameObject target, Vector3 center, Vector3 size) {
        Collider box = target.AddComponent<Collider>();
        box.center = center;
        box.size = size;
    }

    static GameObject MyCar(Transform assets, string name) {
        GameObject car = Child(assets, name, true);
        GameObject meshes = Child(car.transform, "Meshes", true);
        // The box is 1.8 wide, 1.5 high and 4 long with its centre at 0.75, so its bottom rests on
        // the road top.
        AddBox(meshes, new Vector3(0, 0.75f, 0), new Vector3(1.8f, 1.5f, 4));
        meshes.AddComponent<Renderer>().material = new Material(Shader.Find("iPhone/SolidTexture"));
        Transform gas = Child(car.transform, "Gas", true).transform;
        // Nos starts hidden and ExhaustFire shown; the nitro test expects the two to swap when
        // boost turns on and off.
        Child(gas, "Nos", false);
        Child(gas, "ExhaustFire", true);
        Child(car.transform, "Wheels", true).AddComponent<Renderer>().material = new Material(Shader.Find("iPhone/SolidTexture"));
        return car;
    }

    static GameObject NpcCar(Transform assets, string name, float speed) {
        GameObject car = Child(assets, name, true);
        AddBox(car, new Vector3(0, 0.75f, 0), new Vector3(1.8f, 1.5f, 4));
        car.AddComponent<Car>().speed = speed;
        return car;
    }
}
