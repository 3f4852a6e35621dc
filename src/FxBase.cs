using RoR2;
using UnityEngine;

namespace DeidaraMod
{
    // Base of every effect script: reads the instance's EffectData, runs Begin once, and
    // destroys the effect once `life` (set by Begin) has run out.
    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float life;
        float born;

        // Seconds since Begin.
        protected float Age => Time.time - born;

        protected abstract void Begin();

        void Start()
        {
            data = GetComponent<EffectComponent>().effectData;
            born = Time.time;
            Begin();
        }

        void Update()
        {
            if (Age >= life) Destroy(gameObject);
        }
    }

    // A thrown shard that shrinks to nothing over its life and is then destroyed.
    public sealed class ShrinkAway : MonoBehaviour
    {
        public float life;
        float born;
        Vector3 size;

        void Start() { born = Time.time; size = transform.localScale; }

        void Update()
        {
            float k = (Time.time - born) / life;
            transform.localScale = size * Mathf.Max(0f, 1f - k);
            if (k >= 1f) Destroy(gameObject);
        }
    }
}
