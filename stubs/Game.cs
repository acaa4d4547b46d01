/*
 * Stand-in for the host game's own types: a plain stand-in, not the game, with only the fields and
 * methods that the plug-in, the example and the tests use. The shop's "screen" is the list of items
 * that ShopApp shows from its catalogs, each with the name, price and icon it was drawn with.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShopItemData : ScriptableObject
{
    public string itemName, tagline, footnote;
    public int price, shippingCents, maxPurchases;
    public GameObject spawnPrefab;
    public string[] features;
    public bool resetDaily;
    public Sprite icon;
}

public class ShopCatalog : ScriptableObject
{
    public string catalogName;
    public ShopItemData[] items;
}

public class HeldItem : MonoBehaviour
{
    private Sprite icon;
    private string itemNameKey;
}

public class Flashlight : HeldItem { }

public class UVLightSource : MonoBehaviour { }

public class ShopStateManager : MonoBehaviour
{
    private ShopCatalog[] _catalogs;

    private void Awake() { }
}

public class ShopApp : MonoBehaviour
{
    private ShopCatalog[] catalogs;
    public readonly List<(string name, int price, Sprite icon)> Screen = new List<(string, int, Sprite)>();

    private void Awake() => RefreshItemDisplay();

    private void RefreshItemDisplay()
    {
        Screen.Clear();
        foreach (var catalog in catalogs ?? new ShopCatalog[0])
        {
            foreach (var item in catalog.items ?? new ShopItemData[0]) Screen.Add((item.itemName, item.price, item.icon));
        }
    }
}
