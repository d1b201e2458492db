/*
 * Keeps the static list of NPC cars that NpcCar fills. UpdateActiveCars moves each car forward and
 * destroys those behind minZ, and OnDestroy takes a destroyed car out of the list that the
 * collision and overtake checks read.
 */
using System.Collections.Generic;
using UnityEngine;

public class Car : MonoBehaviour {
    public static List<Car> activeCars = new List<Car>();
    public float speed = 30;	// 低于玩家车速
    private bool overtaken = false;

    void OnDestroy() {
        activeCars.Remove(this);
    }

    public static bool HitTestWithActiveCars(Collider collider) {
        foreach (Car car in activeCars) {
            Collider box = car.GetComponent<Collider>();
            if (box.enabled && box.bounds.Intersects(collider.bounds)) {
                return true;
            }
        }
        return false;
    }

    // 刚被超过的车, 每辆只算一次
    public static Transform IsOvertake(Transform mycar) {
        foreach (Car car in activeCars) {
            // Gives at most one car per call, the first behind the player in list order; the flag
            // keeps that car from counting twice.
            if (!car.overtaken && car.transform.position.z < mycar.position.z) {
                car.overtaken = true;
                return car.transform;
            }
        }
        return null;
    }

    public static void UpdateActiveCars(float minZ) {
        // Runs backward, so a car that leaves the list through OnDestroy during the loop does not
        // shift the cars still to visit.
        for (int i = activeCars.Count - 1; i >= 0; i--) {
            Transform trans = activeCars[i].transform;
            trans.position += new Vector3(0, 0, activeCars[i].speed * Time.deltaTime * 0.6f);
            if (trans.position.z < minZ) {
                Destroy(trans.gameObject);
            }
        }
    }

    public static void ClearActiveCars() {
        for (int i = activeCars.Count - 1; i >= 0; i--) {
            Destroy(activeCars[i].gameObject);
        }
    }
}
