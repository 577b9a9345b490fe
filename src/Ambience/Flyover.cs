/*
 * Moves an aircraft forward at a fixed speed and spins its propellers. Once it crosses a given z
 * line in its direction of travel, it calls a strike every bombInterval until its bomb count runs
 * out. Init must run first; otherwise the lifetime deadline is zero and the first Update destroys
 * it.
 */
using UnityEngine;
using GALMETO.Audio;

namespace GALMETO.Ambience
{
    /// <summary>
    /// Rare aircraft flyover passing over the block. Usually pure spectacle, occasionally
    /// (flagged at spawn) it drops a strike on the block.
    /// </summary>
    public class Flyover : MonoBehaviour
    {
        [SerializeField] private Transform[] propellers;
        [SerializeField] private float speed = 45f;
        [SerializeField] private float lifetime = 14f;
        [SerializeField] private float bombInterval = 0.22f;
        [SerializeField] private float bombFallTime = 1.6f;

        private float _dropFrom;
        private int _bombs;
        private float _nextBomb;
        private float _dieAt;

        public void Init(float dropFromZ, int bombs)
        {
            _dropFrom = dropFromZ;
            _bombs = bombs;
            _dieAt = Time.time + lifetime;
        }

        private void Start()
        {
            if (SfxPlayer.Instance != null) SfxPlayer.Instance.AttachLoop(SfxId.TankEngine, transform, 1f, 30f, 350f).pitch = 1.8f;
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            transform.position += transform.forward * (speed * dt);
            foreach (var p in propellers) p.Rotate(transform.forward, 1500f * dt, Space.World);

            // Flying toward +z, the drop line is passed when z reaches it; flying the other way,
            // when z falls to it.
            var passed = Vector3.Dot(transform.forward, Vector3.forward) >= 0f ? transform.position.z >= _dropFrom : transform.position.z <= _dropFrom;
            // The next bomb time starts at zero, so the first bomb drops on the first frame past
            // the line.
            if (_bombs > 0 && passed && Time.time >= _nextBomb)
            {
                _bombs--;
                _nextBomb = Time.time + bombInterval;
                // leads the aircraft a little, like the drop catches up to it
                var target = transform.position + transform.forward * (speed * bombFallTime * 0.8f) + Random.insideUnitSphere.Flat() * 4f;
                if (BattlefieldDirector.Instance != null) BattlefieldDirector.Instance.Strike(target, bombFallTime, 1.5f, true);
            }
            if (Time.time >= _dieAt) Destroy(gameObject);
        }
    }
}
