// Stand-in for the host's COM helpers. There is no COM here: no application is ever running, so
// GetActiveObject fails as it does on Windows when the application is not started.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running instance of {progId}", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic Wrap(object target) => new ReflectionDynamicWrapper(target);

        public static dynamic AsDynamic(object target) => new ReflectionDynamicWrapper(target);

        /// <summary>Reads properties of a late-bound object through reflection.</summary>
        sealed class ReflectionDynamicWrapper : DynamicObject
        {
            readonly object target;

            public ReflectionDynamicWrapper(object target) => this.target = target;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }
        }
    }
}
