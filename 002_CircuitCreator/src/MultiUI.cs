using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Page « Multijoueur » du menu principal.</summary>
    public static class MultiUI
    {
        public static void Draw(Rect area)
        {
        }
    }
}
