/*
 * Builds delegates at runtime. A type is resolved from a metadata token, and each of its public
 * fields is filled with a delegate bound to a method whose token is derived from that field's
 * token. The module is cached once by the static constructor.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DelegateProxies
{
    internal class DelegateProxyResolver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static DelegateProxyResolver()
        {
            RuntimeProtection.Bootstrap.Initialize();
            module = typeof(DelegateProxyResolver).Assembly.ManifestModule;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResolveDelegateFields(int typemdt)
        {
            // Adding the fixed constant to the argument forms the token that ResolveType expects;
            // the resolved type is used both as the owner of the fields and as the delegate type.
            Type type = module.ResolveType(33554432 + typemdt);
            foreach (FieldInfo field in type.GetFields())
            {
                // The field's own token plus a fixed offset names the target method, so field and
                // method tokens must line up; the cast throws if that token resolves to a
                // constructor.
                MethodInfo methodInfo = (MethodInfo)module.ResolveMethod(field.MetadataToken + 100663296);
                field.SetValue(null, Delegate.CreateDelegate(type, methodInfo));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DelegateProxyResolver()
        {
            RuntimeProtection.Bootstrap.Initialize();
        }

        internal static Module module;

        internal delegate void ObjectHandler(object o);
    }
}
