/*
 * Stand-in for REPOLib's item module: RegisterItem stages an item and keeps its prefab,
 * ItemsLoaded (which the game's StatsManager stand-in calls where REPOLib hooks the game) moves
 * staged items into the game's item dictionary, and SpawnItem instantiates an item's prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static List<Item> _itemsToRegister = new List<Item>();
        private static readonly List<Item> _registeredItems = new List<Item>();
        private static readonly Dictionary<Item, GameObject> _prefabs = new Dictionary<Item, GameObject>();

        public static IReadOnlyList<Item> RegisteredItems => _registeredItems;

        public static void RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes.item;
            _prefabs[item] = itemAttributes.gameObject;
            _itemsToRegister.Add(item);
        }

        internal static void ItemsLoaded(Dictionary<string, Item> itemDictionary)
        {
            foreach (Item item in _itemsToRegister)
            {
                itemDictionary[item.name] = item;
                if (!_registeredItems.Contains(item)) _registeredItems.Add(item);
            }
            _itemsToRegister.Clear();
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (item == null || !_prefabs.TryGetValue(item, out GameObject prefab) || prefab == null) return null;
            return Object.Instantiate(prefab, position, rotation);
        }

        /// <summary>Forgets every item, as a fresh game start would.</summary>
        public static void Clear()
        {
            _itemsToRegister.Clear();
            _registeredItems.Clear();
            _prefabs.Clear();
        }
    }
}
