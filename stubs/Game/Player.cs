/*
 * Part of the stand-in game (Assembly-CSharp, namespace Constance). Holds the player (CConPlayer:
 * health, paint, walking, damage, death and respawn) and the main camera's follower.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Constance
{
    public class CConPlayer : MonoBehaviour
    {
        public float health = 5f;
        public float maxHealth = 5f;
        public int paint = 100;
        public int maxPaint = 100;

        private const float Speed = 6f;
        private const int PaintPerUse = 10;
        private bool _dying;
        private Rigidbody2D _body;
        private Collider2D _collider;

        /// <summary>The player the game systems hold, or null before boot.</summary>
        internal static CConPlayer Current
        {
            get { return CConSceneRegistry.Instance != null ? CConSceneRegistry.Instance.Get<CConPlayer>() : null; }
        }

        internal Rigidbody2D Body
        {
            get { if (_body == null) _body = GetComponent<Rigidbody2D>(); return _body; }
        }

        /// <summary>True when both colliders are on and their bounds overlap.</summary>
        internal bool Touches(Collider2D other)
        {
            if (_collider == null) _collider = GetComponent<Collider2D>();
            return _collider != null && other != null && _collider.enabled && other.enabled
                && _collider.bounds.Intersects(other.bounds);
        }

        private void Update()
        {
            float dir = 0f;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) dir -= 1f;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) dir += 1f;
            if (Body != null)
            {
                Vector2 v = Body.linearVelocity;
                v.x = dir * Speed;
                Body.linearVelocity = v;
            }
            if (Input.GetKeyDown(KeyCode.X)) paint = Math.Max(0, paint - PaintPerUse);
            CheckDeath();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float amount)
        {
            if (_dying) return;
            health = Math.Max(0f, health - amount);
            CheckDeath();
        }

        private void CheckDeath()
        {
            if (health > 0f || _dying) return;
            _dying = true;
            StartCoroutine(DieRoutine());
        }

        private IEnumerator DieRoutine()
        {
            for (int i = 0; i < 10; i++) yield return null;
            Respawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn()
        {
            health = maxHealth;
            _dying = false;
            CConRoom room = CConRoomManager.Instance != null ? CConRoomManager.Instance.currentRoom : null;
            if (room != null) room.PutAtEntrance(this);
        }
    }

    /// <summary>Keeps the camera over the player; its own z stays.</summary>
    public class CConCameraFollow : MonoBehaviour
    {
        private void LateUpdate()
        {
            CConPlayer player = CConPlayer.Current;
            if (player == null) return;
            Vector3 p = player.transform.position;
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }
    }
}
