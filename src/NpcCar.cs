/*
 * Tops the active car list up to maxNpcCarNum, putting each new car in a random lane at whichever
 * z is farther: 150 ahead of the player, or NPC_CAR_SPACE past the last car added.
 */
using UnityEngine;

public static class NpcCar {
    private const float VIEW_DISTANCE = 150f;	// 镜头外

    public static void GenerateNpcCars() {
        Game game = Game.Instance;
        while (Car.activeCars.Count < Global.maxNpcCarNum) {
            float z = game.mycarTrans.position.z + VIEW_DISTANCE;
            if (Car.activeCars.Count > 0) {
                // With the last car at 160, a spacing of 40 and the player at 0, the new car goes
                // to 200, not 150.
                float next = Car.activeCars[Car.activeCars.Count - 1].transform.position.z + Global.NPC_CAR_SPACE;
                z = next > z ? next : z;
            }
            GameObject car = Object.Instantiate(game.npcCarPrefabs[Random.Range(0, game.npcCarPrefabs.Length)]);
            car.transform.position = new Vector3(GameScene.LANES[Random.Range(0, GameScene.LANES.Length)], 0, z);
            Car.activeCars.Add(car.GetComponent<Car>());
        }
    }
}
