/*
 * Stand-in for Jotunn.Entities, written from the mod's calls: the console command a plug-in
 * derives from, the wrappers for a custom prefab or item, and the custom RPC. A CustomRPC keeps
 * every package sent (to whom, a copy read from its start) in Sent; Receive, the stand-in's own,
 * hands a package to the handler the mod registered for the server or the client side.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; }
    }

    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    public class CustomRPC
    {
        public string Name { get; }
        readonly CoroutineHandler _onServer, _onClient;

        // Each package sent: the peer it went to (0: every peer) and a copy read from its start.
        public readonly List<(long target, ZPackage package)> Sent = new List<(long, ZPackage)>();

        public CustomRPC(string name, CoroutineHandler onServer, CoroutineHandler onClient)
        {
            Name = name; _onServer = onServer; _onClient = onClient;
        }

        public void SendPackage(long target, ZPackage package) => Sent.Add((target, new ZPackage(package.GetArray())));

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers) SendPackage(peer.m_uid, package);
        }

        // The stand-in's own: runs the server or client handler on the package, to its end.
        public void Receive(long sender, ZPackage package, bool onServer)
        {
            IEnumerator run = (onServer ? _onServer : _onClient)?.Invoke(sender, package);
            while (run != null && run.MoveNext()) { }
        }
    }
}
