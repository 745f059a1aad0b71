/*
 * Stand-in for Unity's 2D-physics module assembly. The stand-in engine keeps the 2D physics types
 * in UnityEngine; these forwarders let a name like "UnityEngine.Rigidbody2D,
 * UnityEngine.Physics2DModule" resolve to them.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: TypeForwardedTo(typeof(Rigidbody2D))]
[assembly: TypeForwardedTo(typeof(RigidbodyType2D))]
[assembly: TypeForwardedTo(typeof(Collider2D))]
[assembly: TypeForwardedTo(typeof(BoxCollider2D))]
[assembly: TypeForwardedTo(typeof(CircleCollider2D))]
[assembly: TypeForwardedTo(typeof(Physics2D))]
