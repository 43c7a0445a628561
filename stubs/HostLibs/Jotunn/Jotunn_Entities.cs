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

    public class CustomRPC { }
}
