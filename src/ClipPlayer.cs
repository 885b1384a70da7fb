/*
 * Plays one clip on the given animator through its own playable graph, counts down the clip's
 * length each frame, then calls Art.Clean on its transform; the graph is torn down when the
 * component is destroyed.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ElementsCombat
{
    public sealed class ClipPlayer : MonoBehaviour
    {
        PlayableGraph graph;
        float life;

        public void Play(Animator animator, AnimationClip clip)
        {
            graph = PlayableGraph.Create("EC_vfx");
            var output = AnimationPlayableOutput.Create(graph, "vfx", animator);
            var playable = AnimationClipPlayable.Create(graph, clip);
            output.SetSourcePlayable(playable);
            graph.Play();
            life = clip.length + 0.05f;  // small margin past the clip's end
        }

        void Update()
        {
            life -= Time.deltaTime;
            if (life <= 0f) Art.Clean(transform);
        }

        void OnDestroy()
        {
            // A default graph is invalid, so this guard also covers destruction before Play was
            // ever called.
            if (graph.IsValid()) graph.Destroy();
        }
    }
}
