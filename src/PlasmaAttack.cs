/*
 * Two attack skill states over a shared base whose Fire sends one hitscan bullet. Discharge is a
 * timed melee punch built on the PlasmaFist hitbox group. Once 27% of its duration has passed, it
 * moves and resizes that hitbox along the aim, scaled by OutputController.MeleeScale.
 * FocusedDischarge charges for a time set by attack speed while a charge orb is shown. It then
 * removes the orb, resolves the beam aim and fires one piercing bullet through the base class.
 */
using R2API; using RoR2; using UnityEngine;
namespace GALVARO.Plasma{
/// <summary>
/// Only the authority fires. Piercing shots stop only on world geometry and use 1000 force instead
/// of 100, while the others stop at the first hit in the bullet mask. Each shot is tagged as
/// secondary-source damage and with DirectAbilityDamage. It has no spread and no falloff, and its
/// range is PlasmaBeamAim.Range.
/// </summary>
public abstract class PlasmaAttack:EntityStates.BaseSkillState{protected void Fire(Ray aim,float coefficient,float radius,bool piercing){if(!base.isAuthority)return;var bullet=new BulletAttack{owner=gameObject,weapon=gameObject,origin=aim.origin,aimVector=aim.direction,muzzleName="PlasmaMuzzle",damage=damageStat*coefficient,isCrit=RollCrit(),force=piercing?1000:100,procCoefficient=1,bulletCount=1,radius=radius,minSpread=0,maxSpread=0,maxDistance=PlasmaBeamAim.Range,falloffModel=BulletAttack.FalloffModel.None,stopperMask=piercing?LayerIndex.world.mask:LayerIndex.CommonMasks.bullet,hitMask=LayerIndex.CommonMasks.bullet,smartCollision=true,tracerEffectPrefab=null,trajectoryAimAssistMultiplier=0,hitEffectPrefab=Plugin.HitSpark,damageType=new DamageTypeCombo{damageSource=DamageSource.Secondary}};DamageAPI.AddModdedDamageType(bullet,Plugin.DirectAbilityDamage);bullet.Fire();characterBody.AddSpreadBloom(.2f);}public override EntityStates.InterruptPriority GetMinimumInterruptPriority(){return EntityStates.InterruptPriority.PrioritySkill;}}
public sealed class Discharge:PlasmaAttack{private float duration;private bool began,contactSound,sampled;private OverlapAttack attack;private HitBoxGroup group;
/// <summary>
/// Duration is 0.5 s divided by attack speed, with attack speed floored at 0.1 and the result at
/// 0.04 s; speed 2 gives 0.25 s. The infinite retrigger timeout limits each target to one hit per
/// punch. Without the hitbox group no attack exists, and the state only animates.
/// </summary>
public override void OnEnter(){base.OnEnter();duration=Mathf.Max(.04f,.5f/Mathf.Max(.1f,attackSpeedStat));StartAimMode(duration+1,false);group=HitBoxGroup.FindByGroupName(gameObject,"PlasmaFist");if(group)attack=new OverlapAttack{attacker=gameObject,inflictor=gameObject,teamIndex=TeamComponent.GetObjectTeam(gameObject),damage=damageStat*2.4f,isCrit=RollCrit(),procCoefficient=1,pushAwayForce=150,hitBoxGroup=group,hitEffectPrefab=Plugin.HitSpark,retriggerTimeout=float.PositiveInfinity,damageType=new DamageTypeCombo{damageSource=DamageSource.Primary}};if(attack!=null)DamageAPI.AddModdedDamageType(attack,Plugin.DirectAbilityDamage);var pose=GetModelTransform()?GetModelTransform().GetComponent<PlasmaGameplayPose>():null;if(pose)pose.Punch(duration);Util.PlaySound("Play_loader_m1_swing",gameObject);}
/// <summary>
/// The hitbox fires on each step from 27% to 55% of the duration. The sampled flag ensures at least
/// one fire when a single step jumps past 55%, and in that case the attack is then cleared. At
/// scale 1.6 the box measures 5.12 × 4.48 × 5.44 and is centred 2.4 units ahead of the core. The
/// contact sound plays once.
/// </summary>
public override void FixedUpdate(){base.FixedUpdate();var t=fixedAge/duration;if(!began&&t>=.27f)began=true;if(isAuthority&&attack!=null&&began){if(!sampled||t<=.55f){sampled=true;var aim=GetAimRay();var box=group.hitBoxes[0].transform;float scale=OutputController.MeleeScale(characterBody);box.localScale=new Vector3(3.2f,2.8f,3.4f)*scale;box.position=characterBody.corePosition+aim.direction*(1.5f*scale);box.rotation=Quaternion.LookRotation(aim.direction,Vector3.up);if(attack.Fire()&&!contactSound){contactSound=true;Util.PlaySound("Play_loader_m1_impact",gameObject);}if(t>.55f)attack=null;}}if(fixedAge>=duration&&isAuthority)outer.SetNextStateToMain();}public override void OnExit(){var pose=GetModelTransform()?GetModelTransform().GetComponent<PlasmaGameplayPose>():null;if(pose)pose.EndPunch();base.OnExit();}}
public sealed class FocusedDischarge:PlasmaAttack{private float charge;private bool fired;private PlasmaChargeOrb orb;
/// <summary>
/// Charge time is 0.65 s divided by attack speed, for example 0.325 s at speed 2. The pose is held
/// 0.2 s longer to cover the shot.
/// </summary>
public override void OnEnter(){base.OnEnter();charge=.65f/attackSpeedStat;StartAimMode(charge+1,false);var pose=GetModelTransform()?GetModelTransform().GetComponent<PlasmaGameplayPose>():null;if(pose)pose.ChargeBlast(charge+.2f);orb=PlasmaChargeOrb.Spawn(characterBody,charge);}
/// <summary>
/// The fired flag makes the shot happen once. The orb removal and the beam visual run on every
/// copy, but Fire acts only on the authority. OnExit also destroys the orb in case the state is
/// interrupted before it fires.
/// </summary>
public override void FixedUpdate(){base.FixedUpdate();if(!fired&&fixedAge>=charge){fired=true;if(orb)Destroy(orb.gameObject);var aim=PlasmaBeamAim.Resolve(characterBody,GetAimRay());PlasmaAbilityVisuals.Beam(characterBody,aim);Fire(aim,8,1.4f,true);Util.PlaySound("Play_commando_M2",gameObject);}if(fixedAge>=charge+.2f&&isAuthority)outer.SetNextStateToMain();}public override void OnExit(){if(orb)Destroy(orb.gameObject);var pose=GetModelTransform()?GetModelTransform().GetComponent<PlasmaGameplayPose>():null;if(pose)pose.EndBlast();base.OnExit();}}
}
