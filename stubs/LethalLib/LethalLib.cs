// Stand-in for LethalLib, the library that registers network prefabs and store items for plugins.
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An inactive, hidden object with a NetworkObject, registered as a network prefab.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            NetworkManager.AddNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        /// <summary>Puts the item into the store at the given price.</summary>
        public static void RegisterShopItem(Item shopItem, int price)
        {
            shopItem.creditsWorth = price;
            Terminal.buyableItemsList.Add(shopItem);
        }
    }
}
