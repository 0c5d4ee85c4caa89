// Stand-ins for Unity's UI text (UnityEngine.UI) and the standard assets' input (UnityStandardAssets.CrossPlatformInput):
// an axis holds what the keys or the touch controls last set it to.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
    }
}

namespace UnityStandardAssets.CrossPlatformInput
{
    public static class CrossPlatformInputManager
    {
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static float GetAxisRaw(string name) => axes.TryGetValue(name, out float value) ? value : 0f;
        public static void SetAxis(string name, float value) => axes[name] = value;
    }
}
