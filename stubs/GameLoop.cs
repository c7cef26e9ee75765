// Stand-in for the host's frame loop, which can't be had here: it advances time, runs the mod's
// update, steps coroutines and sends LateUpdate, and it can unload the scene.
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace StandIn
{
    public static class GameLoop
    {
        public static void Frame(MelonMod mod, float delta)
        {
            Time.unscaledDeltaTime = delta;
            Time.unscaledTime += delta;
            Time.frameCount++;
            mod.OnUpdate();
            MelonCoroutines.Step();
            foreach (var behaviour in Object.Live<Behaviour>().ToList())
                if (behaviour.enabled && !behaviour.Destroyed) behaviour.Message("LateUpdate");
        }

        public static void UnloadScene()
        {
            foreach (var gameObject in GameObject.Scene.ToList())
                if (gameObject.transform.parent == null) Object.Destroy(gameObject);
        }
    }
}
