/*
 * One short test for each of the plug-in's five jobs, then the rules and error paths they rest on.
 * The plug-in keeps its state in statics and Harmony patches are process-wide, so one fixture loads
 * the plug-in and wakes the shop once, in the order the game would; each test reads what that left
 * or works on objects of its own and puts back what it changes.
 */
using System.IO;
using System.Linq;
using CrackUVLight;
using Example;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

namespace Tests
{
    public sealed class InstalledGame
    {
        public readonly GameObject Prefab, UV, Plain;
        public readonly Sprite Authored, InstallIcon;
        public readonly ShopCatalog Specialty;
        public readonly ShopApp App;

        public InstalledGame()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/Solrilix.CrackUVLight.cfg", "[Store]\nPrice = 1500\n");
            Authored = Scene.Icon("Icon_UVLight");
            // The prefab has nothing to draw yet, so the render at install fails.
            Prefab = Scene.Flashlight("PF_Item_UVLight", true, Authored);
            NetworkClient.prefabs[1] = Prefab;
            UV = Scene.Flashlight("UV", true, null);
            Plain = Scene.Flashlight("Plain", false, null);
            // Specialty only through its toolbox item, and listed after a catalog that is not.
            Specialty = Scene.Catalog("Shop_Catalog_Tools", "Item_Toolbox_Tier1_Name");
            var basic = Scene.Catalog("Shop_Catalog_Tier1", "Item_Flashlight_Name");
            new GameObject("BepInEx_Manager").AddComponent<UVLightPlugin>();
            Scene.Wake<ShopStateManager>("_catalogs", basic, Specialty);
            App = Scene.Wake<ShopApp>("catalogs", basic, Specialty);
            InstallIcon = UVItems(Specialty).Single().icon;
        }

        public static ShopItemData[] UVItems(ShopCatalog catalog) => catalog.items.Where(i => i.name == "UV_Light").ToArray();
    }

    public sealed class UVLightTests : IClassFixture<InstalledGame>
    {
        private static readonly Vector3 ModelEuler = new Vector3(0f, 30f, -20f), CameraDirection = new Vector3(0.75f, 0.45f, -1f);
        private static readonly AccessTools.FieldRef<HeldItem, Sprite> Icon = AccessTools.FieldRefAccess<HeldItem, Sprite>("icon");
        private readonly InstalledGame _game;

        public UVLightTests(InstalledGame game)
        {
            _game = game;
        }

        [Fact]
        public void LoadUsesTheConfigFileAndItsDefaults()
        {
            var item = InstalledGame.UVItems(_game.Specialty).Single();
            Assert.Equal(1500, item.price);
            Assert.Equal(1, item.maxPurchases);
            Assert.True(item.resetDaily);
        }

        [Fact]
        public void InstallAppendsTheItemOnceThoughBothAwakesRun()
        {
            var item = _game.Specialty.items.Last();
            Assert.Equal(new[] { "Item_Toolbox_Tier1_Name", "UV_Light" }, _game.Specialty.items.Select(i => i.name));
            Assert.Equal("UV Light", item.itemName);
            Assert.Same(_game.Prefab, item.spawnPrefab);
            Assert.Empty(item.features);
        }

        [Fact]
        public void InstallTakesTheRegisteredPrefabFirstAndAddsNothingWithoutAUsableOne()
        {
            ShopItemData[] WakeShop()
            {
                var catalog = Scene.Catalog("Shop_Catalog_Tools", "Item_Toolbox_Tier1_Name");
                Scene.Wake<ShopApp>("catalogs", catalog);
                return InstalledGame.UVItems(catalog);
            }
            var bare = new GameObject("PF_Item_UVLight");
            try
            {
                NetworkClient.prefabs[1] = bare;
                Assert.Empty(WakeShop());
                UnityEngine.Object.Destroy(bare);
                NetworkClient.prefabs.Clear();
                Assert.Single(WakeShop());
                _game.Prefab.name = "PF_Item_Flashlight";
                Assert.Empty(WakeShop());
            }
            finally
            {
                _game.Prefab.name = "PF_Item_UVLight";
                NetworkClient.prefabs[1] = _game.Prefab;
            }
        }

        [Fact]
        public void RenameReachesThePrefabAndUVFlashlightsOnly()
        {
            var nameKey = AccessTools.FieldRefAccess<HeldItem, string>("itemNameKey");
            Assert.Equal("UV Light", nameKey(_game.Prefab.GetComponent<Flashlight>()));
            Assert.Equal("UV Light", nameKey(_game.UV.GetComponent<Flashlight>()));
            Assert.Equal("Item_Flashlight_Name", nameKey(_game.Plain.GetComponent<Flashlight>()));
        }

        [Fact]
        public void RenderKeysTheBackgroundAndLeavesNothingBehind()
        {
            var previous = new RenderTexture(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture.active = previous;
            var box = new GameObject("Box");
            Scene.Draw(box);

            var icon = StoreIconRenderer.Render(box, ModelEuler, CameraDirection);
            var pixels = icon.texture.GetPixels32();
            Assert.Equal("Icon_UVLight_3q", icon.name);
            Assert.Equal((512, 512), (icon.texture.width, icon.texture.height));
            Assert.All(new[] { 0, 511, 511 * 512, 512 * 512 - 1 }, corner => Assert.Equal(0, pixels[corner].a));
            Assert.Equal(new Color32(255, 255, 255, 255), pixels[256 * 512 + 256]);

            Assert.Null(StoreIconRenderer.Render(new GameObject("Empty"), ModelEuler, CameraDirection));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name.StartsWith("UVLightIcon"));
            Assert.Same(previous, RenderTexture.active);
        }

        [Fact]
        public void FailedRenderFallsBackAndUpdateRetriesWhenDue()
        {
            var item = InstalledGame.UVItems(_game.Specialty).Single();
            Assert.Same(_game.Authored, _game.InstallIcon);
            Scene.Draw(_game.Prefab);
            Engine.RunFrame(0.5f);
            Assert.Same(_game.Authored, item.icon);

            Engine.RunFrame(0.6f);
            Assert.Equal("Icon_UVLight_3q", item.icon.name);
            Assert.Same(item.icon, Icon(_game.UV.GetComponent<Flashlight>()));
            Assert.Same(item.icon, Icon(_game.Prefab.GetComponent<Flashlight>()));
            Assert.Contains(_game.App.Screen, shown => shown.icon == item.icon);
        }
    }
}
