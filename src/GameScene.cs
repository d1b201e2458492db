/*
 * Keeps the road and its items ahead of the player's car. Four road segments laid end to end
 * leapfrog forward once the camera passes them. Items spawn in 20-unit slots between 60 and 300
 * ahead, and magnet-pulled items are drawn toward their target. The whole list can be disarmed or
 * cleared, and Instance, list_items and nextItemZ are the state other code reads.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameScene : MonoBehaviour {
    public static readonly float[] LANES = { -6f, -2f, 2f, 6f };
    private const float ITEM_SLOT = 20f;
    private const float ITEM_NEAR = 60f;
    private const float ITEM_FAR = 300f;

    public static GameScene Instance;
    public Transform[] roads;
    public float roadLength = 100;
    public Item[] itemPrefabs;
    [HideInInspector]
    public List<Item> list_items = new List<Item>();
    private float nextItemZ = 0;

    void Awake() {
        Instance = this;
    }

    public void InitScene() {
        for (int i = 0; i < roads.Length; i++) {
            roads[i].position = new Vector3(0, 0, i * roadLength);
        }
    }

    // 镜头已经过的路段移到最前面
    public void UpdateGround() {
        float cameraZ = Camera.main.transform.position.z;
        foreach (Transform road in roads) {
            // A road whose far end is behind the camera moves ahead by all four lengths: with
            // length 100, the road at z 0 (spanning -50 to 50) jumps to z 400 once the camera
            // passes z 50.
            if (road.position.z + roadLength / 2 < cameraZ) {
                road.position += new Vector3(0, 0, roadLength * roads.Length);
            }
        }
    }

    public void GenerateAllItems() {
        float carZ = Game.Instance.mycarTrans.position.z;
        // Slots never start nearer than 60 ahead; with the car at 0 they run 60, 80 … 280, twelve
        // in all, and nextItemZ is left at 300 so later calls carry on from there.
        if (nextItemZ < carZ + ITEM_NEAR) {
            nextItemZ = carZ + ITEM_NEAR;
        }
        for (; nextItemZ < carZ + ITEM_FAR; nextItemZ += ITEM_SLOT) {
            if (Random.Range(0f, 1f) < Global.GENERATE_ITEM_RATE) {
                // 金币最多
                int type = Random.Range(0, 10) < 6 ? Item.GOLD : Random.Range(Item.MAGNET, Item.KILL + 1);
                Item item = Instantiate(System.Array.Find(itemPrefabs, prefab => prefab.Type == type));
                item.transform.position = new Vector3(LANES[Random.Range(0, LANES.Length)], 0.5f, nextItemZ);
                list_items.Add(item);
            }
        }
    }

    // 被磁铁吸引的金币飞向小车
    public void UpdateItems() {
        foreach (Item item in list_items) {
            if (item.isMoving) {
                Vector3 pos = item.transform.position;
                Vector3 to = item.target.position;
                // Each call halves the gap and snaps on once it is under 4: a gap of 20 goes to
                // 10, then 5, then 2.5, then onto the target.
                item.transform.position = Vector3.Distance(pos, to) < 4f ? to : pos + (to - pos) * 0.5f;
            }
        }
    }

    public List<Item> GetItem(int type) {
        return list_items.FindAll(item => item.Type == type);
    }

    public void RemoveItemCollider() {
        foreach (Item item in list_items) {
            // With its collider off, Item.HitTest returns false, so the item can no longer be hit.
            item.GetComponent<Collider>().enabled = false;
        }
    }

    public void ClearRoadItem() {
        foreach (Item item in list_items) {
            item.Dispose();
        }
        list_items.Clear();
        // Resetting makes the next GenerateAllItems start again at 60 ahead of the car.
        nextItemZ = 0;
    }

    public void DestroyGameScene() {
        ClearRoadItem();
    }
}
