/*
 * Applies stat bonuses from three items through a stat-recalculation event and boosts healing
 * through a detour on HealthComponent.Heal. Install attaches both, and Uninstall removes them.
 * Both paths use Multiplier, which compounds a bonus once per stack, with each further stack's
 * bonus shrunk to 90% of the one before.
 */
using MonoMod.RuntimeDetour; using R2API; using RoR2; using System.Reflection; using UnityEngine; using UnityEngine.Networking;
namespace GALVARO.Plasma{internal static class WishCrystalEffects{internal const float HealthBonus=.5f;internal const float HealingBonus=.5f;internal const float DamageBonus=.3f;internal const float AttackSpeedBonus=.25f;internal const float MoveSpeedBonus=.2f;internal const float CooldownReduction=.25f;internal const float StackRetention=.9f;private static Hook healHook;private delegate float HealOriginal(HealthComponent health,float amount,ProcChainMask mask,bool nonRegen);

/// <summary>
/// The null check on healHook makes a repeated Install or Uninstall do nothing.
/// </summary>
internal static void Install(){if(healHook!=null)return;const BindingFlags flags=BindingFlags.NonPublic|BindingFlags.Static;healHook=new Hook(typeof(HealthComponent).GetMethod("Heal",new[]{typeof(float),typeof(ProcChainMask),typeof(bool)}),typeof(WishCrystalEffects).GetMethod(nameof(Heal),flags));RecalculateStatsAPI.GetStatCoefficients+=Stats;}internal static void Uninstall(){if(healHook==null)return;RecalculateStatsAPI.GetStatCoefficients-=Stats;healHook.Dispose();healHook=null;}
internal static int Count(CharacterBody body,ItemDef item){return body&&body.inventory&&item?body.inventory.GetItemCountEffective(item):0;}
/// <summary>
/// Stacks are clamped to 0–256. Two stacks of 0.5 give 1.5 × 1.45 = 2.175. As a reduction, two
/// stacks of 0.25 give 0.75 × 0.775 ≈ 0.581. Zero stacks give 1.
/// </summary>
internal static float Multiplier(float firstBonus,int stacks,bool reduction=false){float result=1,bonus=firstBonus;for(int i=0,count=Mathf.Min(Mathf.Max(0,stacks),256);i<count;i++){result*=reduction?1-bonus:1+bonus;bonus*=StackRetention;}return result;}
internal static float CooldownScale(int stacks){return Multiplier(CooldownReduction,stacks,true);}
/// <summary>
/// Creation raises health, Destruction raises damage and attack speed, and Order raises move speed
/// and shortens every skill cooldown.
/// </summary>
internal static void Stats(CharacterBody body,RecalculateStatsAPI.StatHookEventArgs args){int creation=Count(body,WishCrystals.Creation),destruction=Count(body,WishCrystals.Destruction),order=Count(body,WishCrystals.Order);args.healthTotalMult*=Multiplier(HealthBonus,creation);args.damageTotalMult*=Multiplier(DamageBonus,destruction);args.attackSpeedTotalMult*=Multiplier(AttackSpeedBonus,destruction);args.moveSpeedTotalMult*=Multiplier(MoveSpeedBonus,order);args.allSkills.cooldownMultiplier*=CooldownScale(order);}
/// <summary>
/// On the server, positive heals are scaled before the original method runs, so it receives the
/// boosted amount.
/// </summary>
private static float Heal(HealOriginal original,HealthComponent health,float amount,ProcChainMask mask,bool nonRegen){if(NetworkServer.active&&health&&amount>0)amount*=Multiplier(HealingBonus,Count(health.body,WishCrystals.Creation));return original(health,amount,mask,nonRegen);}}}
