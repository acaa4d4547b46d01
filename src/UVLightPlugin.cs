/*
 * Adds a purchasable UV Light item to the specialty shop catalog. Harmony patches on ShopApp.Awake
 * and ShopStateManager.Awake pass their catalog arrays to EnsureInstalled. It finds the catalog
 * and the UV flashlight prefab, renames UV flashlights once, builds the item once, and appends it
 * unless an item with the same asset name is already present. The icon is rendered right away when
 * possible. Otherwise Update retries once a second until success or the attempt limit, and a
 * success pushes the icon to the item, the flashlights and the shop screens. All state is static
 * and shared across every patched call.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrackUVLight
{
    [BepInPlugin(Guid, "UV Light", Version)]
    public sealed class UVLightPlugin : BaseUnityPlugin
    {
        public const string Guid = "Solrilix.CrackUVLight";
        public const string Version = "1.0.1";

        private const string ItemId = "UV_Light";
        private const string ItemName = "UV Light";
        private const string Tagline = "When regular light is just too bright.";
        private const string Footnote = "Do not eat";
        private const string SpecialtyCatalog = "Shop_Catalog_Tier4";
        private const string UVPrefabName = "PF_Item_UVLight";

        internal static UVLightPlugin Instance;
        /// <summary>
        /// Log stays null until Awake runs, so every use goes through a null-conditional call.
        /// </summary>
        internal static ManualLogSource Log;
        private static ConfigEntry<int> _price;
        private static ConfigEntry<int> _maxPurchases;
        private static ConfigEntry<bool> _resetDaily;
        private static ConfigEntry<bool> _verbose;
        /// <summary>
        /// The single item instance, either built by CreateItem or adopted by FindExisting, and
        /// reused for every catalog.
        /// </summary>
        private static ShopItemData _item;
        private static bool _renamed;

        private static GameObject _iconPrefab;
        private static Flashlight _iconFlashlight;

        /// <summary>
        /// Retry state for the icon render: set when the first render fails and cleared on success
        /// or after the limit. It is paced by unscaled time, so the time scale does not stall it.
        /// </summary>
        private static bool _pendingIconRender;
        private static int _iconAttempts;
        private static float _nextIconAttempt;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            _price = Config.Bind("Store", "Price", 2995, "Price in cents ($29.95).");
            _maxPurchases = Config.Bind("Store", "MaxPurchases", 1, "Purchases allowed per restock.");
            _resetDaily = Config.Bind("Store", "ResetDaily", true, "Restock the purchase limit each day.");
            _verbose = Config.Bind("Debug", "VerboseLogging", false, "Log catalog injection details.");
            // Patches are applied only after the config entries exist, because EnsureInstalled
            // returns early while _price is null.
            new Harmony(Guid).PatchAll();
            Logger.LogInfo("UV Light loaded.");
        }

        private void Update()
        {
            if (!_pendingIconRender || _iconPrefab == null || _iconFlashlight == null || Time.unscaledTime < _nextIconAttempt)
            {
                return;
            }

            // The post-increment lets attempts 0 through 4 render, five retries after the one in
            // CreateItem; the next due call gives up and keeps the icon CreateItem chose.
            if (_iconAttempts++ >= 5)
            {
                _pendingIconRender = false;
                Log?.LogWarning("[UVLight] couldn't render the 3/4 icon; keeping the authored one.");
                return;
            }

            // The next attempt is scheduled before rendering, so a failed render waits one second;
            // the angles match those in CreateItem.
            _nextIconAttempt = Time.unscaledTime + 1f;
            var icon = StoreIconRenderer.Render(_iconPrefab, new Vector3(0f, 30f, -20f), new Vector3(0.75f, 0.45f, -1f));
            if (icon != null)
            {
                AssignUVIcon(icon);
                _pendingIconRender = false;
            }
        }

        internal static void EnsureInstalled(ShopCatalog[] catalogs)
        {
            if (_price == null) return;
            var specialty = FindSpecialty(catalogs);
            if (specialty == null) { Verbose("[UVLight] Specialty catalog not loaded yet"); return; }
            // Both Awake patches, and any repeated Awake, reach this point, so an existing
            // UV_Light item stops a second append.
            if (FindExisting(specialty) != null) return;

            var uvPrefab = FindUVPrefab();
            if (uvPrefab == null) { Log?.LogError("[UVLight] could not find " + UVPrefabName + " in NetworkClient.prefabs or loaded objects"); return; }
            var prefabFlashlight = uvPrefab.GetComponent<Flashlight>();
            if (prefabFlashlight == null) { Log?.LogError("[UVLight] " + UVPrefabName + " has no Flashlight component"); return; }

            if (!_renamed) { RenameUVItems(prefabFlashlight); _renamed = true; }
            if (_item == null)
            {
                _item = CreateItem(uvPrefab, prefabFlashlight);
                if (_item == null) return;
            }

            // Array.Resize allocates a larger copy and updates only the local variable, so the
            // result is written back; a null list becomes a one-item array.
            var items = specialty.items ?? Array.Empty<ShopItemData>();
            Array.Resize(ref items, items.Length + 1);
            items[items.Length - 1] = _item;
            specialty.items = items;
            Log?.LogInfo("[UVLight] added UV Light to " + specialty.catalogName + " at $" + (_price.Value / 100f).ToString("0.00"));
        }

        /// <summary>
        /// Matches on the asset name, not the display name, and adopts the found item into _item so
        /// later calls reuse it.
        /// </summary>
        private static ShopItemData FindExisting(ShopCatalog specialty)
        {
            if (specialty.items == null) return null;
            for (int i = 0; i < specialty.items.Length; i++)
            {
                var item = specialty.items[i];
                if (item != null && item.name == ItemId) { _item = item; return item; }
            }
            return null;
        }

        /// <summary>
        /// The caller's array is searched first, then every loaded ShopCatalog, including ones not
        /// in the scene; the first match wins, and null means neither search found one.
        /// </summary>
        private static ShopCatalog FindSpecialty(ShopCatalog[] catalogs)
        {
            if (catalogs != null) for (int i = 0; i < catalogs.Length; i++) if (IsSpecialty(catalogs[i])) return catalogs[i];
            var all = Resources.FindObjectsOfTypeAll<ShopCatalog>();
            for (int i = 0; i < all.Length; i++) if (IsSpecialty(all[i])) return all[i];
            return null;
        }

        /// <summary>
        /// A catalog counts as the specialty one by its name or, failing that, by listing an item
        /// whose name key is Item_Toolbox_Tier1_Name.
        /// </summary>
        private static bool IsSpecialty(ShopCatalog catalog)
        {
            if (catalog == null) return false;
            if (catalog.catalogName == SpecialtyCatalog) return true;
            if (catalog.items == null) return false;
            for (int i = 0; i < catalog.items.Length; i++)
            {
                var item = catalog.items[i];
                if (item != null && item.itemName == "Item_Toolbox_Tier1_Name") return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers Mirror's registered spawnable prefabs, then any loaded GameObject of that name.
        /// </summary>
        private static GameObject FindUVPrefab()
        {
            foreach (var pair in NetworkClient.prefabs) if (pair.Value != null && pair.Value.name == UVPrefabName) return pair.Value;
            var all = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].name == UVPrefabName) return all[i];
            return null;
        }

        /// <summary>
        /// Config values are copied into the item only here, and the item is built once, so later
        /// config changes do not reach it.
        /// </summary>
        private static ShopItemData CreateItem(GameObject prefab, Flashlight flashlight)
        {
            var item = ScriptableObject.CreateInstance<ShopItemData>();
            item.name = ItemId;
            item.itemName = ItemName;
            item.tagline = Tagline;
            item.footnote = Footnote;
            item.price = _price.Value;
            item.shippingCents = 0;
            item.spawnPrefab = prefab;
            item.features = Array.Empty<string>();
            item.maxPurchases = _maxPurchases.Value;
            item.resetDaily = _resetDaily.Value;

            _iconPrefab = prefab;
            _iconFlashlight = flashlight;
            // The flashlight's current icon is read before rendering so it can serve as the
            // fallback.
            var flashlightIcon = AccessTools.FieldRefAccess<HeldItem, Sprite>("icon")(flashlight);
            var renderedIcon = StoreIconRenderer.Render(prefab, new Vector3(0f, 30f, -20f), new Vector3(0.75f, 0.45f, -1f));
            if (renderedIcon != null)
            {
                item.icon = renderedIcon;
                AccessTools.FieldRefAccess<HeldItem, Sprite>("icon")(flashlight) = renderedIcon;
                SetUVItemIcon(renderedIcon);
            }
            else
            {
                item.icon = flashlightIcon;
                // On failure the item shows the flashlight's icon for now, and Update retries from
                // one second later.
                _pendingIconRender = true;
                _nextIconAttempt = Time.unscaledTime + 1f;
            }
            // If the flashlight had no icon either, the first loaded sprite named Icon_UVLight is
            // used; the icon stays null when none exists.
            if (item.icon == null)
            {
                var icons = Resources.FindObjectsOfTypeAll<Sprite>();
                for (int i = 0; i < icons.Length; i++) if (icons[i] != null && icons[i].name == "Icon_UVLight") { item.icon = icons[i]; break; }
            }
            item.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return item;
        }

        /// <summary>
        /// Applies a late-rendered icon to every place CreateItem updates on success, then redraws
        /// shop screens that may already show the old icon.
        /// </summary>
        private static void AssignUVIcon(Sprite icon)
        {
            if (icon == null) return;
            if (_item != null) _item.icon = icon;
            if (_iconFlashlight != null)
            {
                AccessTools.FieldRefAccess<HeldItem, Sprite>("icon")(_iconFlashlight) = icon;
            }
            SetUVItemIcon(icon);
            RefreshShopIcons();
        }

        private static void RefreshShopIcons()
        {
            // The method is looked up by reflection; if ShopApp has no RefreshItemDisplay, nothing
            // is refreshed.
            var refresh = AccessTools.Method(typeof(ShopApp), "RefreshItemDisplay");
            if (refresh == null) return;
            var apps = UnityEngine.Object.FindObjectsByType<ShopApp>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < apps.Length; i++)
            {
                if (apps[i] == null) continue;
                // Each app is refreshed separately, so one that throws does not stop the rest; the
                // error is logged only with verbose logging on.
                try { refresh.Invoke(apps[i], null); }
                catch (Exception ex) { Verbose("[UVLight] shop icon refresh skipped: " + ex.Message); }
            }
        }

        private static void SetUVItemIcon(Sprite icon)
        {
            var iconField = AccessTools.FieldRefAccess<HeldItem, Sprite>("icon");
            var flashlights = UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < flashlights.Length; i++)
            {
                var flashlight = flashlights[i];
                // A flashlight counts as a UV one when it or any child, inactive ones included,
                // has a UVLightSource.
                if (flashlight == null || flashlight.GetComponentInChildren<UVLightSource>(true) == null) continue;
                iconField(flashlight) = icon;
            }
            Verbose("[UVLight] replaced UV flashlight store icon with a 3/4 render");
        }

        private static void RenameUVItems(Flashlight prefabFlashlight)
        {
            // Sets itemNameKey to the display name on the prefab and on each UV flashlight loaded
            // now; objects created later are not touched by this loop.
            var nameField = AccessTools.FieldRefAccess<HeldItem, string>("itemNameKey");
            nameField(prefabFlashlight) = ItemName;

            var flashlights = UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < flashlights.Length; i++)
            {
                var flashlight = flashlights[i];
                if (flashlight == null || flashlight.GetComponentInChildren<UVLightSource>(true) == null) continue;
                nameField(flashlight) = ItemName;
            }
            Verbose("[UVLight] renamed UV flashlight instances");
        }

        private static void Verbose(string message)
        {
            // Stays silent until the config is bound and whenever VerboseLogging is off.
            if (_verbose != null && _verbose.Value) Log?.LogInfo(message);
        }
    }

    /// <summary>
    /// As a prefix, this runs before ShopApp's own Awake body, so the item is already in the
    /// catalog when that body runs.
    /// </summary>
    [HarmonyPatch(typeof(ShopApp), "Awake")]
    internal static class ShopAppAwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(ShopApp __instance)
        {
            UVLightPlugin.EnsureInstalled(AccessTools.FieldRefAccess<ShopApp, ShopCatalog[]>("catalogs")(__instance));
        }
    }

    /// <summary>
    /// As a postfix, this reads _catalogs only after ShopStateManager's Awake has finished.
    /// </summary>
    [HarmonyPatch(typeof(ShopStateManager), "Awake")]
    internal static class ShopStateManagerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ShopStateManager __instance)
        {
            UVLightPlugin.EnsureInstalled(AccessTools.FieldRefAccess<ShopStateManager, ShopCatalog[]>("_catalogs")(__instance));
        }
    }
}
