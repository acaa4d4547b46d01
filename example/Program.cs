/*
 * Does the host's part and no more: sets up what the game holds before the plug-in loads, loads the
 * plug-in as BepInEx does, wakes the shop as the game does, runs a few seconds of frames, and prints
 * the shop screen and each flashlight's name key.
 */
using System;
using CrackUVLight;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            var prefab = Scene.Flashlight("PF_Item_UVLight", true, Scene.Icon("Icon_UVLight"));
            Scene.Draw(prefab);
            NetworkClient.prefabs[1] = prefab;
            Scene.Flashlight("UV flashlight", true, null);
            Scene.Flashlight("Flashlight", false, null);
            var specialty = Scene.Catalog("Shop_Catalog_Tier4", "Item_Toolbox_Tier1_Name", "Item_Crowbar_Name");
            var basic = Scene.Catalog("Shop_Catalog_Tier1", "Item_Flashlight_Name");

            new GameObject("BepInEx_Manager").AddComponent<UVLightPlugin>();
            Scene.Wake<ShopStateManager>("_catalogs", basic, specialty);
            var app = Scene.Wake<ShopApp>("catalogs", basic, specialty);
            for (int frame = 0; frame < 180; frame++) Engine.RunFrame(1f / 60f);

            Console.WriteLine("Shop screen:");
            foreach (var (name, price, icon) in app.Screen) Console.WriteLine("  " + name + "  " + price + "  " + (icon == null ? "-" : icon.name));
            Console.WriteLine("Flashlights:");
            foreach (var flashlight in UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Console.WriteLine("  " + flashlight.gameObject.name + ": " + AccessTools.FieldRefAccess<HeldItem, string>("itemNameKey")(flashlight));
            }
        }
    }

    /// <summary>The game's side of the scene, shared with the tests.</summary>
    public static class Scene
    {
        public static Sprite Icon(string name)
        {
            var icon = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            icon.name = name;
            return icon;
        }

        /// <summary>A flashlight; a UV one has its UVLightSource on a child, as the game's prefab does.</summary>
        public static GameObject Flashlight(string name, bool uv, Sprite icon)
        {
            var go = new GameObject(name);
            var flashlight = go.AddComponent<Flashlight>();
            AccessTools.FieldRefAccess<HeldItem, Sprite>("icon")(flashlight) = icon;
            AccessTools.FieldRefAccess<HeldItem, string>("itemNameKey")(flashlight) = "Item_Flashlight_Name";
            if (uv)
            {
                var lens = new GameObject("UVLens");
                lens.transform.SetParent(go.transform);
                lens.AddComponent<UVLightSource>();
            }
            return go;
        }

        /// <summary>Gives the object something to draw: a small box around it.</summary>
        public static void Draw(GameObject go) => go.AddComponent<Renderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.06f, 0.06f, 0.25f));

        public static ShopCatalog Catalog(string name, params string[] itemNames)
        {
            var catalog = ScriptableObject.CreateInstance<ShopCatalog>();
            catalog.catalogName = catalog.name = name;
            catalog.items = Array.ConvertAll(itemNames, itemName =>
            {
                var item = ScriptableObject.CreateInstance<ShopItemData>();
                item.name = item.itemName = itemName;
                item.price = 1000;
                return item;
            });
            return catalog;
        }

        /// <summary>A scene object whose catalogs are set while it is inactive, then activated, so its Awake runs with them.</summary>
        public static T Wake<T>(string catalogsField, params ShopCatalog[] catalogs) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            var component = go.AddComponent<T>();
            AccessTools.FieldRefAccess<T, ShopCatalog[]>(catalogsField)(component) = catalogs;
            go.SetActive(true);
            return component;
        }
    }
}
