// Stand-in for Netcode for GameObjects: network managers in one process (a host and its joiners)
// that deliver named messages to each other at once, the buffers those messages are written in, and
// the owner and ServerRpc stage of a NetworkBehaviour.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced = 4 }

    public class NetworkManager : MonoBehaviour
    {
        private static ulong nextClientId = 1;

        // The game's own manager; the host's part sets it.
        public static NetworkManager Singleton { get; set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool StartHost() => Start(true, 0);

        public bool StartClient() => Start(false, nextClientId++);

        private bool Start(bool server, ulong clientId)
        {
            IsServer = server;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
            return true;
        }

        public void Shutdown()
        {
            IsListening = false;
            IsServer = false;
            CustomMessagingManager = null;
        }
    }

    public class CustomMessagingManager : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        // Goes to the handler under that name on every other listening manager.
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            foreach (var other in UnityEngine.Object.FindObjectsOfType<NetworkManager>())
                if (other != manager && other.IsListening && other.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                    handler(manager.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }
    }

    // A string is written as its length, then two bytes a character; past its size the writer throws.
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        private int length;

        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];

        public void WriteValueSafe(string s)
        {
            if (length + 4 + 2 * s.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer.");
            BitConverter.TryWriteBytes(buffer.AsSpan(length), s.Length);
            length += 4 + Encoding.Unicode.GetBytes(s, 0, s.Length, buffer, length + 4);
        }

        internal byte[] ToArray() => buffer[..length];

        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        internal FastBufferReader(byte[] buffer) => this.buffer = buffer;

        public void ReadValueSafe(out string s)
        {
            int characters = BitConverter.ToInt32(buffer, position);
            s = Encoding.Unicode.GetString(buffer, position + 4, 2 * characters);
            position += 4 + 2 * characters;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        // A ServerRpc's body runs at the Server stage; the caller's own call is the send stage (None).
        public enum __RpcExecStage { None, Server, Client }

        public __RpcExecStage __rpc_exec_stage;

        // Set by the host's part for the player objects it spawns.
        public ulong OwnerClientId { get; set; }

        public bool IsOwner => NetworkManager.Singleton is { IsListening: true } network && network.LocalClientId == OwnerClientId;
    }
}
