/*
 * Serializable pairing of a spawnable prefab with an integer rarity.
 */
using UnityEngine;

namespace RansomLC
{
    [System.Serializable]
    public class GoldCollectable
    {
        public GameObject prefab;
        public int rarity;
    }
}
