/*
 * Static UnityEvents shared across the mod; any listener added with AddListener runs whenever one
 * is invoked.
 */
using UnityEngine.Events;

namespace RansomLC
{
    public class API
    {
        public static UnityEvent OnRansomAttack = new();
        public static UnityEvent OnRansomHack = new();
        public static UnityEvent OnRansomPaid = new();
        public static UnityEvent OnRansomNotPaid = new();
    }
}
