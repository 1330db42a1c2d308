/*
 * Hooks two game methods with Harmony postfixes. After GameNetworkManager.Start it registers a
 * hidden network prefab with Netcode, and after StartOfRound.Awake the host spawns an instance of
 * that prefab. The two steps share the static prefab field, so spawning does nothing until
 * registration has succeeded.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace InteriorMinimap
{
    /// <summary>
    /// Patches the game to register a network object during its startup. Any player
    /// who does not have this mod will then fail to load into a game session, which is
    /// exactly what a mod that must be run by every player needs.
    /// </summary>
    internal static class NetworkRequirement
    {
        private const string PrefabName = "InteriorMinimap.NetworkRequirement";
        private static GameObject prefab;

        public static void Apply(Harmony harmony)
        {
            // Both targets are checked before patching, so either both postfixes are applied or
            // neither.
            var register = AccessTools.Method(typeof(GameNetworkManager), "Start");
            var spawn = AccessTools.Method(typeof(StartOfRound), "Awake");
            if (register == null || spawn == null)
            {
                Plugin.Log.LogError("Não encontrei GameNetworkManager.Start ou StartOfRound.Awake para registrar o objeto de rede.");
                return;
            }

            harmony.Patch(register, postfix: new HarmonyMethod(typeof(NetworkRequirement).GetMethod("RegisterPrefab",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(NetworkRequirement).GetMethod("SpawnOnHost",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
        }

        private static void RegisterPrefab()
        {
            // Errors are logged and not rethrown, so the game's own Start continues.
            try
            {
                // Returns at once when a prefab already exists, so repeated Start calls register
                // it only once.
                if (prefab != null) return;

                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null)
                {
                    Plugin.Log.LogError("NetworkManager não encontrado; o objeto de rede não foi registrado.");
                    return;
                }

                var field = typeof(NetworkObject).GetField("GlobalObjectIdHash",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static);
                if (field == null)
                {
                    Plugin.Log.LogError("NetworkObject.GlobalObjectIdHash não encontrado; o objeto de rede não foi registrado.");
                    return;
                }

                prefab = new GameObject(PrefabName);
                prefab.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(prefab);

                NetworkObject networkObject = prefab.AddComponent<NetworkObject>();
                // Netcode matches prefabs between peers by GlobalObjectIdHash, so the id is
                // derived from the fixed name, and the same string gives the same value on every
                // machine.
                field.SetValue(networkObject, StableHash(PrefabName));
                manager.AddNetworkPrefab(prefab);

                Plugin.Log.LogInfo("Objeto de rede registrado: todos os jogadores precisam ter o mod.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Falha ao registrar o objeto de rede: " + ex);
            }
        }

        private static void SpawnOnHost()
        {
            try
            {
                NetworkManager manager = NetworkManager.Singleton;
                // Only the server spawns the object; clients receive it through Netcode.
                if (prefab == null || manager == null || !manager.IsServer) return;

                GameObject instance = Object.Instantiate(prefab);
                // The copy clears the hide flags it inherits from the prefab, and Spawn(false)
                // keeps it from being destroyed with the scene.
                instance.hideFlags = HideFlags.None;
                instance.GetComponent<NetworkObject>().Spawn(false);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Falha ao criar o objeto de rede: " + ex);
            }
        }

        private static uint StableHash(string text)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
            {
                // Each character's UTF-16 code is XORed in and the result multiplied, with
                // unchecked uint overflow wrapping modulo 2^32.
                hash = (hash ^ text[i]) * 16777619u;
            }
            return hash;
        }
    }
}
