/*
 * Declares a module-level marker attribute and an empty method tagged for load-time running, which
 * Plugin's reflection scan invokes.
 */
using System;

namespace SysaVex.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute { }
}
namespace __GEN
{
    class NetworkVariableSerializationHelper
    {
        [global::UnityEngine.RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization() { }
    }
}
