// Stand-in for the game engine's events (the engine cannot be had here): nothing adds listeners in code, so Invoke calls none.
using System;

namespace UnityEngine.Events
{
    // Listeners come from the editor, which is not here; a copy is a new event.
    [Serializable]
    public class UnityEvent
    {
        public void Invoke() { }
    }
}
