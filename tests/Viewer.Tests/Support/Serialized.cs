// Test helper: sets/reads a private [SerializeField] (or any) field by name, as Unity's loader does; a Type target means a static field.
using System;
using System.Reflection;

namespace Viewer.Tests
{
    public static class Serialized
    {
        static FieldInfo Find(object target, string name)
        {
            // DeclaredOnly plus the base-type walk reaches private fields declared on base
            // classes.
            for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
                if (t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } f) return f;
            throw new MissingFieldException(name);
        }

        /// <summary>
        /// Static fields take a null instance.
        /// </summary>
        public static void Set(object target, string field, object value) => Find(target, field).SetValue(target is Type ? null : target, value);
        public static T Get<T>(object target, string field) => (T)Find(target, field).GetValue(target is Type ? null : target);
    }
}
