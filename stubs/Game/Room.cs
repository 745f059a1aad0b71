/*
 * Part of the stand-in game (Assembly-CSharp, namespace Constance). Holds what a room scene is
 * made of: the room itself, its doors, the collider wrappers with the entity hitbox cast, the
 * damage dealt on overlap, and the crawler's patrol. There are no contacts: every check is an
 * overlap of collider bounds.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Constance
{
    public class CConRoom : MonoBehaviour
    {
        /// <summary>The child "Entrance", where the player is put on entering and on respawn.</summary>
        public Transform entrance;

        private void Start()
        {
            if (CConRoomManager.Instance != null) CConRoomManager.Instance.currentRoom = this;
            CConPlayer player = CConPlayer.Current;
            if (player != null) PutAtEntrance(player);
        }

        internal void PutAtEntrance(CConPlayer player)
        {
            if (entrance != null) player.transform.position = entrance.position;
            if (player.Body != null) player.Body.linearVelocity = Vector2.zero;
        }
    }

    /// <summary>A player entering the door's trigger changes to the target room, once per entry.</summary>
    public class CConDoor : MonoBehaviour
    {
        public string target;
        private bool _inside;

        private void Update()
        {
            CConPlayer player = CConPlayer.Current;
            bool inside = player != null && player.Touches(GetComponent<Collider2D>());
            if (inside && !_inside && CConRoomManager.Instance != null) CConRoomManager.Instance.ChangeRoom(target);
            _inside = inside;
        }
    }

    /// <summary>The game's wrapper of the collider on its object.</summary>
    public class CConCollider : MonoBehaviour
    {
        public Collider2D Collider
        {
            get { return GetComponent<Collider2D>(); }
        }

        /// <summary>True while the wrapper is on and its body, if any, is simulated.</summary>
        public bool IsSimulated
        {
            get
            {
                Rigidbody2D body = GetComponent<Rigidbody2D>();
                return enabled && (body == null || body.simulated);
            }
        }
    }

    public class CConEntityHitBox : CConCollider
    {
        /// <summary>
        /// Casts the hitbox once: counts the enabled colliders of other objects that overlap it,
        /// the player's only when hitPlayer is set and triggers only when hitTriggers is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ExecuteHitBoxCast(bool hitPlayer, bool hitTriggers)
        {
            Collider2D own = Collider;
            if (own == null) return 0;
            int hits = 0;
            foreach (Object o in Object.FindObjectsByType(typeof(Collider2D), FindObjectsSortMode.None))
            {
                Collider2D c = o as Collider2D;
                if (c == null || c.gameObject == gameObject || !c.enabled) continue;
                if (c.isTrigger && !hitTriggers) continue;
                if (!hitPlayer && c.GetComponent<CConPlayer>() != null) continue;
                if (own.bounds.Intersects(c.bounds)) hits++;
            }
            return hits;
        }
    }

    /// <summary>While enabled, 1 damage a second to a player overlapping the collider on its object.</summary>
    public class CConAttackOnCollision : MonoBehaviour
    {
        private const float DamagePerHit = 1f, Interval = 1f;
        private float _cooldown;

        private void Update()
        {
            if (_cooldown > 0f) _cooldown -= Time.deltaTime;
            if (!enabled || _cooldown > 0f) return;
            CConPlayer player = CConPlayer.Current;
            if (player == null || !player.Touches(GetComponent<Collider2D>())) return;
            player.TakeDamage(DamagePerHit);
            _cooldown = Interval;
        }
    }

    /// <summary>Walks slowly to and fro around where it started and casts its hitbox every 2 s.</summary>
    public class CConCrawler : MonoBehaviour
    {
        private const float Speed = 1f, Range = 1.5f, CastInterval = 2f;
        private float _home, _dir = 1f, _castTimer;

        private void Start()
        {
            _home = transform.position.x;
        }

        private void Update()
        {
            float x = transform.position.x;
            if (x > _home + Range) _dir = -1f;
            else if (x < _home - Range) _dir = 1f;
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (body != null) body.linearVelocity = new Vector2(_dir * Speed, 0f);
            _castTimer += Time.deltaTime;
            if (_castTimer < CastInterval) return;
            _castTimer -= CastInterval;
            CConEntityHitBox hitBox = GetComponent<CConEntityHitBox>();
            if (hitBox != null) hitBox.ExecuteHitBoxCast(true, false);
        }
    }
}
