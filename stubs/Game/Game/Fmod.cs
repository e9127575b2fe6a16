// Stand-in for FMOD's Unity integration (FMODUnity.RuntimeManager, FMOD.Studio.Bus): a bus looked up
// by path that keeps the volume it is given (the game has no audio here).
using System.Collections.Generic;

namespace FMOD.Studio
{
    public class Bus
    {
        internal float volume = 1f;
        public void setVolume(float v) { volume = v; }
        public void getVolume(out float v) { v = volume; }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        static readonly Dictionary<string, FMOD.Studio.Bus> buses = new Dictionary<string, FMOD.Studio.Bus>();
        // One bus per path, so a volume set once is read back later.
        public static FMOD.Studio.Bus GetBus(string path)
        {
            FMOD.Studio.Bus b;
            if (!buses.TryGetValue(path, out b)) buses[path] = b = new FMOD.Studio.Bus();
            return b;
        }
    }
}
