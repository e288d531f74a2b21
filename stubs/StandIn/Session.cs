// The host session (not a Unity or game API): does the host's part, as BepInEx and the game would,
// so that the example and the tests can play the mod: boot (network flags of a single-player host,
// BepInEx's plug-in load, content load, console), start a run, spawn, step the clock, press skills
// and keys, aim, move, level, give items, show the lobby display, and describe the state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace StandIn
{
    public static class Session
    {
        static readonly HashSet<GameObject> persistent = new HashSet<GameObject>();
        static readonly LocalUser user = new LocalUser();
        public static BaseUnityPlugin[] plugins = new BaseUnityPlugin[0];
        /// <summary>Every living body but the player's, in spawn order.</summary>
        public static List<CharacterBody> monsters => CharacterBody.readOnlyInstancesList.Where(b => b && b != player).ToList();
        public static CharacterBody player => user.cachedBody;
        static string folder;

        /// <summary>Boots once: a single-player host, BepInEx loads the plug-ins of the folder,
        /// the game loads its content and opens its console.</summary>
        public static void Boot(string pluginFolder)
        {
            if (folder != null) return;
            folder = pluginFolder;
            NetworkServer.active = NetworkClient.active = true;
            LocalUserManager.readOnlyLocalUsersList.Add(user);
            LoadPlugins();
            ContentManager.LoadContent(new RoR2Content());
            RoR2.Console.Init();
            Keep(new GameObject("ProjectileManager").AddComponent<RoR2.Projectile.ProjectileManager>().gameObject);
        }

        static void Keep(GameObject go) => persistent.Add(go);
        static void LoadPlugins() { plugins = Chainloader.LoadFolder(folder); foreach (var p in plugins) Keep(p.gameObject); }

        /// <summary>Destroys the plug-ins, as quitting the game does.</summary>
        public static void Unload() { foreach (var p in plugins) UnityEngine.Object.Destroy(p.gameObject); plugins = new BaseUnityPlugin[0]; }
        public static void Reload() { Unload(); LoadPlugins(); }

        /// <summary>Ends what a run left, then starts a run with the survivor as the local player,
        /// dropped in or arriving by its pod.</summary>
        public static CharacterBody StartRun(string survivor, bool pod, int stages = 0, int loops = 0)
        {
            EndRun();
            var run = new GameObject("Run").AddComponent<Run>();
            run.stageClearCount = Math.Max(stages, loops * 5); run.loopClearCount = loops;
            run.gameObject.AddComponent<DirectorCore>();
            var def = SurvivorCatalog.FindSurvivorDef(survivor) ?? throw new ArgumentException("No survivor " + survivor);
            var masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<Inventory>(); masterObject.AddComponent<PlayerCharacterMasterController>();
            var master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = def.bodyPrefab; master.teamIndex = TeamIndex.Player;
            user.cachedMaster = master;
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
            if (pod && body.preferredPodPrefab)
            {
                var seat = UnityEngine.Object.Instantiate(body.preferredPodPrefab).GetComponent<VehicleSeat>();
                seat.AssignPassenger(body);
            }
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
            rig.sceneCam.transform.SetParent(rig.transform, false);
            rig.localUserViewer = user; rig.target = body.gameObject;
            FadeToBlackManager.fade = 1;
            return body;
        }

        public static void EndRun()
        {
            user.cachedMaster = null;
            foreach (var root in Engine.Live.Where(b => b).Select(b => b.transform.root.gameObject).Distinct().Where(go => !persistent.Contains(go) && go.transform.parent == null).ToArray())
                UnityEngine.Object.Destroy(root);
        }

        /// <summary>Advances the clock; the screen fades in over the first half second of a run.</summary>
        public static void Wait(float seconds)
        {
            for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds / Engine.Step)); i < n; i++)
            {
                FadeToBlackManager.fade = Mathf.MoveTowards(FadeToBlackManager.fade, 0, Engine.Step * 2);
                Engine.Frame();
            }
        }

        /// <summary>Holds a skill key for one frame, or presses a keyboard key.</summary>
        public static void Press(string what)
        {
            var input = player ? player.inputBank : null;
            switch (what.ToLowerInvariant())
            {
                case "primary": if (input) input.skill1.down = true; break;
                case "secondary": if (input) input.skill2.down = true; break;
                case "utility": if (input) input.skill3.down = true; break;
                case "special": if (input) input.skill4.down = true; break;
                default: Engine.Press((KeyCode)Enum.Parse(typeof(KeyCode), what, true)); break;
            }
            Wait(Engine.Step);
            if (input) input.skill1.down = input.skill2.down = input.skill3.down = input.skill4.down = false;
        }

        public static void Aim(Vector3 direction) { if (player) player.inputBank.aimDirection = direction; }
        public static void Move(float x, float z) { if (player) player.inputBank.moveVector = new Vector3(x, 0, z).normalized; }
        public static void Level(int level) { if (player) player.SetLevel(level); Wait(Engine.Step); }
        public static void Give(string item, int count)
        {
            var def = ItemCatalog.FindItemDef(item) ?? throw new ArgumentException("No item " + item);
            if (user.cachedMaster) user.cachedMaster.inventory.GiveItem(def, count);
            Wait(Engine.Step);
        }

        /// <summary>Spawns a monster from the game's spawn card, or a master by name.</summary>
        public static CharacterBody Spawn(string what, Vector3 position)
        {
            var prefab = MasterCatalog.FindMasterPrefab(what)
                ?? Addressables.LoadAssetAsync<CharacterSpawnCard>($"RoR2/Base/{Capital(what)}/csc{Capital(what)}.asset").WaitForCompletion()?.prefab
                ?? throw new ArgumentException("No monster " + what);
            var master = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            var body = master.SpawnBody(position, Quaternion.identity);
            Wait(Engine.Step);
            return body;
        }

        static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();

        /// <summary>Monster n (from 1) fires its projectile at its target.</summary>
        public static string Fire(int n)
        {
            var others = monsters;
            var body = n >= 1 && n <= others.Count ? others[n - 1] : null;
            if (!body) return "No living monster " + n;
            var name = body.name.Replace("(Clone)", "");
            if (!GameAssets.attacks.TryGetValue(name, out var attack)) return name + " has no projectile";
            EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").SetInterruptState((EntityState)Activator.CreateInstance(attack), InterruptPriority.Skill);
            Wait(Engine.Step);
            return name + " fired";
        }

        /// <summary>Runs a console line; the game takes it in on a frame.</summary>
        public static void Console(string line) { RoR2.Console.instance.SubmitCmd(player, line); Wait(Engine.Step); }

        /// <summary>Ends the run and shows the survivor on the character-select display for that
        /// long, with the scene camera in front of it; returns the path of the object named follow, a line a second.</summary>
        public static List<string> Lobby(string survivor, string follow, float seconds)
        {
            EndRun();
            var def = SurvivorCatalog.FindSurvivorDef(survivor) ?? throw new ArgumentException("No survivor " + survivor);
            var display = UnityEngine.Object.Instantiate(def.displayPrefab);
            var rig = new GameObject("LobbyCamera").AddComponent<CameraRigController>();
            rig.sceneCam = rig.gameObject.AddComponent<Camera>();
            rig.transform.SetPositionAndRotation(new Vector3(0, 1.5f, 6), Quaternion.LookRotation(Vector3.back));
            var lines = new List<string>();
            var visual = display.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == follow);
            for (float t = 0; t < seconds; t += 1)
            {
                Wait(Mathf.Min(1, seconds - t));
                lines.Add($"t={t + Mathf.Min(1, seconds - t):0.0}s " + (visual ? $"visual at {visual.position} facing {visual.forward}" : "no visual"));
            }
            UnityEngine.Object.Destroy(display); UnityEngine.Object.Destroy(rig.gameObject);
            return lines;
        }

        public static string Describe()
        {
            var text = new StringBuilder();
            text.AppendLine($"time {Time.time:0.00}s" + (Run.instance ? $", run: stages cleared {Run.instance.stageClearCount}, loops {Run.instance.loopClearCount}" : ", no run"));
            if (player) text.AppendLine("player " + Describe(player));
            var others = monsters;
            for (int i = 0; i < others.Count; i++) text.AppendLine($"monster {i + 1} " + Describe(others[i]));
            foreach (var b in Engine.Live.Where(b => b && (b is PickupDropletController || b is GenericPickupController || b is RoR2.Projectile.ProjectileSimple)))
                text.AppendLine($"{b.GetType().Name} {b.name} at {b.transform.position}" + (b is PickupDropletController d ? " item " + PickupCatalog.GetItemDef(d.pickupIndex)?.name : b is GenericPickupController g ? " item " + PickupCatalog.GetItemDef(g.pickupIndex)?.name : $" heading {b.transform.forward}"));
            return text.ToString().TrimEnd();
        }

        static string Describe(CharacterBody body)
        {
            var machines = string.Join(" ", body.GetComponents<EntityStateMachine>().Select(m => m.customName + "=" + m.state?.GetType().Name));
            var buffs = string.Join(" ", body.activeBuffs.Select(b => b.buff.name + (b.count > 1 ? "x" + b.count : "")));
            var items = body.inventory ? string.Join(" ", body.inventory.itemStacks.Where(s => s.Value > 0).Select(s => ItemCatalog.itemDefs[(int)s.Key].name + "x" + s.Value)) : "";
            var equipment = body.inventory ? EquipmentCatalog.GetEquipmentDef(body.inventory.currentEquipmentIndex) : null;
            var line = $"{body.name.Replace("(Clone)", "")} level {body.level}: at {body.footPosition} health {body.healthComponent.health:0.#}/{body.maxHealth:0.#} {machines}"
                + $"; damage {body.damage:0.##} attack speed {body.attackSpeed:0.##} move speed {body.moveSpeed:0.##} armor {body.armor:0.#}"
                + $"; aim {body.inputBank.aimDirection}; buffs [{buffs}]; items [{items}]" + (equipment ? "; equipment " + equipment.name : "");
            if (body.currentVehicle) line += $"; seated in {body.currentVehicle.name.Replace("(Clone)", "")} ({body.currentVehicle.GetComponent<EntityStateMachine>()?.state?.GetType().Name})";
            if (CameraRigController.readOnlyInstancesList.Any(r => r.target == body.gameObject && r.hasOverride)) line += "; camera override";
            if (Engine.Live.OfType<Highlight>().Any(h => h && h.isOn && h.targetRenderers.Any(r => r && r.transform.IsChildOf(body.transform)))) line += "; outlined";
            return line;
        }
    }
}
