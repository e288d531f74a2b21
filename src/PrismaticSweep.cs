/*
 * Draws a short crescent swipe visual that follows a character body. The first use builds one
 * shared material and one shared crescent mesh. The material is copied from a loaded sweep or
 * tracer material and given a generated iridescent texture. Spawn creates a renderer host aimed
 * along the body's flattened aim. Each LateUpdate then advances normalized time, swings, grows and
 * fades the crescent through a per-instance property block, and destroys the host at time 1 or
 * when the body is gone. A failure during setup turns off all later spawns.
 */
using R2API; using RoR2; using System; using System.Linq; using UnityEngine; namespace GALVARO.Plasma{public sealed class PrismaticSweep:MonoBehaviour{private static Material material; private static Mesh crescent; private static bool disabled; private CharacterBody body; private MeshRenderer surface; private MaterialPropertyBlock properties; private Vector3 direction; private float age,duration; internal const int Segments=72,Rows=8;
internal static Material SurfaceMaterial(){Prepare();return material;}
/// <summary>
/// u runs along the arc from -86° to 86°, and v runs across its width. The inner edge pulls in by
/// up to 0.62 at mid-arc, so at u=0.5 the width spans radius 1.28 to 1.9. The width tapers to zero
/// at both tips.
/// </summary>
internal static Vector3 ArcVertex(float u,float v){var angle=Mathf.Lerp(-86,86,u)*Mathf.Deg2Rad;var arc=Mathf.Pow(Mathf.Max(0,Mathf.Sin(Mathf.PI*u)),.65f);var radius=1.9f-(1-v)*.62f*arc;return new Vector3(Mathf.Sin(angle)*radius,Mathf.Sin(angle*2)*.08f,Mathf.Cos(angle)*radius);}
/// <summary>
/// Hue drifts along both axes, softened toward white, and narrow bright bands add a sheen. Alpha is
/// zero at v=0 and v=1, peaks mid-width, and ripples between 0.62 and 1 of that peak.
/// </summary>
internal static Color Pearl(float u,float v){var drift=Mathf.Sin(u*19+v*8)*.08f+Mathf.Abs(Mathf.Sin(u*11-v*5))*.16f;var hue=Mathf.Repeat(u*.85f+v*.64f+drift,1);var color=Color.Lerp(Color.HSVToRGB(hue,.56f,1),Color.white,.24f);var mother=Mathf.Pow(Mathf.Max(0,Mathf.Cos(v*33+u*18+drift*16)),18)*.8f;color=Color.Lerp(color,Color.white,mother);var span=Mathf.Pow(Mathf.Max(0,Mathf.Sin(Mathf.PI*v)),.6f);var alive=.62f+.38f*Mathf.Pow(Mathf.Sin(v*24+u*3),2);color.a=span*alive;return color;}
/// <summary>
/// Returns at once when both shared assets exist. Otherwise it prefers Plugin.SwingMaterial, then
/// the first child renderer of Plugin.Tracer that has a material. It throws if neither exists, and
/// Spawn catches that.
/// </summary>
private static void Prepare(){if(material&&crescent)return;var source=Plugin.SwingMaterial;if(!source&&Plugin.Tracer){var renderer=Plugin.Tracer.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r=>r.sharedMaterial);if(renderer)source=renderer.sharedMaterial;}if(!source)throw new InvalidOperationException("No loaded sweep or tracer material");
material=new Material(source){name="PlasmaPearlCrescent"};var texture=new Texture2D(256,64,TextureFormat.RGBA32,false){name="PlasmaPearlFoil",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};
// Apply with makeNoLongerReadable set uploads the texture and drops its CPU copy, so the pixels
// cannot be written again afterwards.
for(var v=0;v<64;v++)for(var u=0;u<256;u++)texture.SetPixel(u,v,Pearl(u/255f,v/63f));texture.Apply(false,true);material.mainTexture=texture;material.mainTextureScale=Vector2.one;material.mainTextureOffset=Vector2.zero;
// Only properties that the copied shader has are set, so the same steps work with either source
// material.
foreach(var property in new[]{"_TintColor","_Color"})if(material.HasProperty(property))material.SetColor(property,Color.white);foreach(var property in new[]{"_CloudsOn","_CloudOffsetOn","_DistortionStrength","_AlphaBias","_Cutoff","_ZWrite","_Cull"})if(material.HasProperty(property))material.SetFloat(property,0);material.DisableKeyword("USE_CLOUDS");material.DisableKeyword("CLOUDOFFSET");if(material.HasProperty("_DisableRemapOn")){material.SetFloat("_DisableRemapOn",1);material.EnableKeyword("DISABLEREMAP");}if(material.HasProperty("_SrcBlend"))material.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha);if(material.HasProperty("_DstBlend"))material.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);if(material.HasProperty("_AlphaBoost"))material.SetFloat("_AlphaBoost",1);if(material.HasProperty("_Boost"))material.SetFloat("_Boost",1.35f);material.renderQueue=3000;
// The grid holds 73 × 9 = 657 vertices, stored column by column as u*(Rows+1)+v. Each cell adds
// two triangles, 3456 indices in all, and the last column and row add only vertices.
var vertices=new Vector3[(Segments+1)*(Rows+1)];var uv=new Vector2[vertices.Length];var indices=new int[Segments*Rows*6];var slot=0;for(var u=0;u<=Segments;u++)for(var v=0;v<=Rows;v++){var index=u*(Rows+1)+v;float fu=u/(float)Segments,fv=v/(float)Rows;vertices[index]=ArcVertex(fu,fv);uv[index]=new Vector2(fu,fv);if(u==Segments||v==Rows)continue;int a=index,b=index+Rows+1,c=b+1,d=a+1;
foreach(var i in new[]{a,b,c,a,c,d})indices[slot++]=i;}crescent=new Mesh{name="PlasmaBroadCrescent",vertices=vertices,uv=uv,triangles=indices};crescent.RecalculateNormals();crescent.RecalculateBounds();}
/// <summary>
/// Duration is at least 0.08 s. When the aim is nearly vertical, the direction falls back to the
/// body's forward. Place tilts the crescent 16°, swings its yaw from +18° to -18°, and grows it
/// from 0.86 to 1.06 times MeleeScale. Alpha fades in over the first 10% of the time and out from
/// 35% onward; at t=0.05 it is 0.5, and at t=0 it is 0.
/// </summary>
public static void Spawn(CharacterBody body,float duration){if(disabled||!body)return;GameObject host=null;try{Prepare();host=new GameObject("PlasmaPrismaticSweep");var sweep=host.AddComponent<PrismaticSweep>();sweep.body=body;sweep.duration=Mathf.Max(.08f,duration);sweep.direction=body.inputBank?body.inputBank.aimDirection:body.transform.forward;sweep.direction=Vector3.ProjectOnPlane(sweep.direction,Vector3.up).normalized;if(sweep.direction.sqrMagnitude<.01f)sweep.direction=body.transform.forward;var filter=host.AddComponent<MeshFilter>();filter.sharedMesh=crescent;sweep.surface=host.AddComponent<MeshRenderer>();sweep.surface.sharedMaterial=material;sweep.surface.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;sweep.surface.receiveShadows=false;sweep.properties=new MaterialPropertyBlock();sweep.Place(0);}catch(Exception exception){disabled=true;if(host)Destroy(host);Plugin.Log.LogWarning("Plasma sweep visual could not start: "+exception.Message);}}void Place(float t){transform.position=body.corePosition+Vector3.up*.12f;transform.rotation=Quaternion.LookRotation(direction,Vector3.up)*Quaternion.Euler(-16,Mathf.Lerp(18,-18,t),0);transform.localScale=Vector3.one*Mathf.Lerp(.86f,1.06f,Mathf.SmoothStep(0,1,t))*OutputController.MeleeScale(body);var alpha=Mathf.SmoothStep(0,1,Mathf.Clamp01(t/.1f))*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((t-.35f)/.65f)));properties.SetFloat("_ExternalAlpha",alpha);properties.SetFloat("_Fade",alpha);properties.SetColor("_TintColor",new Color(1,1,1,alpha));surface.SetPropertyBlock(properties);}private void LateUpdate(){if(!body){Destroy(gameObject);return;}age+=Time.deltaTime;var t=age/duration;if(t>=1){Destroy(gameObject);return;}Place(t);}}}
