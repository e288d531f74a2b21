/*
 * Two skill states: a short dash and a release trigger. The dash fixes a direction on entry and
 * zeroes gravity and air control. On the authority it drives velocity along that direction each
 * fixed step, and on exit it restores the saved motor settings. The direction is serialized so
 * other copies of the state dash the same way. The release state calls OutputController.Release
 * and returns to the main state after 0.15 s.
 */
using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace GALVARO.Plasma{public sealed class Flashstep:EntityStates.BaseSkillState{private const float Duration=.24f;private Vector3 direction;private float previousAirControl,previousGravity;private bool receivedDirection;public override void OnEnter(){base.OnEnter();if(!receivedDirection)direction=GetAimRay().direction.normalized;if(direction.sqrMagnitude<.0001f)direction=characterDirection?characterDirection.forward:Vector3.forward;if(characterMotor){previousAirControl=characterMotor.airControl;previousGravity=characterMotor.gravityScale;characterMotor.airControl=0;characterMotor.gravityScale=0;if(isAuthority && direction.y>.05f && characterMotor.Motor)characterMotor.Motor.ForceUnground(Duration);}var horizontal=Vector3.ProjectOnPlane(direction,Vector3.up);if(characterDirection&&horizontal.sqrMagnitude>.0001f)characterDirection.forward=horizontal.normalized;PlasmaDashWake.Spawn(characterBody);Util.PlaySound("Play_commando_shift",gameObject);}
/// <summary>
/// Dash speed is 4.5 times the move speed stat, so at 7 it is 31.5 units/s, or about 7.6 units over
/// 0.24 s. On exit the authority keeps a quarter of that velocity, so the character still carries
/// some momentum.
/// </summary>
public override void FixedUpdate(){base.FixedUpdate();if(isAuthority && characterMotor)characterMotor.velocity=direction*(moveSpeedStat*4.5f);if(fixedAge>=Duration&&isAuthority)outer.SetNextStateToMain();}public override void OnExit(){if(characterMotor){characterMotor.airControl=previousAirControl;characterMotor.gravityScale=previousGravity;if(isAuthority)characterMotor.velocity*=.25f;}base.OnExit();}public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(direction);}
/// <summary>
/// Setting receivedDirection stops OnEnter from replacing the direction read from the network with
/// a local aim ray.
/// </summary>
public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);direction=reader.ReadVector3();receivedDirection=true;}public override EntityStates.InterruptPriority GetMinimumInterruptPriority(){return EntityStates.InterruptPriority.PrioritySkill;}}
public sealed class OutputRelease:EntityStates.BaseSkillState{public override void OnEnter(){base.OnEnter();var output=GetComponent<OutputController>();if(output)output.Release();Util.PlaySound("Play_item_proc_shocknearby_start",gameObject);}
public override void FixedUpdate(){base.FixedUpdate();if(fixedAge>=.15f&&isAuthority)outer.SetNextStateToMain();}public override EntityStates.InterruptPriority GetMinimumInterruptPriority(){return EntityStates.InterruptPriority.PrioritySkill;}}}
