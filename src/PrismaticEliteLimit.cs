using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GALVARO.Plasma {
    /// <summary>
    /// Server-side rule of one living Prismatic per stage: the slot belongs to the body that claimed
    /// it while that body lives with the buff, and a spawn in progress holds it through a reservation.
    /// </summary>
    internal static class PrismaticEliteLimit {
        private static CharacterBody holder;
        private static bool reserved;

        private static bool HolderAlive() {
            return holder && holder.healthComponent && holder.healthComponent.alive && PrismaticElites.Buff && holder.HasBuff(PrismaticElites.Buff);
        }

        internal static bool CanSpawn() {
            return !HolderAlive() && !reserved;
        }

        internal static bool TryReserve() {
            if (!CanSpawn()) return false;
            reserved = true;
            return true;
        }

        internal static void EndReservation() {
            reserved = false;
        }

        /// <summary>
        /// Claiming again with the holder succeeds, so start and buff-gain calls agree.
        /// </summary>
        internal static bool Claim(CharacterBody body) {
            if (HolderAlive() && holder != body) return false;
            holder = body;
            return true;
        }

        /// <summary>
        /// Takes the aspect equipment first, so the inventory does not give the buff back.
        /// </summary>
        internal static void StripExtra(CharacterBody body) {
            if (body.inventory && PrismaticElites.Elite && body.inventory.currentEquipmentIndex == PrismaticElites.Elite.eliteEquipmentDef.equipmentIndex) body.inventory.SetEquipmentIndex(EquipmentIndex.None);
            while (body.HasBuff(PrismaticElites.Buff)) body.RemoveBuff(PrismaticElites.Buff);
        }
    }

    /// <summary>
    /// Heals its Prismatic body a share of full health each second on the server, and removes
    /// itself once the body has lost the buff or died.
    /// </summary>
    public sealed class PrismaticRegeneration : MonoBehaviour {
        internal const float HealthShare = .02f;
        private CharacterBody body;
        private float timer;

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate() {
            if (!NetworkServer.active) return;
            if (!body || !PrismaticElites.Buff || !body.HasBuff(PrismaticElites.Buff) || !body.healthComponent || !body.healthComponent.alive) {
                Destroy(this);
                return;
            }
            timer += Time.fixedDeltaTime;
            if (timer < 1f) return;
            timer -= 1f;
            body.healthComponent.Heal(body.healthComponent.fullHealth * HealthShare, default(ProcChainMask));
        }
    }
}
