using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RansomLC
{
    /// <summary>
    /// Serializable so its rect, image and sprites can be assigned on prefabs.
    /// </summary>
    [System.Serializable]
    public class WindowType
    {
        public RectTransform mainRect;
        public Image image;
        public List<Sprite> spriteTypes;
    }
}
