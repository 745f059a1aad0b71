/*
 * Stand-in for the Unity engine's Transform: the parent/child hierarchy and the position and
 * scale of each object, local (relative to the parent) and in the world. The stand-in has no
 * rotation, so a transform is a translation plus a scale, and the world values are found by
 * walking up the parents.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform ParentRaw;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localScale = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        public Transform parent
        {
            get { return ParentRaw; }
            set { SetParent(value, true); }
        }

        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index)
        {
            return Children[index];
        }

        /// <summary>True for the transform itself and for anything below the given one.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            if (ReferenceEquals(ancestor, null)) return false;
            for (Transform t = this; t != null; t = t.ParentRaw)
            {
                if (ReferenceEquals(t, ancestor)) return true;
            }
            return false;
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        /// <summary>
        /// Moves the transform under p (or to the top with null). With worldPositionStays the world
        /// position and scale are kept and the local ones recomputed; otherwise the local ones are kept.
        /// The object joins the scene of its new parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, ParentRaw)) return;
            if (p != null && p.IsChildOf(this))
            {
                World.Report("SetParent: " + name + " cannot become a child of itself or of its own child " + p.name + ".");
                return;
            }
            Vector3 worldPosition = position, worldScale = lossyScale;
            if (ParentRaw != null) ParentRaw.Children.Remove(this);
            ParentRaw = p;
            if (p != null)
            {
                p.Children.Add(this);
                gameObject.MoveToScene(p.gameObject.Scene);
            }
            if (worldPositionStays)
            {
                _localScale = p == null ? worldScale : Divide(worldScale, p.lossyScale);
                position = worldPosition;
            }
            if (gameObject.activeInHierarchy) World.AwakenTree(gameObject);
            else World.StopCoroutinesUnder(this);
        }

        /// <summary>World position: the parents' scales and positions applied to the local position.</summary>
        public Vector3 position
        {
            get { return ParentRaw == null ? localPosition : ParentRaw.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = ParentRaw == null ? value : Divide(value - ParentRaw.position, ParentRaw.lossyScale); }
        }

        /// <summary>World scale: the product of the local scales up the hierarchy.</summary>
        internal Vector3 lossyScale
        {
            get { return ParentRaw == null ? _localScale : Vector3.Scale(ParentRaw.lossyScale, _localScale); }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TranslateScale(localPosition, _localScale);
                return ParentRaw == null ? own : ParentRaw.localToWorldMatrix * own;
            }
        }

        /// <summary>Component-wise a / b; an axis scaled to 0 gives 0.</summary>
        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
        }
    }
}
