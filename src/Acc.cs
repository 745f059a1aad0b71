/*
 * Builds delegates that read a public instance property or call a public instance method on an
 * object whose type is known only at runtime. Each builder finds the member by name and compiles
 * an expression tree. The tree casts the untyped argument to the given type, calls the member and
 * converts the result to the requested type. If building or compiling the tree throws, the builder
 * returns a closure that invokes the member through reflection instead. Every builder returns null
 * when the type is null or the member is absent, so callers must null-check the delegate before
 * they invoke it.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace ConstanceDebug
{
    /// <summary>
    /// Compiles fast accessors for reflection-discovered members: expression trees are turned into
    /// IL once, so invoking them costs the same as a stub call instead of MethodInfo.Invoke.
    /// </summary>
    internal static class Acc
    {
        /// <summary>
        /// Only Prop's reflection fallback uses this. A null value becomes default(T), so a null
        /// read as int gives 0 and as bool gives false; any other type mismatch throws
        /// InvalidCastException.
        /// </summary>
        private static T Convert<T>(object v)
        {
            if (v == null)
                return default(T);
            // Unboxing a boxed enum straight to int would throw, so enum values go through
            // Convert.ToInt32 when T is int.
            if (typeof(T) == typeof(int) && v is Enum)
                return (T)(object)System.Convert.ToInt32(v);   // enum -> int, e.g. Rigidbody2D.bodyType
            return (T)v;
        }

        public static Func<object, T> Prop<T>(Type type, string name)
        {
            if (type == null)
                return null;
            PropertyInfo pi = null;
            // GetProperty throws AmbiguousMatchException when several public properties share the
            // name; that case is treated like a missing property.
            try { pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance); }
            catch { }
            // Write-only and indexer properties are rejected, because the delegate takes no
            // argument besides the instance.
            if (pi == null || !pi.CanRead || pi.GetIndexParameters().Length != 0)
                return null;
            try
            {
                var o = Expression.Parameter(typeof(object), "o");
                Expression body = Expression.Property(Expression.Convert(o, type), pi);
                // Prop<int> on an enum property compiles to a direct enum-to-int conversion here.
                // When no conversion exists, Expression.Convert throws inside this try and the
                // reflection fallback below is used instead.
                if (pi.PropertyType != typeof(T))
                    body = Expression.Convert(body, typeof(T));
                return Expression.Lambda<Func<object, T>>(body, o).Compile();
            }
            catch
            {
                var local = pi;
                // This slower path goes through PropertyInfo.GetValue and then Convert<T> on every
                // call.
                return o => Convert<T>(local.GetValue(o, null));
            }
        }

        /// <summary>method(int) -> R, e.g. CompositeCollider2D.GetPathPointCount(index).</summary>
        public static Func<object, int, R> Call1<R>(Type type, string name)
        {
            if (type == null)
                return null;
            MethodInfo m = null;
            // Matches only an overload taking exactly one int, so a two-argument GetPath is never
            // picked up here.
            try { m = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null); }
            catch { }
            if (m == null)
                return null;
            try
            {
                var o = Expression.Parameter(typeof(object), "o");
                var i = Expression.Parameter(typeof(int), "i");
                Expression body = Expression.Call(Expression.Convert(o, type), m, i);
                if (m.ReturnType != typeof(R))
                    body = Expression.Convert(body, typeof(R));
                return Expression.Lambda<Func<object, int, R>>(body, o, i).Compile();
            }
            catch
            {
                var mi = m;
                // The fallback casts the boxed return value directly, so R must equal the method's
                // real return type on this path.
                return (o, i) => (R)mi.Invoke(o, new object[] { i });
            }
        }

        /// <summary>int method(int, Vector2[]) - CompositeCollider2D.GetPath.</summary>
        public static Func<object, int, Vector2[], int> CallPath(Type type, string name)
        {
            if (type == null)
                return null;
            MethodInfo m = null;
            // Binds the overload that fills an array supplied by the caller and returns an int.
            try { m = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int), typeof(Vector2[]) }, null); }
            catch { }
            if (m == null)
                return null;
            try
            {
                var o = Expression.Parameter(typeof(object), "o");
                var i = Expression.Parameter(typeof(int), "i");
                var a = Expression.Parameter(typeof(Vector2[]), "a");
                Expression body = Expression.Call(Expression.Convert(o, type), m, i, a);
                if (m.ReturnType != typeof(int))
                    body = Expression.Convert(body, typeof(int));
                return Expression.Lambda<Func<object, int, Vector2[], int>>(body, o, i, a).Compile();
            }
            catch
            {
                var mi = m;
                // Convert.ToInt32 lets the fallback accept any numeric return type.
                return (o, i, a) => System.Convert.ToInt32(mi.Invoke(o, new object[] { i, a }));
            }
        }
    }
}
