/*
 * Each Active call puts the police car 5 behind the player in z, at the player's height and
 * halfway to the player's x from where it was, and starts its siren if it isn't playing; soundOff
 * mutes the siren.
 */
using UnityEngine;

public class PoliceCar {
    private const float CHASE_DISTANCE = 5f;
    private Transform trans;
    private AudioSource siren;

    public PoliceCar(Transform trans) {
        this.trans = trans;
        siren = trans.GetComponent<AudioSource>();
    }

    public bool soundOff {
        get { return siren.mute; }
        set { siren.mute = value; }
    }

    // 紧跟在玩家车后面, 警笛长鸣
    public void Active() {
        Vector3 target = Game.Instance.mycarTrans.position;
        trans.position = new Vector3(Mathf.Lerp(trans.position.x, target.x, 0.5f), target.y, target.z - CHASE_DISTANCE);
        if (!siren.isPlaying) {
            siren.Play();
        }
    }
}
