/*
 * Tracks a per-body stack buff and a timed release buff. On the server, Gain adds stacks up to a
 * cap set by level. Release adds the release buff and starts an eight-second countdown, after
 * which FixedUpdate removes that buff and clears every stack. On clients, Update shows an aura
 * while the release buff is on a living body and stops it otherwise.
 */
using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace GALVARO.Plasma{public sealed class OutputController:MonoBehaviour{private CharacterBody body;private float remaining;private PlasmaOutputAura aura;
public const int Maximum=125;
/// <summary>
/// The cap starts at 20 and grows by 5 per level: level 1 gives 20, level 10 gives 65, and level 22
/// or higher reaches 125. Levels below 1 count as 1.
/// </summary>
internal static int CapacityForLevel(int currentLevel){return Mathf.Clamp(20+(Mathf.Max(1,currentLevel)-1)*5,20,Maximum);}
internal static int AddStacks(int current,int gain,int currentLevel){return Mathf.Clamp(current+Mathf.Max(0,gain),0,CapacityForLevel(currentLevel));}
internal static bool EligibleKill(bool tagged,DamageSource source){return tagged&&(source==DamageSource.Primary||source==DamageSource.Secondary);}
/// <summary>
/// Power maps stacks onto 0 to 1.25, with 100 stacks giving 1.0. MeleeScale reaches 1.6 at 125
/// stacks, or 1.48 at 100, and the release buff multiplies it by 1.5, up to 2.4.
/// </summary>
internal static float Power(CharacterBody body){return body&&Plugin.Output?Mathf.Clamp(body.GetBuffCount(Plugin.Output),0,Maximum)/100f:0;}internal static float MeleeScale(CharacterBody body){var scale=1+.6f*(Power(body)/1.25f);return body&&Plugin.Release&&body.HasBuff(Plugin.Release)?scale*1.5f:scale;}
private void Awake(){body=GetComponent<CharacterBody>();}
/// <summary>
/// The level is floored, so 9.7 counts as 9. Dead bodies gain nothing.
/// </summary>
public void Gain(int stacks){if(NetworkServer.active&&body&&body.healthComponent&&body.healthComponent.alive){body.SetBuffCount(Plugin.Output.buffIndex,AddStacks(body.GetBuffCount(Plugin.Output),stacks,Mathf.FloorToInt(body.level)));}}
public void Release(){if(!NetworkServer.active){return;}body.AddBuff(Plugin.Release);remaining=8;}
private void FixedUpdate(){if(!NetworkServer.active||!body||!Plugin.Output)return;if(!body.HasBuff(Plugin.Release))return;remaining-=Time.fixedDeltaTime;if(remaining<=0){body.RemoveBuff(Plugin.Release);body.SetBuffCount(Plugin.Output.buffIndex,0);}}
private void Update(){if(!NetworkClient.active||!body||!Plugin.Release)return;var active=body.HasBuff(Plugin.Release)&&body.healthComponent&&body.healthComponent.alive;if(active&&!aura)aura=PlasmaOutputAura.Spawn(body);if(!active&&aura){aura.Stop();aura=null;}}
private void OnDestroy(){if(aura)Destroy(aura.gameObject);}}}
