using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace GALVARO.Plasma.Tests
{
    public class SurvivorTests
    {
        /// <summary>
        /// Gives the type name of the state that the named machine currently holds, or null when
        /// that machine has no state, so tests can compare and record states as plain strings.
        /// </summary>
        static string State(CharacterBody body, string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state?.GetType().Name;
        /// <summary>
        /// Health missing from full, so a body spawned at full health reports the damage it has
        /// taken. It is not meaningful after Beetle has overwritten the health.
        /// </summary>
        static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;

        /// <summary>
        /// Spawns a beetle and overwrites its current health. A value of 1 makes any hit a kill,
        /// and 1000 leaves room for exact subtraction checks.
        /// </summary>
        static CharacterBody Beetle(Vector3 position, float health)
        {
            var beetle = Session.Spawn("beetle", position);
            beetle.healthComponent.health = health;
            return beetle;
        }

        [Fact]
        public void J1_ContentIsRegistered()
        {
            // Boot caches the first boot's console text, so this log is the same whichever test
            // happened to boot first.
            var log = Host.Boot();
            Assert.Contains("Plasma content setup completed", log);
            Assert.Contains("Plasma fit: height=2.47", log);
            // The backreference \1 makes the match pass only when the attached count equals the
            // calibrated count.
            Assert.Matches(@"Plasma item mounts: (\d+) attached to Plasma's rig; \1 calibrated from mesh bounds", log);
            var survivor = SurvivorCatalog.FindSurvivorDef("HRPlasma");
            Assert.NotNull(survivor);
            var body = BodyCatalog.FindBodyPrefab("HRPlasmaBody");
            Assert.Same(body, survivor.bodyPrefab);
            var skills = body.GetComponent<SkillLocator>();
            // The expected names are in slot order: primary, secondary, utility, special.
            Assert.Equal(new[] { "HRPlasmaPrimary", "HRPlasmaSecondary", "HRPlasmaUtility", "HRPlasmaSpecial" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillDef.name));
            foreach (var teaser in new[] { "HRAstralTeaser", "HRKidaTeaser" })
                Assert.NotNull(SurvivorCatalog.FindSurvivorDef(teaser)?.unlockableDef);
            var buffs = BuffCatalog.buffDefs.Select(b => b.name).ToArray();
            Assert.Contains("PlasmaOutput", buffs);
            Assert.Contains("PlasmaRelease", buffs);
            Assert.Contains(EliteCatalog.eliteDefs, e => e.name == "HRPrismaticElite");
            Assert.Contains(EquipmentCatalog.equipmentDefs, e => e.name == "HRPrismaticAspect");
            foreach (var item in new[] { "HRWishCreation", "HRWishDestruction", "HRWishOrder" })
                Assert.NotNull(ItemCatalog.FindItemDef(item));
            Assert.Same(body, MasterCatalog.FindMasterPrefab("HRPlasmaMonsterMaster").GetComponent<CharacterMaster>().bodyPrefab);
            foreach (var type in new[] { typeof(Discharge), typeof(FocusedDischarge), typeof(Flashstep), typeof(OutputRelease), typeof(PlasmaSpawnGate),
                typeof(PlasmaFallingSpawn), typeof(PlasmaLanding), typeof(PlasmaArrivalWeaponLock), typeof(PlasmaPodSeated) })
                Assert.Contains(type, EntityStateCatalog.stateTypes);
        }

        [Fact]
        public void J2_PrismaticStrikeHitsInFrontAndReachGrowsWithRelease()
        {
            Host.Run();
            var near = Session.Spawn("beetle", new Vector3(0, 0, 3));
            Session.Press("primary");
            Session.Wait(0.6f);
            // The expected hit is 2.4 × 12 (the base damage checked in J6) = 28.8. The range 28.1
            // to 28.81 allows for up to 0.7 less.
            Assert.InRange(Lost(near), 2.4f * 12 - 0.7f, 2.4f * 12 + 0.01f);

            var far = Session.Spawn("beetle", new Vector3(0, 0, 4.5f));
            Session.Press("primary");
            Session.Wait(0.6f);
            // A beetle at 4.5 units is outside the normal strike's reach and must take no damage
            // at all.
            Assert.Equal(0, Lost(far), 3);

            // Special starts Output Release. After 0.2 s the same far beetle is now within reach
            // and loses the full 28.8, because its earlier loss was zero.
            Session.Press("special");
            Session.Wait(0.2f);
            Session.Press("primary");
            Session.Wait(0.6f);
            Assert.InRange(Lost(far), 2.4f * 12 - 0.7f, 2.4f * 12 + 0.01f);
        }

        [Fact]
        public void J3_FocusedDischargePiercesTheLineAndRemovesTheOrb()
        {
            var player = Host.Run();
            // Three beetles stand on the aim line at 4, 8 and 12 units, each with 1000 health so
            // the pierce damage can be checked exactly.
            var beetles = new[] { 4f, 8f, 12f }.Select(z => Beetle(new Vector3(0, 0, z), 1000)).ToArray();
            Session.Press("secondary");
            Session.Wait(0.3f);
            var charging = EntityStateMachine.FindByCustomName(player.gameObject, "Weapon").state;
            Assert.IsType<FocusedDischarge>(charging);
            // Reads the private orb field through reflection. If that field is renamed, GetField
            // returns null and this line throws.
            var orb = (PlasmaChargeOrb)typeof(FocusedDischarge).GetField("orb", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(charging);
            // Unity's bool conversion on the orb is true while it exists and false once it has
            // been destroyed.
            Assert.True(orb);
            Assert.All(beetles, b => Assert.Equal(1000, b.healthComponent.health));
            // The total is 0.75 s after the press. Every beetle in the line should now be at 1000
            // − 8 × 12 = 904, and the orb should be gone.
            Session.Wait(0.45f);
            Assert.All(beetles, b => Assert.Equal(1000 - 8 * 12f, b.healthComponent.health, 3));
            Assert.False(orb);
        }

        [Fact]
        public void J4_FlashstepDashesAlongTheAimAndRestoresTheMotor()
        {
            var player = Host.Run();
            var motor = player.characterMotor;
            // The motor values are captured before the dash, to prove the dash puts them back.
            float gravity = motor.gravityScale, airControl = motor.airControl;
            var start = player.transform.position;
            Session.Aim(new Vector3(0, 0, 1));
            Session.Press("utility");
            Session.Wait(0.3f);
            var moved = player.transform.position - start;
            // With aim along +z, the dash should cover 7.3 to 8.5 units in 0.3 s, with no sideways
            // drift.
            Assert.InRange(moved.z, 7.3f, 8.5f);
            Assert.Equal(0, moved.x, 3);
            Assert.Equal(gravity, motor.gravityScale);
            Assert.Equal(airControl, motor.airControl);
        }

        [Fact]
        public void J5_AbilityKillsRaiseOutputUpToTheLevelCap()
        {
            var player = Host.Run();
            var output = player.GetComponent<OutputController>();
            Beetle(new Vector3(0, 0, 3), 1);
            Session.Press("primary");
            Session.Wait(0.6f);
            // A 1-health beetle killed by the primary gives one Output stack.
            Assert.Equal(1, player.GetBuffCount(Plugin.Output));

            Beetle(new Vector3(0, 0, 6), 1);
            Session.Press("secondary");
            Session.Wait(1);
            // A kill with the secondary adds 3 stacks, for a total of 4.
            Assert.Equal(1 + 3, player.GetBuffCount(Plugin.Output));

            var other = Beetle(new Vector3(0, 0, 6), 1);
            // Damage dealt directly, without a skill source, kills the beetle but must not add
            // Output. The 0.1 s wait lets the destroy complete.
            other.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 1000 });
            Session.Wait(0.1f);
            Assert.False(other);
            Assert.Equal(1 + 3, player.GetBuffCount(Plugin.Output));

            // Gain clamps to the level-1 capacity of 20. After Session.Level(3) the cap rises to
            // 20 + 2 × 5 = 30.
            output.Gain(100);
            Assert.Equal(20, player.GetBuffCount(Plugin.Output));
            Session.Level(3);
            output.Gain(100);
            Assert.Equal(20 + 2 * 5, player.GetBuffCount(Plugin.Output));
        }

        [Fact]
        public void J6_OutputReleaseBoostsForEightSecondsThenConsumesOutput()
        {
            var player = Host.Run();
            // With 50 stacks, the expected multiplier is 1 + 0.4 × 0.5 = 1.2, giving 14.4 damage
            // and 8.4 move speed.
            player.SetBuffCount(Plugin.Output.buffIndex, 50);
            Session.Press("special");
            Session.Wait(0.1f);
            Assert.True(player.HasBuff(Plugin.Release));
            // Session.Describe reports "; outlined" while the release visual is on the body.
            Assert.Contains("; outlined", Session.Describe());
            Assert.Equal(12 * (1 + 0.4f * 0.5f), player.damage, 3);
            Assert.Equal(7 * (1 + 0.4f * 0.5f), player.moveSpeed, 3);
            // At 8.6 s the 8-second release has ended. It takes every Output stack with it, and
            // damage drops back to the base 12.
            Session.Wait(8.5f);
            Assert.False(player.HasBuff(Plugin.Release));
            Assert.DoesNotContain("; outlined", Session.Describe());
            Assert.Equal(0, player.GetBuffCount(Plugin.Output));
            Assert.Equal(12, player.damage, 3);
        }

        [Fact]
        public void J7_FirstSpawnFallsInLockedAndInvincibleOnlyOnce()
        {
            Host.Boot();
            var body = Session.StartRun("HRPlasma", false);
            float gravity = body.characterMotor.gravityScale;
            Assert.Equal(10, PlasmaFallingSpawn.MeasureDropHeight(body, 10));
            var states = new List<string>();
            float top = 0;
            // Advances time in 0.02 s ticks and records each change of body state once. It tracks
            // the highest y reached. Outside the main state, after 0.1 s, it demands a locked
            // weapon and hidden invincibility, with the state name as the failure message.
            void Step(float seconds)
            {
                for (float t = 0; t < seconds; t += 0.02f)
                {
                    Session.Wait(0.02f);
                    var state = State(body, "Body");
                    if (states.Count == 0 || states[^1] != state) states.Add(state);
                    top = Mathf.Max(top, body.transform.position.y);
                    if (state != "GenericCharacterMain" && Time.time > 0.1f)
                    {
                        Assert.Equal("PlasmaArrivalWeaponLock", State(body, "Weapon"));
                        Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility), state);
                    }
                }
            }
            Step(3);
            Assert.Equal("PlasmaLanding", State(body, "Body"));
            // Pressing primary during landing must not fire: the weapon stays locked and the stock
            // stays at 1.
            Session.Press("primary");
            Assert.Equal("PlasmaArrivalWeaponLock", State(body, "Weapon"));
            Assert.Equal(1, body.skillLocator.primary.stock);
            Step(4);
            Assert.Equal(new[] { "PlasmaSpawnGate", "PlasmaFallingSpawn", "PlasmaLanding", "GenericCharacterMain" }, states);
            // The peak must lie near the 10-unit drop. The body must end on the ground with
            // gravity restored and both input-suspend counts back at zero.
            Assert.InRange(top, 9.5f, 10.5f);
            Assert.Equal(0, body.transform.position.y, 3);
            Assert.Equal(gravity, body.characterMotor.gravityScale);
            Assert.Equal((0, 0), (body.suspendEquipmentInputCount, body.suspendKeyItemInputCount));

            // A second body from the same master must skip the fall and reach the main state
            // within 1.2 s, grounded.
            var again = body.master.SpawnBody(Vector3.zero, Quaternion.identity);
            Object.Destroy(body.gameObject);
            Session.Wait(1.2f);
            Assert.Equal("GenericCharacterMain", State(again, "Body"));
            Assert.Equal(0, again.transform.position.y, 3);

            // A run started with a third argument of 1 goes from the spawn gate straight to the
            // main state.
            body = Session.StartRun("HRPlasma", false, 1);
            states.Clear();
            Step(1.2f);
            Assert.Equal(new[] { "PlasmaSpawnGate", "GenericCharacterMain" }, states);
        }

        [Fact]
        public void J8_PodArrivalSeatsDescendsEjectsAndLands()
        {
            Host.Boot();
            // Passing true selects the pod arrival instead of the fall.
            var body = Session.StartRun("HRPlasma", true);
            Session.Wait(0.5f);
            Assert.True(body.currentVehicle);
            var pod = body.currentVehicle.GetComponent<PlasmaArrivalPod>();
            Assert.True(pod);
            Assert.Equal("PlasmaPodSeated", State(body, "Body"));
            // Finds the camera rig that follows Plasma and checks that the pod overrides its
            // camera while Plasma is seated.
            var rig = CameraRigController.readOnlyInstancesList.First(r => r.target == body.gameObject);
            Assert.True(rig.IsOverrideCam(pod));
            Assert.True(body.transform.position.y > 10, body.transform.position.ToString());

            var seat = body.currentVehicle;
            // Polls in 0.02 s ticks, for at most 300 × 0.02 = 6 s, stopping as soon as Plasma
            // leaves the seat.
            for (int i = 0; i < 300 && body.currentVehicle; i++) Session.Wait(0.02f);
            Assert.False(body.currentVehicle);
            // The pod must outlive the ejection, and is only gone after the landing completes.
            Assert.True(pod, "the pod vanished with Plasma aboard");
            Assert.Null(seat.currentPassengerBody);
            Assert.True(body.characterMotor.enabled);
            Session.Wait(0.1f);
            Assert.Equal("PlasmaLanding", State(body, "Body"));
            Assert.False(rig.hasOverride);
            Assert.InRange(body.transform.position.y, -0.01f, 0.3f);
            Session.Wait(4);
            Assert.Equal("GenericCharacterMain", State(body, "Body"));
            Assert.False(pod);
        }

        [Fact]
        public void J18_EnemyPlasmaSkipsTheArrival()
        {
            Host.Run();
            // Spawning the monster master yields an AI-controlled body. It must be in the main
            // state and grounded at y = 0 within 1.2 s.
            var enemy = Session.Spawn("HRPlasmaMonsterMaster", new Vector3(0, 0, 10));
            Session.Wait(1.2f);
            Assert.Equal("GenericCharacterMain", State(enemy, "Body"));
            Assert.Equal(0, enemy.transform.position.y, 3);
            Assert.NotNull(enemy.master.GetComponent<BaseAI>());
        }

        [Fact]
        public void OutputStackRules()
        {
            // At level 10 the capacity is 20 + 9 × 5 = 65. Level 22 gives 20 + 21 × 5 = 125, and
            // level 0 still gives 20.
            Assert.Equal(20 + 9 * 5, OutputController.CapacityForLevel(10));
            Assert.Equal(125, OutputController.CapacityForLevel(22));
            Assert.Equal(20, OutputController.CapacityForLevel(0));

            // A negative gain leaves 15 stacks at 15. A count of 60 at level 1 is clamped down to
            // that level's cap of 20.
            Assert.Equal(15, OutputController.AddStacks(15, -10, 1));
            Assert.Equal(20, OutputController.AddStacks(60, 0, 1));

            // A kill without the first flag never counts, and a utility-sourced kill does not
            // count even with it.
            Assert.False(OutputController.EligibleKill(false, DamageSource.Primary));
            Assert.False(OutputController.EligibleKill(true, DamageSource.Utility));
        }

        [Fact]
        public void MeleeScaleFollowsOutputUpToItsCap()
        {
            var player = Host.Run();
            player.SetBuffCount(Plugin.Output.buffIndex, 125);
            // The melee scale reaches 1.6 at 125 stacks and stays there at 300, so extra stacks
            // beyond that add nothing.
            Assert.Equal(1 + 0.6f, OutputController.MeleeScale(player), 4);
            player.SetBuffCount(Plugin.Output.buffIndex, 300);
            Assert.Equal(1 + 0.6f, OutputController.MeleeScale(player), 4);
        }

        [Fact]
        public void PodContactNeedsAirborneFirstOrTheLandedState()
        {
            bool seen = false;
            // Before the pod has been high (ref flag still false), a low height does not count as
            // contact. A height of 5 sets the flag. After that, 0.5 still misses and 0.2 counts.
            // The landed flag counts at once, even from a fresh false flag.
            Assert.False(PlasmaArrivalPod.ContactReached(0.1f, false, ref seen));
            Assert.False(PlasmaArrivalPod.ContactReached(5, false, ref seen));
            Assert.True(seen);
            Assert.False(PlasmaArrivalPod.ContactReached(0.5f, false, ref seen));
            Assert.True(PlasmaArrivalPod.ContactReached(0.2f, false, ref seen));
            bool fresh = false;
            Assert.True(PlasmaArrivalPod.ContactReached(3, true, ref fresh));
        }

        [Fact]
        public void FlashstepKeepsTheDirectionItReceived()
        {
            var received = new Flashstep();
            // Builds a reader from three floats with BitConverter, in host byte order, so the
            // received direction is (1, 0, 0) while the aim later points along +z.
            received.OnDeserialize(new NetworkReader(new[] { 1f, 0, 0 }.SelectMany(System.BitConverter.GetBytes).ToArray()));
            var player = Host.Run();
            Session.Aim(new Vector3(0, 0, 1));
            var start = player.transform.position;
            // SetInterruptState returns whether the machine accepted the state at skill priority.
            Assert.True(EntityStateMachine.FindByCustomName(player.gameObject, "Body").SetInterruptState(received, InterruptPriority.PrioritySkill));
            Session.Wait(0.3f);
            var moved = player.transform.position - start;
            // The dash must follow the received +x direction, within 0.1 degrees, not the current
            // aim.
            Assert.True(Vector3.Angle(new Vector3(1, 0, 0), moved) < .1f, moved.ToString());
        }

        [Fact]
        public void PunchWeightEasesInHoldsAndEasesOut()
        {
            // The weight is 0 before the punch and at its end. At 0.04, which is a quarter of
            // 0.16, it is 0.15625, which equals 3t² − 2t³ at t = 0.25. It is full at 0.16, and
            // half at 0.8 on the way out.
            Assert.Equal(0, PlasmaGameplayPose.PunchWeight(-0.01f));
            Assert.Equal(0, PlasmaGameplayPose.PunchWeight(1));
            Assert.Equal(0.15625f, PlasmaGameplayPose.PunchWeight(0.04f), 4);
            Assert.Equal(1, PlasmaGameplayPose.PunchWeight(0.16f));
            Assert.Equal(0.5f, PlasmaGameplayPose.PunchWeight(0.8f), 4);
        }
    }
}
