using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Page « Partout dans le monde » du menu principal.</summary>
    public class WorldPicker
    {
        public void Update()
        {
        }

        public void Draw(Rect area, MainMenu menu)
        {
        }
    }
}
