// Stand-ins for the Unity attributes SysaVex puts on its classes and fields. The editor reads
// them; nothing here does, but RuntimeInitializeOnLoadMethod, which Plugin.Awake looks for.
using System;

namespace UnityEngine
{
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }

    public class DisallowMultipleComponent : Attribute
    {
    }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}
