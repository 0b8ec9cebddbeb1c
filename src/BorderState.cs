/*
 * Snapshots an Image's color and its Animator's enabled flag so that Restore can put both back
 * after they are changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RansomLC
{
    [System.Serializable]
    public class BorderState
    {
        public BorderState(Image source)
        {
            image = source;
            color = source.color;
            // The image's GameObject must carry an Animator, because its enabled flag is read
            // right away.
            animator = source.GetComponent<Animator>();
            enabled = animator.enabled;
        }

        public void Restore()
        {
            image.color = color;
            animator.enabled = enabled;
        }

        public Image image;
        public Animator animator;
        public bool enabled;
        public Color color;
    }
}
