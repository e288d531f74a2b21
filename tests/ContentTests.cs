/*
 * Checks the Plasma content with xUnit tests that drive a simulated game through Host, which boots
 * or starts a run, and Session, which presses keys, moves, waits, spawns, runs console commands
 * and describes the scene as text lines. The first tests run that game and check animation, item
 * displays, teaser survivors, the Prismatic elite tier, the console and hotkey spawns, Wish
 * Crystal stats, and that Unload removes each hook until Reload restores it. The last tests call
 * pure helpers directly with hand-worked numbers. Shared helpers parse vectors out of scene text,
 * capture console output and compare vectors by distance. TinyRig builds a two-bone skinned mesh
 * for the renderer and bounds tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using StandIn;
using UnityEngine;
using Xunit;

namespace GALVARO.Plasma.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Searches every descendant, inactive ones included, and First throws
        /// InvalidOperationException when no transform has that name, so a renamed bone fails the
        /// test at this lookup.
        /// </summary>
        static Transform Bone(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        /// <summary>
        /// Takes text in the form Vector3.ToString writes, such as "(0.58, 0.00, -0.82)": it trims
        /// the parentheses, splits on commas and parses each part with the invariant culture, which
        /// allows the leading space. Fewer than three parts throw IndexOutOfRangeException.
        /// </summary>
        static Vector3 Vector(string text)
        {
            var v = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>
        /// Swaps the process-wide Console.Out for a StringWriter while the action runs and restores
        /// the old writer in finally, even if the action throws. It returns everything written
        /// meanwhile.
        /// </summary>
        static string Output(Action action)
        {
            var old = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); } finally { System.Console.SetOut(old); }
            return writer.ToString();
        }

        /// <summary>
        /// Ending the run right after booting leaves no run active, which the refusal messages
        /// checked by the command and hotkey tests depend on.
        /// </summary>
        static void BeforeRun() { Host.Boot(); Session.EndRun(); }

        /// <summary>
        /// Keeps the lines of Session.Describe that begin with the given type name, for example
        /// every "ProjectileSimple" line, so tests can pick spawned objects out of the scene dump.
        /// </summary>
        static string[] Lines(string kind) => Session.Describe().Split('\n').Where(l => l.StartsWith(kind)).ToArray();

        /// <summary>
        /// Tolerance bounds the Euclidean distance between the vectors, not each axis separately.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance) =>
            Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

        /// <summary>A renderer "Model" with material Fur under a root at (5, 0, 0), one triangle on
        /// bone "spine" and one on bone "tail_standard"; the tail moves 1 back after binding.</summary>
        static (Transform root, SkinnedMeshRenderer renderer) TinyRig()
        {
            var root = new GameObject("Visual").transform;
            root.position = new Vector3(5, 0, 0);
            var spine = new GameObject("spine").transform; spine.SetParent(root, false); spine.localPosition = new Vector3(0, 1, 0);
            var tail = new GameObject("tail_standard").transform; tail.SetParent(root, false); tail.localPosition = new Vector3(0, .5f, -.2f);
            var renderer = new GameObject("Model").AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(root, false);
            // Vertices 0 to 2 form the spine triangle and 3 to 5 the tail triangle. i / 3 gives
            // bone 0 to the first three and bone 1 to the rest, each at full weight. Each bind
            // pose is bone world-to-local times renderer local-to-world, taken now, before the
            // tail moves.
            var mesh = new Mesh
            {
                vertices = new[] { new Vector3(0, 1, 0), new Vector3(.2f, 1, 0), new Vector3(0, 1.2f, 0), new Vector3(0, .5f, -.2f), new Vector3(.1f, .5f, -.3f), new Vector3(0, .6f, -.3f) },
                boneWeights = Enumerable.Range(0, 6).Select(i => new BoneWeight { boneIndex0 = i / 3, weight0 = 1 }).ToArray(),
                bindposes = new[] { spine.worldToLocalMatrix * renderer.transform.localToWorldMatrix, tail.worldToLocalMatrix * renderer.transform.localToWorldMatrix }
            };
            mesh.SetTriangles(new[] { 0, 1, 2, 3, 4, 5 }, 0);
            renderer.sharedMesh = mesh;
            renderer.bones = new[] { spine, tail };
            renderer.sharedMaterial = new Material(new Shader()) { name = "Fur" };
            // Moving the tail after the bind poses were taken makes skinning shift vertices 3 to 5
            // by (0, 0, -1). Measure's expected min z of -1.3 is vertex z -0.3 minus that 1.
            tail.localPosition += new Vector3(0, 0, -1);
            return (root, renderer);
        }

        [Fact]
        public void ProceduralAnimationPunchesTumblesAndWalksIntoTheLobby()
        {
            var player = Host.Run();
            var model = player.GetComponent<ModelLocator>().modelTransform;
            var hand = Bone(model, "hand.R");
            // Projects the hand's offset onto the model's forward axis, so only forward reach
            // counts and sideways or vertical hand motion is ignored.
            float Reach() => Vector3.Dot(hand.position - model.position, model.forward);
            float before = Reach();
            Session.Press("primary");
            Session.Wait(.18f);
            Assert.True(Reach() > before + .2f, $"hand reach {before} -> {Reach()}");
            var left = Bone(model, "fingerindex.01.L"); var right = Bone(model, "fingerindex.01.R");
            // Steps one Engine.Step at a time until the two index fingers differ by at least 1
            // degree. The 1000-step bound keeps the test from hanging, and the assertion after it
            // fails if the scratch never starts.
            for (int i = 0; i < 1000 && Quaternion.Angle(left.localRotation, right.localRotation) < 1; i++) Session.Wait(Engine.Step);
            Assert.True(Quaternion.Angle(left.localRotation, right.localRotation) >= 1, "the idle scratch curls the left fingers");
            // One second of forward input and then a stop must bring the left fingers back within
            // 0.1 degree of the right ones.
            Session.Move(0, 1);
            Session.Wait(1);
            Session.Move(0, 0);
            Assert.True(Quaternion.Angle(left.localRotation, right.localRotation) < .1f, "running takes the left fingers out of the scratch");

            var falling = Session.StartRun("HRPlasma", false);
            var machine = EntityStateMachine.FindByCustomName(falling.gameObject, "Body");
            // Waits up to 200 steps for the "Body" machine to enter PlasmaFallingSpawn; if it
            // never does, the flip loop below never runs and flips stays 0.
            for (int i = 0; i < 200 && !(machine.state is PlasmaFallingSpawn); i++) Session.Wait(Engine.Step);
            var fallingModel = falling.GetComponent<ModelLocator>().modelTransform;
            var hip = Bone(fallingModel, "hip");
            int flips = 0;
            // The header sets last only after each body, so every step compares the new dot
            // product with the one before. A flip counts when the hip's up goes from pointing with
            // the model's up (dot > 0) to level or against it: dots 1, 0.4, -0.3, 0.2, -0.1 count
            // two.
            for (float up = 1, last = 1; machine.state is PlasmaFallingSpawn; last = up)
            {
                Session.Wait(Engine.Step);
                up = Vector3.Dot(hip.up, fallingModel.up);
                if (last > 0 && up <= 0) flips++;
            }
            Assert.Equal(2, flips);

            var display = SurvivorCatalog.FindSurvivorDef("HRPlasma").displayPrefab;
            // The visual bone's position in the display prefab's own space, which the lobby path
            // lines are compared against.
            var basePosition = display.transform.InverseTransformPoint(Bone(display.transform, "PlasmaVisual").position);
            // The lazy .*? stops each capture at the first ')', so group 1 is the position after
            // "at" and group 2 the direction after "facing".
            var path = Session.Lobby("HRPlasma", "PlasmaVisual", 7).Select(l => Regex.Match(l, @"at (\(.*?\)) facing (\(.*?\))")).ToArray();
            Assert.True(Vector3.Distance(Vector(path[0].Groups[1].Value), basePosition) > 1, "the walk-in starts at the base");
            Near(basePosition, Vector(path[^1].Groups[1].Value), .05f);
            var toCamera = new Vector3(0, 1.5f, 6) - basePosition; toCamera.y = 0;
            // The third argument is an int, so xUnit treats it as a number of decimal places: both
            // values are rounded to one decimal, which needs the angle within about 0.05 degree of
            // 32 rather than within 1 degree.
            Assert.Equal(32, Vector3.Angle(Vector(path[^1].Groups[2].Value), toCamera), 1);

            var portrait = BodyCatalog.FindBodyPrefab("HRPlasmaBody").GetComponent<CharacterBody>().portraitIcon;
            Assert.Equal(("PlasmaPortrait", 64, 64), (portrait.name, portrait.width, portrait.height));
        }

        [Fact]
        public void ItemDisplayRulesAreFittedToPlasmasBones()
        {
            Host.Boot();
            var model = BodyCatalog.FindBodyPrefab("HRPlasmaBody").GetComponent<ModelLocator>().modelTransform;
            var fitted = model.GetComponent<CharacterModel>().itemDisplayRuleSet;
            Assert.Equal("HRPlasmaItemDisplays", fitted.name);
            var holder = model.GetComponent<ChildLocator>().FindChild("Chest");
            Assert.Equal("PlasmaItem_Chest", holder.name);
            Assert.Equal("upperchest", holder.parent.name);
            // Takes the first rule named "Chest" across all key-asset groups, so a second Chest
            // rule later in the set would go unchecked.
            var chest = fitted.keyAssetRuleGroups.SelectMany(g => g.displayRuleGroup.rules).First(r => r.childName == "Chest");
            Near(new Vector3(0, .282f, .18f), chest.localPos, 1e-4f);
            Near(new Vector3(.28f, .28f, .28f), chest.localScale, 1e-4f);
        }

        [Fact]
        public void TeasersAreListedButLockedWithUnlockTexts()
        {
            Host.Boot();
            // Each tuple gives the teaser survivor, its unlockable's cached name, and two
            // fragments that the unlock text must contain. The survivor must be listed (not
            // hidden) and its body must carry a portrait.
            foreach (var (name, unlock, quest, text) in new[] { ("HRAstralTeaser", "HRCharacters.Astral", "Her Prison", "Free the bird from her cage."), ("HRKidaTeaser", "HRCharacters.Kida", "His Truth", "Acquire your FREEDOM.") })
            {
                var survivor = SurvivorCatalog.FindSurvivorDef(name);
                Assert.NotNull(survivor);
                Assert.False(survivor.hidden);
                Assert.Equal(unlock, survivor.unlockableDef.cachedName);
                var how = survivor.unlockableDef.getHowToUnlockString();
                Assert.Contains(quest, how);
                Assert.Contains(text, how);
                Assert.NotNull(survivor.bodyPrefab.GetComponent<CharacterBody>().portraitIcon);
            }
        }

        [Fact]
        public void PrismaticEliteTierStatsLimitAndRegeneration()
        {
            // The test relies only on the tier being unavailable after Host.Run(0) and available
            // after Host.Run(1).
            Host.Run(0);
            Assert.False(PrismaticElites.Tier.isAvailable(SpawnCard.EliteRules.Default));
            var player = Host.Run(1);
            Assert.True(PrismaticElites.Tier.isAvailable(SpawnCard.EliteRules.Default));
            var plain = Session.Spawn("beetle", player.footPosition + new Vector3(0, 0, 40));
            Session.Console("plasma_spawn_prismatic beetle");
            // With one Prismatic alive the tier closes again; killing it below must reopen it.
            Assert.False(PrismaticElites.Tier.isAvailable(SpawnCard.EliteRules.Default));
            var prismatic = Session.monsters.Single(m => m.HasBuff(PrismaticElites.Buff));
            // Both beetles come from the same body, so the ratios are exact: +20 armor, ×1.5 move
            // and attack speed, ×8 health, ×3 damage.
            Assert.Equal(plain.armor + 20, prismatic.armor, .001);
            Assert.Equal(plain.moveSpeed * 1.5f, prismatic.moveSpeed, .001);
            Assert.Equal(plain.attackSpeed * 1.5f, prismatic.attackSpeed, .001);
            Assert.Equal(plain.maxHealth * 8, prismatic.maxHealth, .01);
            Assert.Equal(plain.damage * 3, prismatic.damage, .001);

            // Equipping the elite equipment directly must not make a Prismatic: after one step the
            // beetle has no buff and no equipment, while the real Prismatic keeps its buff.
            var extra = Session.Spawn("beetle", player.footPosition + new Vector3(0, 0, -40));
            extra.master.inventory.SetEquipmentIndex(PrismaticElites.Elite.eliteEquipmentDef.equipmentIndex);
            Session.Wait(Engine.Step);
            Assert.False(extra.HasBuff(PrismaticElites.Buff));
            Assert.Equal(EquipmentIndex.None, extra.inventory.currentEquipmentIndex);
            Assert.True(prismatic.HasBuff(PrismaticElites.Buff));

            var health = prismatic.healthComponent;
            health.TakeDamage(new DamageInfo { damage = 300 });
            float before = health.health;
            Session.Wait(3);
            // Over 3 s the rise must exceed normal regen plus two ticks of 2% of full health and
            // stay under three ticks plus 0.1. With full health 1000 and regen 2, normal is 6 and
            // a tick 20, so the rise must lie between 46 and 66.1.
            float rise = health.health - before, normal = prismatic.regen * 3, tick = health.fullHealth * .02f;
            Assert.True(rise > normal + 2 * tick && rise < normal + 3 * tick + .1f, $"rose {rise}, normal regen {normal}, a tick {tick}");

            // A million damage kills it. After 0.1 s the tier must be open again and a new command
            // must spawn a different Prismatic.
            health.TakeDamage(new DamageInfo { damage = 1e6f });
            Session.Wait(.1f);
            Assert.True(PrismaticElites.Tier.isAvailable(SpawnCard.EliteRules.Default));
            Session.Console("plasma_spawn_prismatic beetle");
            Assert.NotSame(prismatic, Session.monsters.Single(m => m.HasBuff(PrismaticElites.Buff)));
        }

        [Fact]
        public void PrismaticLemurianLeadsItsAimAndFireballAtAMovingTarget()
        {
            var player = Host.Run(1);
            Session.Console("plasma_spawn_prismatic lemurian");
            var prismatic = Session.monsters.Single();
            prismatic.transform.position = player.footPosition + new Vector3(-10, 0, 20);
            var plain = Session.Spawn("lemurian", player.footPosition + new Vector3(0, 0, -15));
            Session.Move(1, 0);
            Session.Wait(.5f);
            // The plain lemurian is the control: it aims straight at the player, within 0.01
            // degree.
            Assert.True(Vector3.Angle(plain.inputBank.aimDirection, player.corePosition - plain.corePosition) < .01f);
            // Plasma runs at 7 m/s along x, about 13 m along x and 20 m along -z from the Prismatic:
            // the aim leads him by 7 × 0.18 m, the 60 m/s fireball by 7 × 0.428 s × 0.85.
            Near(new Vector3(.580f, 0, -.815f), prismatic.inputBank.aimDirection, .002f);
            // Session.Fire receives the Prismatic's position in Session.monsters plus one.
            Session.Fire(Session.monsters.IndexOf(prismatic) + 1);
            // Single fails unless exactly one projectile line exists. The greedy \(.*\) captures
            // from the first '(' to the last ')' on the line.
            var heading = Vector(Regex.Match(Lines("ProjectileSimple").Single(), @"heading (\(.*\))").Groups[1].Value);
            Near(new Vector3(.617f, 0, -.787f), heading, .006f);
        }

        [Fact]
        public void SpawnPrismaticCommandRefusesOrSpawnsNearby()
        {
            BeforeRun();
            Assert.Contains("Start a run first.", Output(() => Session.Console("plasma_spawn_prismatic")));
            var player = Host.Run();
            // An unknown monster, a count of 2 and an extra argument must each print the usage
            // text, and none of them may spawn anything.
            Assert.Contains(PlasmaCommands.Usage, Output(() => Session.Console("plasma_spawn_prismatic dragon")));
            Assert.Contains(PlasmaCommands.Usage, Output(() => Session.Console("plasma_spawn_prismatic golem 2")));
            Assert.Contains(PlasmaCommands.Usage, Output(() => Session.Console("plasma_spawn_prismatic golem 1 x")));
            Assert.Empty(Session.monsters);
            player.transform.position = new Vector3(40, 0, -30);
            Session.Console("plasma_spawn_prismatic beetle");
            var enemy = Session.monsters.Single();
            Assert.StartsWith("BeetleBody", enemy.name);
            float distance = Vector3.Distance(player.footPosition, enemy.footPosition);
            // The spawn must land about 12 to 25 units from the player's feet, with 0.1 of slack
            // on each side.
            Assert.InRange(distance, 11.9f, 25.1f);
            Assert.Equal(70, enemy.inventory.GetItemCount(RoR2Content.Items.BoostHp));
            Assert.Equal(20, enemy.inventory.GetItemCount(RoR2Content.Items.BoostDamage));
            Assert.Equal(PrismaticElites.Elite.eliteEquipmentDef.equipmentIndex, enemy.inventory.currentEquipmentIndex);
            // With one Prismatic alive a second command is refused and the monster count stays
            // one; a dead survivor is refused as well.
            Assert.Contains("A Prismatic enemy is already alive on this stage.", Output(() => Session.Console("plasma_spawn_prismatic")));
            Assert.Single(Session.monsters);
            player.healthComponent.health = 0;
            Assert.Contains("Your survivor must be alive to spawn an enemy nearby.", Output(() => Session.Console("plasma_spawn_prismatic")));
        }

        [Fact]
        public void WishCrystalsAreLegendariesScalingStatsCooldownsAndHealing()
        {
            Host.Boot();
            foreach (var name in new[] { "HRWishCreation", "HRWishDestruction", "HRWishOrder" })
            {
                var item = ItemCatalog.FindItemDef(name);
                // Each crystal must be a Tier3 item with a 128×128 icon and a pickup mesh of two
                // submeshes.
                Assert.Equal(ItemTier.Tier3, item.tier);
                Assert.Equal(new Rect(0, 0, 128, 128), item.pickupIconSprite.rect);
                Assert.Equal(2, item.pickupModelPrefab.GetComponentInChildren<MeshFilter>(true).sharedMesh.subMeshCount);
            }
            var player = Host.Run();
            Session.Give("HRWishCreation", 2);
            Session.Give("HRWishDestruction", 1);
            Session.Give("HRWishOrder", 2);
            // Expected values: health 110 × 1.5 × 1.45 = 239.25, damage 15.6, move speed 9.912.
            // Each pair of factors is a first step plus a second at 90% of it: 1.45 = 1 + .5 × .9,
            // .775 = 1 − .25 × .9, 1.18 = 1 + .2 × .9.
            Assert.Equal(110 * 1.5f * 1.45f, player.maxHealth, .01);
            Assert.Equal(12 * 1.3f, player.damage, .001);
            Assert.Equal(1.25f, player.attackSpeed, .001);
            Assert.Equal(7 * 1.2f * 1.18f, player.moveSpeed, .001);
            Session.Press("special");
            // 16 × .75 × .775 gives a special cooldown of 9.3 s right after the press, within
            // 0.05.
            Assert.Equal(16 * .75f * .775f, player.skillLocator.special.cooldownRemaining, .05);
            player.healthComponent.health = 10;
            // Health 10 sits well under the 239.25 maximum, so Heal's return is not capped: 10 ×
            // 1.5 × 1.45 = 21.75.
            Assert.Equal(10 * 1.5f * 1.45f, player.healthComponent.Heal(10, default), .001);
        }

        [Fact]
        public void SpawnCrystalsCommandDropsOneOfEachBesideThePlayer()
        {
            BeforeRun();
            Assert.Contains("Start a run with a living survivor first.", Output(() => Session.Console("plasma_spawn_crystals")));
            var player = Host.Run();
            Session.Console("plasma_spawn_crystals");
            Session.Wait(2);
            var pickups = Lines("GenericPickupController");
            // The item name is the last space-separated word of each pickup line; sorting makes
            // the comparison independent of drop order.
            Assert.Equal(new[] { "HRWishCreation", "HRWishDestruction", "HRWishOrder" }, pickups.Select(l => l.Substring(l.LastIndexOf(' ') + 1).Trim()).OrderBy(n => n));
            var spots = pickups.Select(l => Vector(Regex.Match(l, @" at (\(.*?\))").Groups[1].Value)).ToArray();
            foreach (var spot in spots) Assert.InRange(Vector3.Distance(player.footPosition, spot), 3f, 10f);
            // Each spot may have only itself within 1 unit, so the test fails if any two pickups
            // land together; the message shown is the failing case.
            Assert.True(spots.All(a => spots.Count(b => Vector3.Distance(a, b) < 1) == 1), "the droplets land on one spot");
            player.healthComponent.health = 0;
            Assert.Contains("Start a run with a living survivor first.", Output(() => Session.Console("plasma_spawn_crystals")));
        }

        [Fact]
        public void QuickSpawnKeysReportToChat()
        {
            BeforeRun();
            // Chat.log is cleared before each pair of presses, so it holds just the F7 and F8
            // replies in that order.
            Chat.log.Clear();
            Session.Press("F7");
            Session.Press("F8");
            Assert.Equal(new[] { "Start a run first.", "Start a run with a living survivor first." }, Chat.log);
            Host.Run(0);
            Chat.log.Clear();
            Session.Press("F7");
            Session.Press("F8");
            // F7 must spawn one Prismatic golem and F8 three droplets, one per crystal.
            Assert.Equal(new[] { "Spawned 1 Prismatic golem (requested 1).", "Spawned Creation, Destruction and Order Wish Crystals." }, Chat.log);
            var golem = Session.monsters.Single();
            Assert.StartsWith("GolemBody", golem.name);
            Assert.True(golem.HasBuff(PrismaticElites.Buff));
            Assert.Equal(3, Lines("PickupDropletController").Length);
        }

        [Fact]
        public void UnloadRemovesEveryHookAndReloadRestoresThem()
        {
            Host.Boot();
            // Reads ContentManager's private static delegate field by reflection. If the field is
            // renamed, GetField returns null and GetValue throws NullReferenceException.
            var collect = typeof(ContentManager).GetField("collectContentPackProviders", BindingFlags.NonPublic | BindingFlags.Static);
            IContentPackProvider[] Collected()
            {
                var providers = new List<IContentPackProvider>();
                ((Action<AddContentPackProviderDelegate>)collect.GetValue(null))?.Invoke(providers.Add);
                return providers.ToArray();
            }
            // The locals are assigned inside try and read by the local functions; C# only allows a
            // call to a local function once the variables it captures are definitely assigned.
            CharacterBody player, beetle, lemurian;
            // Clears the Output buff, kills a 1-health beetle 3 units ahead with a primary attack,
            // and returns the buff count after 0.6 s: 0 while unloaded, 1 after reload.
            int OutputOfAKill()
            {
                player.SetBuffCount(Plugin.Output.buffIndex, 0);
                Session.Spawn("beetle", player.footPosition + new Vector3(0, 0, 3)).healthComponent.health = 1;
                Session.Press("primary");
                Session.Wait(.6f);
                return player.GetBuffCount(Plugin.Output);
            }
            // Removes and re-adds the buff, sets health to 40, and returns the gain over 1.05 s
            // beyond the beetle's normal regen. After reload that gain is one 2% tick: 80 × .02 =
            // 1.6.
            float Regenerated()
            {
                beetle.RemoveBuff(PrismaticElites.Buff);
                beetle.AddBuff(PrismaticElites.Buff);
                beetle.healthComponent.health = 40;
                Session.Wait(1.05f);
                return beetle.healthComponent.health - 40 - beetle.regen * 1.05f;
            }
            // Straight is the unled direction from the lemurian to the player. Fireball reads the
            // newest projectile line, since Last skips earlier ones.
            Vector3 Straight() => (player.corePosition - lemurian.corePosition).normalized;
            Vector3 Fireball()
            {
                Session.Fire(Session.monsters.IndexOf(lemurian) + 1);
                return Vector(Regex.Match(Lines("ProjectileSimple").Last(), @"heading (\(.*\))").Groups[1].Value);
            }
            try
            {
                // While unloaded: no providers are collected, the tier is gone, kills give no
                // Output, the crystal leaves heals at 10, 100 Output stacks leave damage at 12,
                // and the buff adds neither regen nor armor.
                Session.Unload();
                Assert.Empty(Collected());
                Assert.DoesNotContain(PrismaticElites.Tier, CombatDirector.eliteTiers);
                player = Host.Run();
                Assert.Equal(0, OutputOfAKill());
                Session.Give("HRWishCreation", 1);
                player.healthComponent.health = 10;
                Assert.Equal(10, player.healthComponent.Heal(10, default), .001);
                player.GetComponent<OutputController>().Release();
                player.SetBuffCount(Plugin.Output.buffIndex, 100);
                player.RecalculateStats();
                Assert.Equal(12, player.damage, .001);
                beetle = Session.Spawn("beetle", new Vector3(0, 0, 30));
                Assert.Equal(0, Regenerated(), .1);
                beetle.RecalculateStats();
                Assert.Equal(0, beetle.armor);
                lemurian = Session.Spawn("lemurian", new Vector3(-10, 0, 20));
                lemurian.AddBuff(PrismaticElites.Buff);
                Session.Move(1, 0);
                Session.Wait(.5f);
                Assert.True(Vector3.Angle(lemurian.inputBank.aimDirection, Straight()) < .01f, "aim led");
                Near(Straight(), Fireball(), .02f);
            }
            finally { Session.Reload(); }
            // Reload sits in the finally, so it runs even when an assertion above fails and later
            // tests find the content loaded. Afterwards exactly one provider, PlasmaContent, must
            // be collected.
            Assert.IsType<PlasmaContent>(Assert.Single(Collected()));
            // The Move(1, 0) from inside try is still active, so after 0.1 s the hooked lemurian
            // must lead its aim and fireball again before movement stops.
            Session.Wait(.1f);
            Assert.True(Vector3.Angle(lemurian.inputBank.aimDirection, Straight()) > 1, "aim not led");
            Assert.True(Vector3.Distance(Straight(), Fireball()) > .03f, "fireball not led");
            Session.Move(0, 0);
            player.healthComponent.health = 10;
            // One Creation stack gives a first-step heal factor: 10 × 1.5 = 15.
            Assert.Equal(10 * 1.5f, player.healthComponent.Heal(10, default), .001);
            player.RecalculateStats();
            // Damage is expected at 12 × 1.4 = 16.8 with the 100 Output stacks set above.
            Assert.Equal(12 * (1 + .4f * 1), player.damage, .001);
            beetle.RecalculateStats();
            Assert.Equal(20, beetle.armor);
            Assert.Equal(80 * .02f, Regenerated(), .1);
            Assert.Equal(1, OutputOfAKill());
        }

        [Fact]
        public void SplitDropsHiddenVariantTrianglesAndHidesTheSource()
        {
            var (root, source) = TinyRig();
            try
            {
                // Only the spine triangle (indices 0, 1, 2) survives the split. The part is named
                // renderer name plus "_" plus material name, and the source renderer is disabled.
                var part = Assert.Single(PlasmaRenderers.Split(root));
                Assert.Equal("Model_Fur", part.name);
                Assert.Equal(new[] { 0, 1, 2 }, part.sharedMesh.GetIndices(0));
                Assert.False(source.enabled);
            }
            finally { UnityEngine.Object.Destroy(root.gameObject); }
        }

        [Fact]
        public void MeasureSkinsVerticesIntoTheRootsSpace()
        {
            var (root, renderer) = TinyRig();
            try
            {
                // The bounds are in the root's space, so the root's x of 5 does not show. Min
                // comes from tail vertex 3 (y .5) and vertex 4 after the shift (z -1.3); max comes
                // from the spine triangle.
                var bounds = PlasmaGeometry.Measure(new[] { renderer }, root);
                Near(new Vector3(0, .5f, -1.3f), bounds.min, 1e-4f);
                Near(new Vector3(.2f, 1.2f, 0), bounds.max, 1e-4f);
            }
            finally { UnityEngine.Object.Destroy(root.gameObject); }
        }

        [Fact]
        public void LobbyRulesSolveTravelStepAndBlink()
        {
            // Two 0.3 segments give a reach of 0.6, so the target 0.4 to the side can be reached;
            // Solve must place the end on it within 1e-3.
            var upper = new GameObject("upper").transform;
            var lower = new GameObject("lower").transform; lower.SetParent(upper, false); lower.localPosition = new Vector3(0, -.3f, 0);
            var end = new GameObject("end").transform; end.SetParent(lower, false); end.localPosition = new Vector3(0, -.3f, 0);
            var target = new Vector3(.4f, 0, 0);
            PlasmaLobbyAnimation.Solve(upper, lower, end, target, new Vector3(0, 0, 1));
            Near(target, end.position, 1e-3f);
            UnityEngine.Object.Destroy(upper.gameObject);

            // Travel must map 0 to 0, 1 to 1 and 0.5 to 0.5, and the loop checks that it never
            // falls across 101 samples.
            Assert.Equal(0, PlasmaLobbyAnimation.Travel(0), 1e-5);
            Assert.Equal(1, PlasmaLobbyAnimation.Travel(1), 1e-5);
            Assert.Equal(.5f, PlasmaLobbyAnimation.Travel(.5f), 1e-5);
            for (int i = 1; i <= 100; i++)
                Assert.True(PlasmaLobbyAnimation.Travel(i / 100f) >= PlasmaLobbyAnimation.Travel((i - 1) / 100f), $"Travel falls at {i / 100f}");

            float Cycle(float phase) => phase * 2 * Mathf.PI;
            // Phase 0.3 of the cycle must put the foot at the origin and phase 0.8 must lift it
            // 0.075.
            Near(new Vector3(0, 0), PlasmaLobbyAnimation.WalkFoot(Cycle(.3f)), 1e-4f);
            Near(new Vector3(0, .075f), PlasmaLobbyAnimation.WalkFoot(Cycle(.8f)), 1e-4f);

            // Blink must be 0 at 0.5 s and 100 at 0.9 s; the 3.6 + 0.9 case checks that the
            // pattern repeats after 3.6 s.
            Assert.Equal(0, PlasmaLobbyAnimation.Blink(.5f));
            Assert.Equal(100, PlasmaLobbyAnimation.Blink(.9f), .01);
            Assert.Equal(100, PlasmaLobbyAnimation.Blink(3.6f + .9f), .01);
        }

        [Fact]
        public void CrystalMultiplierAndIconCompositing()
        {
            // .75 × .775 = .58125, and zero stacks leave a factor of exactly 1.
            Assert.Equal(.75f * .775f, WishCrystalEffects.Multiplier(.25f, 2, true), 1e-5);
            Assert.Equal(1, WishCrystalEffects.Multiplier(.5f, 0));

            Color red = new Color(1, 0, 0, 1), blue = new Color(0, 0, 1, 1);
            // Color equality here is exact float equality. An opaque source wins, a fully
            // transparent source leaves the destination, and two transparent colours give clear.
            Assert.Equal(red, WishCrystalIcons.Over(red, blue));
            Assert.Equal(new Color(0, 0, 1, .5f), WishCrystalIcons.Over(new Color(1, 0, 0, 0), new Color(0, 0, 1, .5f)));
            Assert.Equal(Color.clear, WishCrystalIcons.Over(new Color(1, 0, 0, 0), new Color(0, 0, 1, 0)));
            // Half-transparent red over opaque blue: alpha .5 + 1 × .5 = 1; red 1 × .5 = .5; blue
            // 1 × 1 × .5 = .5.
            Assert.Equal(new Color(.5f, 0, .5f, 1), WishCrystalIcons.Over(new Color(1, 0, 0, .5f), blue));
        }

        [Fact]
        public void PredictionInterceptAndFlightOffset()
        {
            // At 10 units and speed 20 a still target is reached in 0.5 s, and one moving away at
            // 10 in 1 s. A target outrunning the shot gives 0, and so does the 20 s flight at
            // speed 0.5.
            Assert.Equal(.5f, PrismaticPrediction.InterceptTime(new Vector3(10, 0, 0), Vector3.zero, 20), 1e-4);
            Assert.Equal(1, PrismaticPrediction.InterceptTime(new Vector3(10, 0, 0), new Vector3(10, 0, 0), 20), 1e-4);
            Assert.Equal(0, PrismaticPrediction.InterceptTime(new Vector3(10, 0, 0), new Vector3(30, 0, 0), 20));
            Assert.Equal(0, PrismaticPrediction.InterceptTime(new Vector3(10, 0, 0), Vector3.zero, .5f));

            // The expected offsets are 2.7625 for a target crossing at 5 with shot speed 20, and 6
            // for one crossing at 20 with shot speed 30.
            var slow = new Vector3(0, 0, 5);
            Near(new Vector3(0, 0, 2.7625f), PrismaticPrediction.FlightOffset(new Vector3(100, 0, 0), slow, 20), 1e-4f);
            Near(new Vector3(0, 0, 6), PrismaticPrediction.FlightOffset(new Vector3(100, 0, 0), new Vector3(0, 0, 20), 30), 1e-4f);
        }

        [Fact]
        public void CommandParsing()
        {
            // The monster name matches regardless of case and maps to its asset path. A null count
            // is accepted, "1" parses to 1, and a non-numeric count is rejected.
            Assert.True(PlasmaCommands.Parse("Beetle", null, out var path, out var count));
            Assert.Equal("RoR2/Base/Beetle/cscBeetle.asset", path);
            Assert.True(PlasmaCommands.Parse("golem", "1", out _, out count));
            Assert.Equal(1, count);
            Assert.False(PlasmaCommands.Parse("golem", "x", out _, out _));
        }
    }
}
