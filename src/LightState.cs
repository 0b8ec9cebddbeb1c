/*
 * Captures a Light's color and color temperature at construction so that Restore can write both
 * back later.
 */
using UnityEngine;

namespace RansomLC
{
    [System.Serializable]
    public class LightState
    {
        public LightState(Light source)
        {
            light = source;
            color = source.color;
            lightTemperature = source.colorTemperature;
        }

        /// <summary>
        /// Restore writes to the same Light instance captured by the constructor.
        /// </summary>
        public void Restore()
        {
            light.color = color;
            light.colorTemperature = lightTemperature;
        }

        public Light light;
        public Color color;
        public float lightTemperature;
    }
}
