/*
 * Simulates secondary motion for the bones listed as nodes. Each LateUpdate advances a Verlet
 * point at every active bone's tip on a fixed 1/60 s tick, pushes that point out of capsule
 * contacts, limits its swing from rest and within an anchor cone, and rotates the bone to follow
 * it. Between ticks, the displayed rotation is interpolated from the previous and current
 * simulated rotations. Node activity depends on an outfit mask and a clothing filter; changing
 * either snaps affected bones to rest and rebuilds chains, contact poses and anchor directions.
 * Initialize runs first in every public entry point, and per-frame work is gated by a budget whose
 * Begin may skip a frame or alter deltaTime.
 */
using System.Collections.Generic;
using UnityEngine;
namespace JusticeSuit {
/// <summary>
/// Order 300 places this LateUpdate after components with a lower execution order.
/// </summary>
[DefaultExecutionOrder(300)]
 public class JusticeSecondaryMotion:MonoBehaviour{
public Node[] nodes=new Node[0];
public Contact[] contacts=new Contact[0];
public float Gravity=0.6f;
public float MaxDistance=30;
public bool ForceVisible;
/// <summary>
/// Reset to 1 at the start of each StepFull and lowered to the smallest blend ConstrainChains had
/// to use, so 1 means no chain was pulled back.
/// </summary>
public float LastChainPoseBlend{get;private set;}=1;
public int OutfitMask{get;private set;}
private ChainPose[] chains;
/// <summary>
/// True only when some chain holds a node with a rotationSource; RefreshEffectiveAnchors does
/// nothing otherwise.
/// </summary>
private bool hasEffectiveAnchorChains;
[System.Serializable]
 public class Node{
public Transform bone,anchor,rotationSource;public Vector3 tip;
/// <summary>
/// A stiffness or maxAngle of zero or less, or a negative gravityMultiplier, selects a category
/// default: category 0 uses 75/55°/1, 2 uses 145/9°/0.1, 3 uses 240/8°/0.12, and any other category
/// uses 150/20°/0.4.
/// </summary>
public float damping=.12f,stiffness,radius=.008f,maxAngle,maxChainAngle,gravityMultiplier=-1,rotationWeight;
/// <summary>
/// Category 2 and collisionMode 2 skip contacts, category 3 ignores arm contacts, and collisionMode
/// 1 shrinks contact radii to the clearance at rest.
/// </summary>
public int category,collisionMode,conditionMask,conditionValue;
public Quaternion rotationSourceRestRotation=Quaternion.identity;
[System.NonSerialized]public bool outfitHidden;[System.NonSerialized]public Quaternion restRotation,simulatedRotation,previousRotation,simulatedAuthoredRest,previousAuthoredRest;
[System.NonSerialized]public Vector3 restPosition,point,previous,previousStart,anchorDirection,effectiveAnchorDirection;
[System.NonSerialized]public float[]contactRadii;
[System.NonSerialized]public bool ready,usesEffectiveAnchor;}
[System.Serializable]
 public class Contact{public Transform a,b;public float radius=.07f;}
/// <summary>
/// Example: conditionMask 0b0110, conditionValue 0b0010 and OutfitMask 0b1010 give 0b0010, so the
/// node is active; a conditionMask of 0 ignores the mask entirely.
/// </summary>
public bool NodeActive(Node node){return node!=null&&!node.outfitHidden&&(node.conditionMask==0||(OutfitMask&node.conditionMask)==node.conditionValue);}
public int SimulatedBones{get{int count=0;foreach(Node node in nodes)if(NodeActive(node))count++;return count;}}
private sealed class ChainPose{public Node[] nodes;public Quaternion[] rotations;public float[] coneCosines;}
/// <summary>
/// Only conditional nodes whose activity flips are snapped to effective rest, with point and
/// previous made equal so they restart with no velocity; the rebuilds run only if something
/// flipped.
/// </summary>
public void SetOutfitMask(int mask){
    Initialize();
    if(OutfitMask==mask)return;
    int old=OutfitMask;
    OutfitMask=mask;
    bool changed=false;
    foreach(Node node in nodes)if(node.conditionMask!=0&&((old&node.conditionMask)==node.conditionValue)!=NodeActive(node)){
        changed=true;
        if(node.ready&&node.bone){
            Quaternion effective=EffectiveRest(node);
            node.bone.localPosition=node.restPosition;
            node.bone.localRotation=effective;
            node.point=node.previous=node.bone.TransformPoint(node.tip);
            node.previousStart=node.bone.position;
            node.simulatedRotation=node.previousRotation=node.simulatedAuthoredRest=node.previousAuthoredRest=effective;
        }
    }
    if(!changed)return;
    InitializeChains();
    InitializeContactPoses();
    RefreshEffectiveAnchors();
}
/// <summary>
/// rotationWeight scales the source's rotation away from its recorded rest: 0 gives restRotation, 1
/// applies the full offset, and values above 1 overshoot because the slerp is unclamped.
/// </summary>
private static Quaternion EffectiveRest(Node node){
    if(!node.rotationSource)return node.restRotation;
    Quaternion lagged=Quaternion.Inverse(node.rotationSourceRestRotation)*node.rotationSource.localRotation;
    return node.restRotation*Quaternion.SlerpUnclamped(Quaternion.identity,lagged,node.rotationWeight);
}
public Quaternion EffectiveRestRotation(Node node){return EffectiveRest(node);}
private static Vector3 AnchorDirection(Node node){return node.usesEffectiveAnchor?node.effectiveAnchorDirection:node.anchorDirection;}
public Vector3 EffectiveAnchorDirection(Node node){return AnchorDirection(node);}
/// <summary>
/// Every node whose bone matches a grant is updated, and a later grant for the same bone overrides
/// an earlier one; chains are rebuilt because rotationSource decides usesEffectiveAnchor.
/// </summary>
public void ConfigureSourceRotationGrants(JusticeSourceRotationGrant.Grant[] grants){
    Initialize();
    if(grants==null)return;
    foreach(JusticeSourceRotationGrant.Grant grant in grants)if(grant!=null&&grant.Bone&&grant.Source)foreach(Node node in nodes)if(node.bone==grant.Bone){
        node.rotationSource=grant.Source;
        node.rotationWeight=grant.Weight;
        node.rotationSourceRestRotation=grant.SourceRestRotation;
        node.simulatedAuthoredRest=node.previousAuthoredRest=EffectiveRest(node);
    }
    InitializeChains();
    RefreshEffectiveAnchors();
}
private SkinnedMeshRenderer[]renderers;private bool initialized;private Node[]initializedNodes;private Contact[]initializedContacts;private Vector3 lastOrigin;private float accumulatedTime;private int previousFrame=-1;private const float Tick=1/60f;
private GarneNexPhysicsBudget physicsBudget,physicsVisibilityBudget;
/// <summary>
/// Reruns only when the nodes or contacts array reference changes. Rest pose and anchor direction
/// are captured only the first time a node becomes ready, so later rebuilds keep the original rest.
/// </summary>
public void Initialize(){
    if(initialized&&initializedNodes==nodes&&initializedContacts==contacts)return;
    renderers=GetComponentsInChildren<SkinnedMeshRenderer>();
    float scale=Mathf.Max(0.01f,transform.lossyScale.y);
    // For collisionMode 1 the radius is the smaller of the combined radius and the unscaled rest
    // distance minus 0.002, so a tip that starts inside a contact is not pushed out.
    foreach(Node n in nodes)if(n.bone){if(!n.ready){n.restRotation=n.bone.localRotation;n.restPosition=n.bone.localPosition;n.anchorDirection=n.anchor?n.anchor.InverseTransformDirection(n.bone.TransformVector(n.tip)).normalized:Vector3.zero;}n.simulatedRotation=n.previousRotation=n.restRotation;n.simulatedAuthoredRest=n.previousAuthoredRest=EffectiveRest(n);n.previous=n.point=n.bone.TransformPoint(n.tip);n.previousStart=n.bone.position;n.contactRadii=new float[contacts.Length];for(int c=0;c<contacts.Length;c++){Contact contact=contacts[c];if(!contact.a)continue;float combined=contact.radius+n.radius;float rest=Vector3.Distance(n.point,Closest(n.point,contact.a.position,contact.b?contact.b.position:contact.a.position))/scale;n.contactRadii[c]=n.collisionMode==1?Mathf.Min(combined,Mathf.Max(0,rest-.002f)):combined;}n.ready=true;}
lastOrigin=transform.position;initializedNodes=nodes;initializedContacts=contacts;initialized=true;
InitializeContactPoses();
InitializeChains();RefreshEffectiveAnchors();
}
/// <summary>
/// Groups nodes into chains by walking up from each bone while the parent is a ready chain node
/// with the same anchor and is not the anchor itself; the topmost bone keys the group. Nodes with a
/// zero tip are left out of groups but can still link others.
/// </summary>
private void InitializeChains(){
 hasEffectiveAnchorChains=false;
 foreach(Node node in nodes)node.usesEffectiveAnchor=false;
 var members=new Dictionary<Transform,List<Node>>();var order=new List<Transform>();var ready=new Dictionary<Transform,Node>();
 foreach(Node node in nodes)if(NodeActive(node)&&node.ready&&node.bone&&node.anchor&&node.maxChainAngle>0)ready[node.bone]=node;
 foreach(Node node in nodes){if(!NodeActive(node)||!node.ready||!node.bone||!node.anchor||node.maxChainAngle<=0||node.tip.sqrMagnitude<=1e-12f)continue;Transform root=node.bone;for(;root.parent&&root.parent!=node.anchor&&ready.TryGetValue(root.parent,out Node parent)&&parent.anchor==node.anchor;root=root.parent){}
  if(!members.TryGetValue(root,out List<Node> group)){group=new List<Node>();members.Add(root,group);order.Add(root);}group.Add(node);}
 chains=new ChainPose[order.Count];
 for(int i=0;i<chains.Length;i++){var nodes=members[order[i]].ToArray();var chain=new ChainPose{nodes=nodes,rotations=new Quaternion[nodes.Length],coneCosines=new float[nodes.Length]};
     bool localHardAnchor=false;
     foreach(Node candidate in nodes)if(candidate.rotationSource){localHardAnchor=true;break;}
     // The cone is 0.01° tighter than maxChainAngle, so the bisection settles just inside the
     // limit. One rotationSource node makes the whole chain use effective anchors.
     for(int n=0;n<nodes.Length;n++){chain.coneCosines[n]=Mathf.Cos(Mathf.Max(0,nodes[n].maxChainAngle-.01f)*Mathf.Deg2Rad);nodes[n].usesEffectiveAnchor=localHardAnchor;}
     hasEffectiveAnchorChains|=localHardAnchor;chains[i]=chain;}
}
/// <summary>
/// Poses bones at effective rest first, so the measured tip direction includes the source rotation.
/// This overwrites the current bone pose, so callers re-pose afterwards.
/// </summary>
private void RefreshEffectiveAnchors(){
    if(!hasEffectiveAnchorChains)return;
    foreach(Node node in nodes)if(NodeActive(node)&&node.usesEffectiveAnchor&&node.ready&&node.bone){
        node.bone.localPosition=node.restPosition;
        node.bone.localRotation=EffectiveRest(node);
    }
    foreach(Node node in nodes)if(node.usesEffectiveAnchor&&node.ready&&node.bone&&node.anchor)node.effectiveAnchorDirection=node.anchor.InverseTransformDirection(node.bone.TransformVector(node.tip)).normalized;
}
/// <summary>
/// Fails when any node's tip points outside its cone around the anchor's rest direction; near-zero
/// vectors are skipped.
/// </summary>
private static bool ChainValid(ChainPose chain){for(int i=0;i<chain.nodes.Length;i++){Node node=chain.nodes[i];if(!node.bone||!node.anchor)continue;Vector3 rest=node.anchor.TransformDirection(AnchorDirection(node)),current=node.bone.TransformVector(node.tip);if(rest.sqrMagnitude>1e-12f&&current.sqrMagnitude>1e-12f&&Vector3.Dot(rest.normalized,current.normalized)<chain.coneCosines[i])return false;}return true;}
private static void ApplyChain(ChainPose chain,float blend){for(int i=0;i<chain.nodes.Length;i++){Node node=chain.nodes[i];if(node.bone)node.bone.localRotation=Quaternion.Slerp(EffectiveRest(node),chain.rotations[i],blend);}}
/// <summary>
/// For an invalid chain, 12 bisection passes find the largest blend toward the current pose that
/// stays valid, to about 1/4096. If even rest fails, the blend ends at 0. In simulation mode point
/// and previous shift together, so velocity is preserved.
/// </summary>
private void ConstrainChains(bool simulation){if(chains==null)return;foreach(ChainPose chain in chains){if(ChainValid(chain))continue;for(int i=0;i<chain.nodes.Length;i++)chain.rotations[i]=chain.nodes[i].bone.localRotation;float low=0;float high=1;for(int pass=0;pass<12;pass++){float mid=(low+high)*.5f;ApplyChain(chain,mid);if(ChainValid(chain))low=mid;else high=mid;}ApplyChain(chain,low);LastChainPoseBlend=Mathf.Min(LastChainPoseBlend,low);if(!simulation)continue;foreach(Node node in chain.nodes){Vector3 point=node.bone.TransformPoint(node.tip);Vector3 movement=point-node.point;node.point=point;node.previous+=movement;node.previousStart=node.bone.position;node.simulatedRotation=node.bone.localRotation;}}}
/// <summary>
/// Uses raw restRotation, not EffectiveRest, so the source rotation is left out.
/// </summary>
public void PrepareForAvatarPose(){Initialize();foreach(Node node in nodes)if(NodeActive(node)&&node.ready&&node.bone){node.bone.localRotation=node.restRotation;node.bone.localPosition=node.restPosition;}}
private void RestoreEffectivePose(){foreach(Node node in nodes)if(NodeActive(node)&&node.ready&&node.bone){node.bone.localPosition=node.restPosition;node.bone.localRotation=EffectiveRest(node);}RefreshEffectiveAnchors();}
/// <summary>
/// Rebuilds points from the effective rest pose with previous equal to point, which zeroes velocity
/// and drops any partial tick.
/// </summary>
public void ResetSimulation(){Initialize();RestoreEffectivePose();foreach(Node n in nodes)if(NodeActive(n)&&n.ready&&n.bone){n.previous=n.point=n.bone.TransformPoint(n.tip);n.previousStart=n.bone.position;n.simulatedRotation=n.previousRotation=EffectiveRest(n);n.simulatedAuthoredRest=n.previousAuthoredRest=EffectiveRest(n);}accumulatedTime=0;lastOrigin=transform.position;}
private bool suspended;
/// <summary>
/// Any enabled renderer seen by a camera counts; with none found, simulation is suspended unless
/// ForceVisible is set.
/// </summary>
private bool Visible(){
    if(ForceVisible)return true;
    if(renderers!=null)foreach(SkinnedMeshRenderer renderer in renderers)if(renderer&&renderer.enabled&&renderer.isVisible)return true;
    return false;
}
/// <summary>
/// dynamic marks a contact attached under a simulated bone, whose cached position would go stale
/// within a tick, so it is re-read for each node.
/// </summary>
private struct ContactPose{public Vector3 start,axis;public float lengthSquared;public bool active,arm,dynamic;}
private ContactPose[]contactPoses;
private void InitializeContactPoses(){
    contactPoses=new ContactPose[contacts.Length];
    for(int i=0;i<contacts.Length;i++){
        Contact contact=contacts[i];
        ContactPose pose=new ContactPose{active=contact.a!=null,arm=contact.a!=null&&contact.a.name.StartsWith("arm.",System.StringComparison.Ordinal)};
        if(pose.active)foreach(Node node in nodes)if(NodeActive(node)&&node.bone&&(contact.a.IsChildOf(node.bone)||(contact.b&&contact.b.IsChildOf(node.bone)))){pose.dynamic=true;break;}
        contactPoses[i]=pose;
    }
}
private void CacheContacts(){
    if(contactPoses==null)InitializeContactPoses();
    for(int i=0;i<contacts.Length;i++){
        Contact contact=contacts[i];
        ContactPose pose=contactPoses[i];pose.active=contact.a!=null;
        // A missing b makes the contact a sphere at a; the 1e-8 floor keeps the projection from
        // dividing by zero.
        if(pose.active){pose.start=contact.a.position;pose.axis=(contact.b?contact.b.position:pose.start)-pose.start;pose.lengthSquared=Mathf.Max(pose.axis.sqrMagnitude,1e-8f);}
        contactPoses[i]=pose;
    }
}
/// <summary>
/// Projects p onto segment ab and clamps it to the ends; a degenerate segment returns a.
/// </summary>
private static Vector3 Closest(Vector3 p,Vector3 a,Vector3 b){Vector3 ab=b-a;return a+ab*Mathf.Clamp01(Vector3.Dot(p-a,ab)/Mathf.Max(ab.sqrMagnitude,1e-8f));}
GarneNexClothingFilter clothing;
/// <summary>
/// The filter is built on the first call with that call's character. If Apply reports no change,
/// nothing is done; otherwise each node whose hidden state flips is snapped to rest with zero
/// velocity.
/// </summary>
public void SetOutfitVisibility(int mask,string character){Initialize();if(clothing==null)clothing=new GarneNexClothingFilter(System.Array.ConvertAll(nodes,n=>n.bone),character);if(!clothing.Apply(mask))return;for(int i=0;i<nodes.Length;i++){Node node=nodes[i];bool hidden=!clothing.Active(i);if(node.outfitHidden==hidden)continue;node.outfitHidden=hidden;if(node.ready&&node.bone){Quaternion restored=EffectiveRest(node);node.bone.localPosition=node.restPosition;node.bone.localRotation=restored;node.point=node.previous=node.bone.TransformPoint(node.tip);node.previousStart=node.bone.position;node.simulatedRotation=node.previousRotation=node.simulatedAuthoredRest=node.previousAuthoredRest=restored;}}InitializeChains();InitializeContactPoses();RefreshEffectiveAnchors();physicsBudget?.SetBoneVisibility(clothing.HiddenBones);}
/// <summary>
/// Hidden bones are pushed to a budget once per budget instance, covering clothing applied before
/// the budget existed. Capture runs even if StepFull throws.
/// </summary>
public void Step(float deltaTime,int frame){Initialize();if(physicsBudget==null)physicsBudget=new GarneNexPhysicsBudget(this,System.Array.ConvertAll(nodes,n=>n.bone),ResetSimulation,false);if(clothing!=null&&clothing.HiddenBones.Count>0&&!ReferenceEquals(physicsVisibilityBudget,physicsBudget)){physicsBudget.SetBoneVisibility(clothing.HiddenBones);physicsVisibilityBudget=physicsBudget;}if(!physicsBudget.Begin(ref deltaTime))return;try{StepFull(deltaTime,frame);}finally{physicsBudget.Capture();}}
public void StepFull(float deltaTime,int frame){
    Initialize();if(frame==previousFrame)return;previousFrame=frame;LastChainPoseBlend=1;
    // Off screen, the simulation resets once and stays suspended; it resets again on becoming
    // visible, so no stale velocity carries over.
    if(!Visible()){if(!suspended){ResetSimulation();suspended=true;}return;}
    if(suspended){ResetSimulation();suspended=false;}
    if(float.IsNaN(deltaTime)||float.IsInfinity(deltaTime)||deltaTime<=0)return;
    // Moving more than 2 units since the last frame, or a frame longer than 0.2 s, is treated as a
    // teleport and resets.
    if((transform.position-lastOrigin).sqrMagnitude>4||deltaTime>.2f)ResetSimulation();
    lastOrigin=transform.position;RefreshEffectiveAnchors();
    // Caps catch-up work: with no budget, at most 4 ticks, so a 0.1 s frame adds only about 0.0667
    // s.
    accumulatedTime+=Mathf.Min(deltaTime,Tick*(physicsBudget==null?4:physicsBudget.FixedStepBudget));
    // The small epsilon keeps float rounding from dropping a tick that is due.
    while(accumulatedTime+.0000001f>=Tick){SimulateTick();accumulatedTime=Mathf.Max(0,accumulatedTime-Tick);}
    float alpha=Mathf.Clamp01(accumulatedTime/Tick);
    foreach(Node node in nodes)if(NodeActive(node)&&node.ready&&node.bone){
        node.bone.localPosition=node.restPosition;
        if(node.rotationSource){
            Quaternion current=EffectiveRest(node);
            // Sourced nodes interpolate only the simulated offset from authored rest and apply it
            // on the current effective rest, so source motion shows at once; RotateTowards caps
            // the deviation at maxRate degrees.
            Quaternion previous=Quaternion.Inverse(node.previousAuthoredRest)*node.previousRotation,simulated=Quaternion.Inverse(node.simulatedAuthoredRest)*node.simulatedRotation;
            float maxRate=node.maxAngle>0?node.maxAngle:node.category==2?9:node.category==3?8:node.category==0?55:20;
            node.bone.localRotation=Quaternion.RotateTowards(current,current*Quaternion.Slerp(previous,simulated,alpha),maxRate);
        }else node.bone.localRotation=Quaternion.Slerp(node.previousRotation,node.simulatedRotation,alpha);
        if(node.anchor&&node.maxChainAngle>0){
            float maxRate=node.maxAngle>0?node.maxAngle:node.category==2?9:node.category==3?8:node.category==0?55:20;
            // Up to six corrections pull the tip back into the anchor cone, each capped again at
            // maxRate from effective rest.
            for(int pass=0;pass<6;pass++){
                Vector3 rest=node.anchor.TransformDirection(AnchorDirection(node));
                Vector3 current=node.bone.TransformVector(node.tip);
                if(Vector3.Angle(rest,current)<=node.maxChainAngle+.01f)break;
                Vector3 target=Vector3.RotateTowards(rest,current,node.maxChainAngle*Mathf.Deg2Rad,0);
                node.bone.rotation=Quaternion.FromToRotation(current,target)*node.bone.rotation;
                node.bone.localRotation=Quaternion.RotateTowards(EffectiveRest(node),node.bone.localRotation,maxRate);
            }
        }
    }
    // With simulation false, only the displayed pose is limited; simulated state is not touched.
    ConstrainChains(false);
}
private void SimulateTick(){
// Starting from effective rest makes restStart and restEnd the goal the point springs toward.
RestoreEffectivePose();
float dt=Tick;float scale=Mathf.Max(.01f,Mathf.Abs(transform.lossyScale.y));
CacheContacts();
foreach(Node n in nodes){if(!NodeActive(n)||!n.ready||!n.bone)continue;n.previousRotation=n.simulatedRotation;n.previousAuthoredRest=n.simulatedAuthoredRest;n.simulatedAuthoredRest=EffectiveRest(n);Vector3 restStart=n.bone.position;Vector3 restEnd=n.bone.TransformPoint(n.tip);float length=Vector3.Distance(restStart,restEnd);if(length<.0001f)continue;
 // Example with damping 0.12: the new inertia is 88% of the point's own velocity plus 12% of the
 // bone root's movement.
 float damp=Mathf.Clamp(n.damping,.03f,.65f);Vector3 inertia=(n.point-n.previous)*(1f-damp)+(restStart-n.previousStart)*damp;n.previousStart=restStart;n.previous=n.point;
 float stiff=n.stiffness>0?n.stiffness:n.category==2?145f:n.category==3?240f:n.category==0?75f:150f;
 float gmul=n.gravityMultiplier>=0?n.gravityMultiplier:n.category==2?.1f:n.category==3?.12f:n.category==0?1f:.4f;
 float maxAngle=n.maxAngle>0?n.maxAngle:n.category==2?9:n.category==3?8:n.category==0?55:20;
 // The spring pulls this fraction of the gap per tick: 75 gives 75/3600 ≈ 0.021, and 240 gives
 // about 0.067.
 n.point+=inertia+(restEnd-n.point)*Mathf.Clamp01(stiff*dt*dt)+Physics.gravity*(Gravity*scale*dt*dt*gmul);
 bool hit=false;Vector3 normals=Vector3.zero;
 Vector3 direction=n.point-restStart;
 if(direction.sqrMagnitude<1e-10f)direction=restEnd-restStart;
 // Limits the swing from rest to maxAngle and restores the bone length.
 direction=Vector3.RotateTowards(restEnd-restStart,direction,maxAngle*Mathf.Deg2Rad,0).normalized*length;n.point=restStart+direction;
 if(n.category!=2 && n.collisionMode!=2){
 // An overlapping point is pushed to the capsule surface along the contact normal; normals add up
 // for the velocity response.
 for(int c=0;c<contacts.Length;c++){ContactPose pose=contactPoses[c];if(!pose.active)continue;if(n.category==3&&pose.arm)continue;float r=n.contactRadii[c]*scale;if(r<=0)continue;Vector3 segmentPoint=pose.dynamic?Closest(n.point,contacts[c].a.position,contacts[c].b?contacts[c].b.position:contacts[c].a.position):pose.start+pose.axis*Mathf.Clamp01(Vector3.Dot(n.point-pose.start,pose.axis)/pose.lengthSquared);Vector3 d=n.point-segmentPoint;if(d.sqrMagnitude<r*r){if(d.sqrMagnitude<1e-9f)d=restEnd-segmentPoint;if(d.sqrMagnitude<=1e-9f)continue;Vector3 normal=d.normalized;n.point=segmentPoint+normal*r;normals+=normal;hit=true;}}
 }
 if(n.anchor&&n.maxChainAngle>0){
    direction=n.anchor.TransformDirection(AnchorDirection(n));
    // Keeps the point within maxChainAngle of the anchor's rest direction at the same length.
    direction=Vector3.RotateTowards(direction.normalized*length,n.point-restStart,n.maxChainAngle*Mathf.Deg2Rad,0);
    n.point=restStart+direction.normalized*length;
 }
 // The point is re-read from the rotated bone; after a hit, next tick's velocity keeps 65% of its
 // tangential part and loses the part along the combined normal.
 Quaternion adjust=Quaternion.FromToRotation(restEnd-restStart,n.point-restStart);adjust=Quaternion.RotateTowards(Quaternion.identity,adjust,maxAngle);n.bone.rotation=adjust*n.bone.rotation;n.point=n.bone.TransformPoint(n.tip);if(hit)n.previous=n.point-Vector3.ProjectOnPlane(n.point-n.previous,normals.normalized)*.65f;
 // Non-finite results reset the node to rest with zero velocity.
 if(!Finite(n.point)||!Finite(n.previous)){n.previous=n.point=restEnd;n.bone.localRotation=EffectiveRest(n);}n.simulatedRotation=n.bone.localRotation;}
 ConstrainChains(true);
}
private static bool Finite(Vector3 p){return !float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.x)&&!float.IsInfinity(p.y)&&!float.IsInfinity(p.z);}
private void Awake(){Initialize();}
private void LateUpdate(){Step(Time.deltaTime,Time.frameCount);}
/// <summary>
/// Resetting on disable leaves bones at effective rest.
/// </summary>
private void OnDisable(){if(initialized)ResetSimulation();}
 }
}
