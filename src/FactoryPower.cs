/*
 * Re-links each factory spraycoater to a power consumer after a factory is imported. It creates a
 * new consumer when the stored id is stale and sets the consumer's work and idle draw. Ratio
 * reports the consumerRatio of a consumer's network, clamped to 0–1.
 */
using HarmonyLib;
using UnityEngine;

namespace SprayFactory
{
    internal static class FactoryPower
    {
        internal static float Ratio(PowerSystem system, int consumerId)
        {
            // Invalid ids, freed consumers and consumers without a valid network all give 0.
            if (system == null || consumerId <= 0 || consumerId >= system.consumerPool.Length ||
                system.consumerPool[consumerId].id != consumerId) return 0f;
            int network = system.consumerPool[consumerId].networkId;
            return network > 0 && network < system.netPool.Length && system.netPool[network] != null ?
                Mathf.Clamp01((float)system.netPool[network].consumerRatio) : 0f;
        }

        internal static void Restore(PlanetFactory factory)
        {
            var traffic = factory.cargoTraffic;
            var system = factory.powerSystem;
            if (traffic == null || system == null) return;
            for (int cursor = 1; cursor < traffic.spraycoaterCursor; cursor++)
            {
                ref SpraycoaterComponent coater = ref traffic.spraycoaterPool[cursor];
                if (coater.id != cursor || !FactoryRuntime.IsFactory(factory, coater.entityId)) continue;
                int id = factory.entityPool[coater.entityId].powerConId;
                // A consumer is reused only if its slot is live and belongs to this entity;
                // otherwise a new one is created and its id stored on the entity.
                if (id <= 0 || id >= system.consumerPool.Length || system.consumerPool[id].id != id ||
                    system.consumerPool[id].entityId != coater.entityId)
                    id = factory.entityPool[coater.entityId].powerConId = system.NewConsumerComponent(coater.entityId,
                        Prototypes.WorkEnergyPerTick, Prototypes.IdleEnergyPerTick);
                coater.pcId = id;
                ref var consumer = ref system.consumerPool[id];
                consumer.workEnergyPerTick = Prototypes.WorkEnergyPerTick;
                consumer.idleEnergyPerTick = Prototypes.IdleEnergyPerTick;
                // The energy values are written even on reused consumers, so those take the
                // constants too.
                consumer.SetRequiredEnergy(false);
            }
        }
    }

    [HarmonyPatch(typeof(PlanetFactory), "Import")]
    internal static class RestoreFactoryPower
    {
        static void Postfix(PlanetFactory __instance) => FactoryPower.Restore(__instance);
    }
}
