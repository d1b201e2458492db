/*
 * A road item whose Type is one of the five constants below; it is hit-tested by its box and, once
 * given a target, pulled along by GameScene.UpdateItems.
 */
using UnityEngine;

public class Item : MonoBehaviour {
    public const int GOLD = 0;	// 金币
    public const int MAGNET = 1;	// 磁铁
    public const int GOD = 2;	// 金钟
    public const int LIFE = 3;	// 加命
    public const int KILL = 4;	// 路障

    public int Type;
    [HideInInspector]
    public bool isMoving = false;
    [HideInInspector]
    public Transform target;

    public bool HitTest(Bounds bounds) {
        Collider box = GetComponent<Collider>();
        // A disabled collider never hits.
        return box.enabled && box.bounds.Intersects(bounds);
    }

    public void MoveTo(Transform target) {
        this.target = target;
        isMoving = true;
    }

    public void Dispose() {
        Destroy(gameObject);
    }
}
