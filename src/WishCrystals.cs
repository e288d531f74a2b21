/*
 * Registers three legendary Wish crystal items and provides a way to spawn one of each near a
 * player. AddContent loads the legendary tier, prepares the shared models, builds each item
 * definition through Create and adds the items to the content pack. The static item fields it
 * fills are later read by SpawnNearby. The console command and QuickSpawn both route to
 * SpawnNearby and differ only in where its status messages go.
 */
using System.Reflection;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace GALVARO.Plasma
{
    internal static class WishCrystals
    {
        internal static ItemDef Creation;
        internal static ItemDef Destruction;
        internal static ItemDef Order;

        internal static void AddContent(ContentPack pack)
        {
            var legendary = Addressables.LoadAssetAsync<ItemTierDef>("RoR2/Base/Common/Tier3Def.asset").WaitForCompletion();
            if (!legendary)
            {
                throw new System.InvalidOperationException("Legendary item tier could not load.");
            }

            // Must come before the Create calls, because each item's pickup model needs the shared
            // materials and template holder.
            WishCrystalModels.Initialize();
            // The second argument selects the mesh and runs 0, 1, 2 for Creation, Destruction and
            // Order.
            Creation = Create("Creation", 0, legendary, new[] { ItemTag.Healing, ItemTag.Utility }, "Increase maximum health and healing received.", "Increase <style=cIsHealing>maximum health</style> and <style=cIsHealing>healing received</style> by <style=cIsHealing>50%</style>. <style=cStack>Extra crystals grant 90% of the previous crystal's bonus, compounded.</style>");
            Destruction = Create("Destruction", 1, legendary, new[] { ItemTag.Damage }, "Increase damage and attack speed.", "Increase <style=cIsDamage>damage</style> by <style=cIsDamage>30%</style> and <style=cIsDamage>attack speed</style> by <style=cIsDamage>25%</style>. <style=cStack>Extra crystals grant 90% of the previous crystal's bonus, compounded.</style>");
            Order = Create("Order", 2, legendary, new[] { ItemTag.Utility, ItemTag.Damage }, "Reduce skill cooldowns and increase movement speed.", "Reduce <style=cIsUtility>skill cooldowns</style> by <style=cIsUtility>25%</style> and increase <style=cIsUtility>movement speed</style> by <style=cIsUtility>20%</style>. <style=cStack>Extra crystals grant 90% of the previous crystal's bonus, compounded.</style>");
            pack.itemDefs.Add(new[] { Creation, Destruction, Order });
        }

        private static ItemDef Create(string crystal, int index, ItemTierDef tier, ItemTag[] tags, string pickup, string description)
        {
            // For example, "Order" yields the token prefix HR_WISH_ORDER, which expands to
            // HR_WISH_ORDER_NAME, HR_WISH_ORDER_PICKUP and so on.
            var token = "HR_WISH_" + crystal.ToUpperInvariant();
            LanguageAPI.Add(token + "_NAME", crystal + " Wish Crystal");
            LanguageAPI.Add(token + "_PICKUP", pickup);
            LanguageAPI.Add(token + "_DESC", description);
            LanguageAPI.Add(token + "_LORE", string.Empty);
            var definition = ScriptableObject.CreateInstance<ItemDef>();
            definition.name = "HRWish" + crystal;
            definition.nameToken = token + "_NAME";
            definition.pickupToken = token + "_PICKUP";
            definition.descriptionToken = token + "_DESC";
            definition.loreToken = token + "_LORE";
            // The tier is written straight into a non-public field through reflection. If that
            // field does not exist, GetField returns null and SetValue throws.
            typeof(ItemDef).GetField("_itemTierDef", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(definition, tier);
            definition.hidden = false;
            definition.canRemove = true;
            definition.tags = tags;
            definition.pickupIconSprite = WishCrystalIcons.Create(crystal, tier);
            definition.pickupModelPrefab = WishCrystalModels.Create(crystal, index);
            return definition;
        }

        [ConCommand(commandName = "plasma_spawn_crystals", flags = ConVarFlags.SenderMustBeAdmin, helpText = "Spawn one of each Wish crystal nearby.")]
        private static void SpawnCommand(ConCommandArgs args)
        {
            // A missing sender body is passed through as null, and SpawnNearby reports that case.
            SpawnNearby(args.TryGetSenderBody(), message => args.Log(message));
        }

        internal static void QuickSpawn()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            // The null-conditional operator hands SpawnNearby a null body when no local user
            // exists, so that case is reported instead of throwing.
            SpawnNearby(user?.cachedBody, message =>
            {
                Chat.AddMessage(message);
                Plugin.Log.LogInfo(message);
            });
        }

        /// <summary>
        /// Only the server may create droplets. A body is needed as the spawn origin, and every
        /// crystal must already be registered and have a pickup index. Each check that fails
        /// reports a message and stops before anything spawns.
        /// </summary>
        internal static void SpawnNearby(CharacterBody body, System.Action<string> report)
        {
            if (!NetworkServer.active)
            {
                report("Run this command as the host or in singleplayer.");
                return;
            }

            if (!Run.instance || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                report("Start a run with a living survivor first.");
                return;
            }

            ItemDef[] definitions = { Creation, Destruction, Order };
            var indices = new PickupIndex[3];
            for (var index = 0; index < definitions.Length; index++)
            {
                // These fields stay null until AddContent has run.
                if (!definitions[index])
                {
                    report("Wish crystal content is not loaded.");
                    return;
                }

                indices[index] = PickupCatalog.FindPickupIndex(definitions[index].itemIndex);
                // A crystal has no valid pickup index until the pickup catalog includes its item.
                if (indices[index] == PickupIndex.none)
                {
                    report("Wish crystal pickups are not ready.");
                    return;
                }
            }

            var forward = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            forward.y = 0f;
            // Aiming nearly straight up or down leaves almost nothing after flattening, so the
            // body's facing is used instead.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = body.transform.forward;
            }
            // The flattening is repeated because the fallback facing may also tilt. If both
            // directions are vertical, Normalize leaves a zero vector.
            forward.y = 0f;
            forward.Normalize();
            // Crossing up with the flattened forward gives the horizontal direction to the right.
            var side = Vector3.Cross(Vector3.up, forward);
            for (var index = 0; index < indices.Length; index++)
            {
                PickupDropletController.CreatePickupDroplet(
                    indices[index],
                    body.corePosition + Vector3.up,
                    forward * 7f + side * (index - 1) * 3f + Vector3.up * 7f);
            }

            report("Spawned Creation, Destruction and Order Wish Crystals.");
        }
    }
}
