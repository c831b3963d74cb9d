/*
 * Turns game conditions into a facial expression and drives blend shapes to show it.
 * JusticeExpressionSelection picks one JusticeExpression from a context plus its own timers. The
 * profile tables list weighted shapes for each state, and JusticeExpressionMixer eases its stored
 * weights toward the chosen state's targets on each Step and writes them to every bound mesh.
 * JusticeDeathFace reapplies the Dead state at full strength every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JusticeSuit
{
    public struct JusticeExpressionContext
    {
        public bool Dead;
        public bool Critical;
        public bool EnemyNear;
        public bool Fear;
        public bool Chased;
        public bool Dancing;
        public bool StarEyes;
        public bool HeartEyes;

        public bool Unsafe { get { return EnemyNear || Fear || Chased; } }
    }

    public sealed class JusticeExpressionSelection
    {
        private double hurtUntil = -1d;
        private double treasureUntil = -1d;
        private int pickups;
        private bool surprised = true;

        /// <summary>
        /// Each hit restarts a two-second Hurt window from now rather than extending the previous
        /// one.
        /// </summary>
        public void Damage(double now) { hurtUntil = now + 2d; }

        /// <summary>
        /// Only pickups worth more than 100 count. The check uses the count before it is
        /// incremented, so the treasure face alternates starting with Surprised: the 1st, 3rd and
        /// 5th qualifying pickups give Surprised, and the 2nd and 4th give VeryHappy.
        /// </summary>
        public void PickedUp(int value, double now)
        {
            if (value <= 100) return;
            treasureUntil = now + 3.5d;
            surprised = (pickups++ % 2) == 0;
        }

        public void Reset()
        {
            hurtUntil = treasureUntil = -1d;
            pickups = 0;
            surprised = true;
        }

        /// <summary>
        /// Returns the first match in a fixed priority order. Death beats injury and injury beats
        /// fear, and the timed treasure reaction outranks dancing but not star or heart eyes.
        /// </summary>
        public JusticeExpression Choose(JusticeExpressionContext c, double now)
        {
            if (c.Dead) return JusticeExpression.Dead;
            if (c.Critical || now < hurtUntil) return JusticeExpression.Hurt;
            if (c.Unsafe) return JusticeExpression.Frightened;
            if (c.StarEyes) return JusticeExpression.Stars;
            if (c.HeartEyes) return JusticeExpression.Hearts;
            if (now < treasureUntil)
                return surprised ? JusticeExpression.Surprised : JusticeExpression.VeryHappy;
            if (c.Dancing) return JusticeExpression.Happy;
            return JusticeExpression.Neutral;
        }
    }
    public struct JusticeExpressionWeight
    {
        public string Shape;
        public float Weight;
        public bool Eyes;
        public bool Mouth;
        /// <summary>
        /// Stores the shape name with an expr_ prefix, so a table entry "smile" drives a blend
        /// shape named expr_smile.
        /// </summary>
        public JusticeExpressionWeight(string shape, float weight, bool eyes=false,
            bool mouth=false){Shape="expr_"+shape;Weight=weight;Eyes=eyes;Mouth=mouth;}
    }
    public static class JusticeExpressionProfiles
    {
        /// <summary>
        /// B entries are flagged neither eyes nor mouth, E entries eyes, and M entries mouth. The
        /// mixer uses these flags to damp shapes during blinks and speech.
        /// </summary>
        private static JusticeExpressionWeight B(string n,float w){return new JusticeExpressionWeight(n,w);}
        private static JusticeExpressionWeight E(string n,float w){return new JusticeExpressionWeight(n,w,true,false);}
        private static JusticeExpressionWeight M(string n,float w){return new JusticeExpressionWeight(n,w,false,true);}
        /// <summary>
        /// Indexed by the state's numeric value: value 0 has no shapes, and values 1 to 8 use the
        /// rows below in order.
        /// </summary>
        private static readonly JusticeExpressionWeight[][] profiles=new[]{
            new JusticeExpressionWeight[0],
            new[]{B("worry",.75f),B("brow_up",.25f),E("surprise",.85f),M("triangle",.6f)},
            new[]{B("worry",.85f),B("serious",.25f),E("focus",.45f),M("clench",.8f)},
            new[]{B("happy_brows",.45f),E("smile_eyes",.65f),M("smile",.85f)},
            new[]{B("brow_up",.65f),E("surprise",.9f),M("o",.65f)},
            new[]{B("happy_brows",.65f),E("smile_eyes",.85f),M("laugh",.85f)},
            new[]{B("worry",.7f),M("clench",.55f)},
            new[]{B("brow_up",.35f),E("stars",1f),M("smile",.65f)},
            new[]{B("happy_brows",.35f),E("hearts",1f),M("smile",.75f)}};
        public static JusticeExpressionWeight[] Weights(JusticeExpression state)
        {
            // States whose numeric value falls past the table come from JusticePersonalityProfiles
            // with an empty character name.
            return (byte)state<profiles.Length?profiles[(int)state]:
                JusticePersonalityProfiles.Weights("",state);
        }
    }
    public sealed class JusticeExpressionMixer
    {
        /// <summary>
        /// Per-renderer map from each shape slot to that mesh's blend shape index, plus the blink
        /// and speech shapes; -1 marks a shape the mesh lacks.
        /// </summary>
        private sealed class Binding
        {
            public SkinnedMeshRenderer Renderer;
            public int[] Indices;
            public int Blink;
            public int Open;
            public int Round;
        }
        private readonly List<string> shapes=new List<string>();
        private readonly Dictionary<string,int> slots=new Dictionary<string,int>();
        private readonly List<Binding> bindings=new List<Binding>();
        /// <summary>
        /// values holds the current eased weight of each slot in the range 0 to 1, and target holds
        /// the chosen state's weights for the current step.
        /// </summary>
        private float[] values, target;
        private bool[] eyes,mouth;
        private readonly string character;
        public JusticeExpressionMixer(GameObject model,string member=null)
        {
            // Without an explicit member, the character is derived from the model's name.
            character=member??JusticePersonalityProfiles.Character(model.name);
            // Slots are the union of shape names over all states, numbered in first-seen order.
            // Step looks up each of its personality shapes in this map, so every shape it can
            // receive must appear here.
            foreach (JusticeExpression state in Enum.GetValues(typeof(JusticeExpression)))
                foreach (var weight in JusticeExpressionProfiles.Weights(state))
                    if (!slots.ContainsKey(weight.Shape)){slots[weight.Shape]=shapes.Count;shapes.Add(weight.Shape);}
            values=new float[shapes.Count]; target=new float[shapes.Count];
            eyes=new bool[shapes.Count]; mouth=new bool[shapes.Count];
            foreach (JusticeExpression state in Enum.GetValues(typeof(JusticeExpression)))
                foreach (var weight in JusticeExpressionProfiles.Weights(state))
                {
                    int index=slots[weight.Shape];
                    // Flags are OR-ed across states, so a shape marked as eyes in any state is
                    // damped by blinking in every state.
                    eyes[index]|=weight.Eyes; mouth[index]|=weight.Mouth;
                }
            foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers without a mesh and ink outline renderers are not bound.
                if (!renderer.sharedMesh || JusticeInkOutline.IsInk(renderer)) continue;
                var binding=new Binding{Renderer=renderer,Indices=new int[shapes.Count],
                    Blink=renderer.sharedMesh.GetBlendShapeIndex("blink"),
                    Open=renderer.sharedMesh.GetBlendShapeIndex("speech_open"),
                    Round=renderer.sharedMesh.GetBlendShapeIndex("speech_round")};
                for (int i=0;i<shapes.Count;i++)
                    binding.Indices[i]=renderer.sharedMesh.GetBlendShapeIndex(shapes[i]);
                bindings.Add(binding);
            }
        }
        public void Step(JusticeExpression state,float delta,bool immediate=false)
        {
            // Slots missing from the new state's list target 0 and fade out.
            Array.Clear(target,0,target.Length);
            foreach (var weight in JusticePersonalityProfiles.Weights(character,state))
                target[slots[weight.Shape]]=weight.Weight;
            // Blend is 1 minus exp(-13·delta), with delta capped at 0.1. At 1/60 s about 0.195 of
            // the gap closes per step, and any step of 0.1 s or longer closes about 0.73.
            // Immediate calls and Dead snap straight to the target.
            float blend=immediate||state==JusticeExpression.Dead
                ?1f:1f-Mathf.Exp(-Mathf.Clamp(delta,0f,.1f)*13f);
            for (int i=0;i<values.Length;i++) values[i]=Mathf.Lerp(values[i],target[i],blend);
            foreach (var binding in bindings)
            {
                if (!binding.Renderer) continue;
                // Blink and speech weights are read back from the renderer. Speech counts as fully
                // open at 85, e.g. weight 42.5 gives open 0.5.
                float blink=binding.Blink<0?0f:Mathf.Clamp01(binding.Renderer.GetBlendShapeWeight(binding.Blink)/100f);
                float open=binding.Open<0?0f:Mathf.Clamp01(binding.Renderer.GetBlendShapeWeight(binding.Open)/85f);
                // Dead forces closed eyes and a shut mouth, and with blink at 1 every eye-flagged
                // shape ends at 0.
                if (state==JusticeExpression.Dead)
                {
                    blink=1f;open=0f;
                    if (binding.Blink>=0) binding.Renderer.SetBlendShapeWeight(binding.Blink,100f);
                    if (binding.Open>=0) binding.Renderer.SetBlendShapeWeight(binding.Open,0f);
                    if (binding.Round>=0) binding.Renderer.SetBlendShapeWeight(binding.Round,0f);
                }
                for (int i=0;i<values.Length;i++)
                {
                    if (binding.Indices[i]<0) continue;
                    float v=values[i];
                    if (eyes[i]) v*=1f-blink;
                    // At full speech a mouth shape keeps 45% of its weight, e.g. 0.8 becomes 0.36.
                    if (mouth[i]) v*=1f-open*.55f;
                    // Weights are kept in 0 to 1 and scaled to Unity's 0 to 100 blend shape range.
                    binding.Renderer.SetBlendShapeWeight(binding.Indices[i],v*100f);
                }
            }
        }
    }
    /// <summary>
    /// Execution order 280 runs this LateUpdate after scripts with a lower order, so its dead face
    /// is written after theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(280)]
    public sealed class JusticeDeathFace : MonoBehaviour
    {
        JusticeExpressionMixer mixer;
        public void Initialize()
        {
            mixer=new JusticeExpressionMixer(gameObject);
            mixer.Step(JusticeExpression.Dead,0f,true);
        }
        void LateUpdate()
        {
            // Initializes lazily if nothing called Initialize before the first frame.
            if (mixer==null) Initialize();
            mixer.Step(JusticeExpression.Dead,0f,true);
        }
    }
}
