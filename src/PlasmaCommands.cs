/*
 * Spawns one Prismatic elite enemy near a living survivor, from the server console command or from
 * a local quick-spawn. Parse turns the arguments into a spawn-card address. SpawnNearby checks in
 * turn the server, the run, the body, the arguments, the elite content and the stage limit, then
 * loads and clones the card. It adds the elite equipment and boosts, reserves the limit slot and
 * asks the director for a placement 12–25 units away. The finally block ends the reservation,
 * destroys the clone and releases the load handle on every exit from the try.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace GALVARO.Plasma {
  internal static class PlasmaCommands {
    internal const string Usage = "plasma_spawn_prismatic [golem|lemurian|beetle] [count: 1]";

    /// <summary>
    /// A null enemy means golem and an unknown name returns false. A null amount means 1, and any
    /// numeric amount must equal 1, so "2" or "x" fails.
    /// </summary>
    internal static bool Parse(string enemy, string amount,
        out string path, out int count) {
      path = null;
      count = 1;
      switch ((enemy ?? "golem").ToLowerInvariant()) {
        case "golem": path = "RoR2/Base/Golem/cscGolem.asset"; break;
        case "lemurian": path = "RoR2/Base/Lemurian/cscLemurian.asset"; break;
        case "beetle": path = "RoR2/Base/Beetle/cscBeetle.asset"; break;
        default: return false;
      }
      return amount == null || int.TryParse(amount, out count) && count == 1;
    }

    [ConCommand(commandName = "plasma_spawn_prismatic", flags = ConVarFlags.SenderMustBeServer,
      helpText = PlasmaCommands.Usage)]
    private static void SpawnPrismatic(ConCommandArgs args) {
      // The sender may have no body; SpawnNearby reports that rather than throwing.
      SpawnNearby(args.TryGetSenderBody(), args.userArgs.ToArray(), message => args.Log(message));
    }

    internal static void QuickSpawn() {
      LocalUser user = LocalUserManager.GetFirstLocalUser();
      // Empty arguments give one golem.
      SpawnNearby(user?.cachedBody, new string[0], message => {
        Chat.AddMessage(message);
        Plugin.Log.LogInfo(message);
      });
    }

    internal static void SpawnNearby(CharacterBody body, string[] arguments, Action<string> report) {
      if (!NetworkServer.active) {
        report("Run this command as the host or in singleplayer.");
        return;
      }
      if (!Run.instance || !DirectorCore.instance) {
        report("Start a run first.");
        return;
      }
      if (!body || !body.healthComponent || !body.healthComponent.alive) {
        report("Your survivor must be alive to spawn an enemy nearby.");
        return;
      }
      string enemy = arguments.Length > 0 ? arguments[0] : null;
      string amount = arguments.Length > 1 ? arguments[1] : null;
      if (arguments.Length > 2 || !Parse(enemy, amount, out string path, out int count)) {
        report(Usage);
        return;
      }
      if (!PrismaticElites.Elite || !PrismaticElites.Elite.eliteEquipmentDef) {
        report("Prismatic elite content is not loaded.");
        return;
      }
      // This early check avoids loading the asset; TryReserve below is the check that claims the
      // slot.
      if (!PrismaticEliteLimit.CanSpawn()) {
        report("A Prismatic enemy is already alive on this stage.");
        return;
      }
      AsyncOperationHandle<CharacterSpawnCard> handle = Addressables.LoadAssetAsync<CharacterSpawnCard>(path);
      CharacterSpawnCard card = null;
      bool reserved = false;
      try {
        CharacterSpawnCard original = handle.WaitForCompletion();
        if (!original) {
          report("Enemy spawn card could not be loaded.");
          return;
        }
        // The loaded asset is cloned so the equipment and item edits never reach it; the clone is
        // destroyed in finally.
        card = UnityEngine.Object.Instantiate(original);
        card.name = "HRPrismaticTestSpawn";
        card.equipmentToGrant = new[] { PrismaticElites.Elite.eliteEquipmentDef };
        // Null original items count as none, and the boosts are appended after them.
        card.itemsToGrant = (original.itemsToGrant ?? new ItemCountPair[0]).Concat(new[] {
          new ItemCountPair { itemDef = RoR2Content.Items.BoostHp, count = 70, },
          new ItemCountPair { itemDef = RoR2Content.Items.BoostDamage, count = 20, },
        }).ToArray();
        if (!PrismaticEliteLimit.TryReserve()) {
          report("A Prismatic enemy is already alive on this stage.");
          return;
        }
        // Only a successful reservation is ended in finally.
        reserved = true;
        int spawned = 0;
        for (int i = 0; i < count; i++) {
          var placement = new DirectorPlacementRule {
            placementMode = DirectorPlacementRule.PlacementMode.Approximate,
            position = body.footPosition,
            minDistance = 12f,
            maxDistance = 25f,
          };
          var request = new DirectorSpawnRequest(card, placement, RoR2Application.rng) {
            teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true,
          };
          if (DirectorCore.instance.TrySpawnObject(request)) {
            spawned++;
          }
        }
        // A null enemy is reported as golem, matching Parse's default.
        report($"Spawned {spawned} Prismatic {enemy ?? "golem"} (requested {count}).");
        if (spawned < count) {
          report("Could not find enough nearby spawn positions. Move to open ground and try again.");
        }
      } catch (Exception e) {
        report($"Prismatic spawn failed: {e.Message}");
        Plugin.Log.LogError(e);
      } finally {
        if (reserved) {
          PrismaticEliteLimit.EndReservation();
        }
        if (card) {
          UnityEngine.Object.Destroy(card);
        }
        if (handle.IsValid()) {
          Addressables.Release(handle);
        }
      }
    }
  }
}
