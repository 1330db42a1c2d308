/*
 * Stand-in for the Unity engine's NavMesh (UnityEngine.AI), Input System keyboard
 * (UnityEngine.InputSystem) and Netcode (Unity.Netcode) so that the add-on runs without Unity.
 * The host hands the NavMesh its triangles, presses keys, and starts the network manager as host
 * or client; it can read which prefabs were added and which objects were spawned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public static class NavMesh
    {
        private static NavMeshTriangulation triangulation = new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };

        public static NavMeshTriangulation CalculateTriangulation() { return triangulation; }

        /// <summary>For the host: the baked mesh, three indices a triangle.</summary>
        public static void SetTriangulation(Vector3[] vertices, int[] indices)
        {
            triangulation = new NavMeshTriangulation { vertices = vertices, indices = indices };
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        internal KeyControl(bool pressed) { wasPressedThisFrame = pressed; }

        public bool wasPressedThisFrame { get; }
    }

    public class Keyboard
    {
        private HashSet<Key> pressed = new HashSet<Key>();
        private HashSet<Key> pending = new HashSet<Key>();

        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!Enum.IsDefined(typeof(Key), key)) throw new ArgumentException("Key " + (int)key + " is not a key of the keyboard.", "key");
                return new KeyControl(pressed.Contains(key));
            }
        }

        /// <summary>For the host: the key goes down in the next frame.</summary>
        public void Press(Key key) { pending.Add(key); }

        internal void NextFrame()
        {
            pressed = pending;
            pending = new HashSet<Key>();
        }
    }
}

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        /// <summary>For the host: what AddNetworkPrefab was given and what Spawn marked.</summary>
        public List<GameObject> Prefabs { get; } = new List<GameObject>();
        public List<NetworkObject> SpawnedObjects { get; } = new List<NetworkObject>();

        private void Awake() { Singleton = this; }

        public bool StartHost() { return IsServer = true; }

        public bool StartClient()
        {
            IsServer = false;
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab) { Prefabs.Add(prefab); }
    }

    public class NetworkObject : MonoBehaviour
    {
        // Peers match prefabs by this id; set through reflection.
        private uint GlobalObjectIdHash = 0;

        public uint PrefabIdHash { get { return GlobalObjectIdHash; } }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            manager.SpawnedObjects.Add(this);
        }
    }
}
